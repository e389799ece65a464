/*
 * Keeps all multiplayer access behind Fusion calls in one class. IsLoaded checks once whether the
 * Fusion assembly is present, and InLobby gates everything else on it. A kill notice travels as
 * CursedKillData: SendGodModeKill relays it reliably to every other client, and each client's
 * CursedKillMessage drops notices not addressed to its own LocalId, then hands the rest to
 * SukunaKitMod.QueueGodModeKill. The class also handles networked spawn and despawn, listing other
 * players' rigs, and NPC ownership checks and transfers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Marrow.Pool;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.SDK.Gamemodes;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace SukunaKit
{
    /// <summary>One message: which player to kill, and the move's name.</summary>
    public class CursedKillData : INetSerializable
    {
        public byte Target;          // the target's small (per-lobby) player id
        public string Move;          // shown to the victim

        /// <summary>
        /// Null reports a variable size, because the move name is a string.
        /// </summary>
        public int? GetSize() => null; // unknown/variable
        public void Serialize(INetSerializer serializer)
        {
            // The same method writes and reads, so the field order here defines the wire format on
            // both ends.
            serializer.SerializeValue(ref Target);
            serializer.SerializeValue(ref Move);
        }
    }

    public class CursedKillMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<CursedKillData>();
            // Each notice reaches every other client, and only the addressed player acts on it.
            if (data.Target != Net.LocalId()) return; // someone else's kill
            // Sender is nullable; without it the attacker is shown as "someone".
            string attacker = received.Sender is byte s ? Net.PlayerName(s) : "someone";
            SukunaKitMod.QueueGodModeKill(attacker, data.Move);
        }
    }

    /// <summary>
    /// Fusion (multiplayer), through ONE point in the code.
    ///
    /// The rest of the mod never touches LabFusion directly. Every Fusion call lives in a
    /// NoInlining method here, so the mod still loads when Fusion isn't installed.
    /// </summary>
    public static class Net
    {
        /// <summary>Register the kill-notice handler with Fusion.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Register()
        {
            // Kill notices cannot be handled on this client until this has run.
            ModuleMessageManager.RegisterHandler<CursedKillMessage>();
        }

        /// <summary>
        /// Null means not checked yet; after the first check the answer is fixed, so an assembly
        /// loaded later is never seen.
        /// </summary>
        private static bool? _loaded;
        public static bool IsLoaded
        {
            get
            {
                if (_loaded == null)
                {
                    // Matched by assembly simple name only.
                    _loaded = System.Linq.Enumerable.Any(System.AppDomain.CurrentDomain.GetAssemblies(),
                        a => a.GetName().Name == "LabFusion");
                }
                return _loaded.Value;
            }
        }

        /// <summary>In a Fusion lobby right now?</summary>
        public static bool InLobby
        {
            // The Fusion type is only touched inside the NoInlining helper, so this
            // property is safe to call when Fusion isn't installed.
            get { return IsLoaded && InLobbyImpl(); }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool InLobbyImpl()
        {
            return NetworkInfo.HasServer;
        }

        // ----- spawning -----

        /// <summary>
        /// Spawn a game object as a Fusion entity, so every player sees it and it can be
        /// despawned for everyone. The callback gets the GameObject and its entity id (needed to despawn).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Spawn(string barcode, Vector3 pos, Quaternion rot, Action<GameObject, ushort> onSpawned)
        {
            // The barcode is wrapped and registered locally before the network spawn is requested.
            var spawnable = LocalAssetSpawner.CreateSpawnable(barcode);
            LocalAssetSpawner.Register(spawnable);

            var info = new NetworkAssetSpawner.SpawnRequestInfo
            {
                Spawnable   = spawnable,
                Position    = pos,
                Rotation    = rot,
                SpawnEffect = false,
                SpawnCallback = (info) =>
                {
                    // A missing entity gives id 0, which Combat treats as never networked.
                    onSpawned?.Invoke(info.Spawned, info.Entity?.ID ?? 0);
                }
            };

            NetworkAssetSpawner.Spawn(info);
        }

        /// <summary>Remove a networked spawn for everyone.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Despawn(ushort entityId)
        {
            // Despawns without the despawn effect, matching spawns made without one.
            NetworkAssetSpawner.Despawn(new NetworkAssetSpawner.DespawnRequestInfo
            {
                EntityID      = entityId,
                DespawnEffect = false
            });
        }

        // ----- who's around -----

        /// <summary>Every other connected player's rig. Empty if we're alone.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<(byte sid, RigManager rig)> OtherPlayers()
        {
            var result = new List<(byte, RigManager)>();
            // ToList takes a snapshot, so players joining or leaving during the loop cannot break
            // the enumeration.
            foreach (var pid in PlayerIDManager.PlayerIDs.ToList())
            {
                // Skips the local player and, below, anyone without a registered player or a
                // loaded rig.
                if (pid == null || pid.IsMe) continue;
                if (!NetworkPlayerManager.TryGetPlayer(pid.SmallID, out NetworkPlayer np) || np == null) continue;
                if (!np.HasRig) continue;
                var rig = np.RigRefs.RigManager;
                if (rig != null) result.Add((pid.SmallID, rig));
            }
            return result;
        }

        /// <summary>A player's display name, falling back to "Player N".</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string PlayerName(byte smallId)
        {
            var pid = PlayerIDManager.GetPlayerID(smallId);
            // The name must exist and contain more than whitespace; otherwise the result is, for
            // example, "Player 3".
            if (pid != null && MetadataHelper.TryGetDisplayName(pid, out var name) && !string.IsNullOrWhiteSpace(name))
                return name;
            return $"Player {smallId}";
        }

        /// <summary>Relay a kill notice to every other client.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SendGodModeKill(byte target, string move)
        {
            // A null move is sent as an empty string. The route excludes the sender, so a client
            // never receives its own notice.
            MessageRelay.RelayModule<CursedKillMessage, CursedKillData>(
                new CursedKillData { Target = target, Move = move ?? "" },
                CommonMessageRoutes.ReliableToOtherClients);
        }

        /// <summary>My small (per-lobby) player id, for recognising kill notices addressed to me.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static byte LocalId() => PlayerIDManager.LocalSmallID;

        /// <summary>
        /// Can players be damaged in this lobby? Always while a gamemode runs, otherwise only with
        /// Friendly Fire on. Unknown counts as yes.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool PlayersCanBeHurt()
        {
            try
            {
                // A running gamemode always allows damage, whatever the lobby setting.
                if (GamemodeManager.IsGamemodeStarted) return true;
                // Missing lobby info, like any exception below, counts as yes.
                return LobbyInfoManager.LobbyInfo?.FriendlyFire ?? true;
            }
            catch { return true; }
        }

        // ----- NPC networking -----

        /// <summary>Does this puppet belong to a networked entity, and if so, am I its owner?</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool NpcOwnership(PuppetMaster pm, out bool isOwner)
        {
            // Stays false whenever the method returns false.
            isOwner = false;
            // A puppet not in the extender cache is treated as not networked.
            if (pm == null || !PuppetMasterExtender.Cache.TryGet(pm, out var ne)) return false;
            // A cache hit with a null entity also counts as not networked.
            if (ne == null) return false;        // purely-local puppet, not networked at all
            isOwner = ne.IsOwner;
            return true;
        }

        /// <summary>Ask Fusion to hand ownership of this NPC's entity to us, unless we already own it.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void TakeNpcOwnership(PuppetMaster pm)
        {
            if (!PuppetMasterExtender.Cache.TryGet(pm, out var ne)) return;
            // Nothing is sent when no entity exists or we already own it; ownership arrives later,
            // which is why KillNpc queues the kill.
            if (ne == null || ne.IsOwner) return;
            NetworkEntityManager.TakeOwnership(ne);
        }
    }
}
