using System;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.RPC;
using LabFusion.SDK.Modules;
using UnityEngine;
using Xunit;
using static Il2CppSLZ.Marrow.PlayerDamageReceiver.BodyPart;

namespace SukunaKit.Tests
{
    public class ModTests : World
    {
        /// <summary>
        /// Ahead takes points strictly between z 2 and 10, so targets at z 5 or 6 are inside and
        /// those at z 20 are not; Away pushes everything along +z.
        /// </summary>
        private static readonly Func<Vector3, bool> Ahead = p => p.z > 2f && p.z < 10f;
        private static readonly Func<Vector3, Vector3> Away = p => Vector3.forward;

        [Fact]
        public void Frames_RunDueMoves_AndALevelLoadDropsThem()
        {
            int ran = 0;
            Combat.After(0.1f, () => ran++);
            // After 0.05 s the move set for 0.1 s is not yet due; the next 0.06 s brings the total
            // to 0.11 s and it runs once.
            Frame(0.05f);
            Assert.Equal(0, ran);
            Frame(0.06f);
            Assert.Equal(1, ran);

            Combat.After(0.1f, () => ran++);
            // The level load drops the pending move, so even a full second later ran stays 1.
            Mod.OnSceneWasLoaded(2, "Next");
            Frame(1f);
            Assert.Equal(1, ran);
        }

        [Fact]
        public void FailedMove_IsLogged_AndTheOthersStillRun()
        {
            bool ran = false;
            Combat.After(0f, () => ran = true);
            Combat.After(0f, () => throw new InvalidOperationException("boom"));
            Frame();
            Assert.True(ran);
            // The exception's message is expected in the log as a warning rather than ending the
            // frame.
            Assert.Contains("[SukunaKit] [Warning] Move failed: boom", Log.ToString());
        }

        [Fact]
        public void Hit_KillsLivingNpcsInside_AndThrowsLooseBodies()
        {
            var target = Npc(new Vector3(0f, 0f, 5f));
            var away = Npc(new Vector3(0f, 0f, 20f));
            var corpse = Npc(new Vector3(0f, 0f, 6f));
            corpse.isDead = true;
            var loose = Obj(new Vector3(1f, 0f, 5f)).AddComponent<Rigidbody>();
            var held = Obj(new Vector3(1f, 0f, 5f)).AddComponent<Rigidbody>();
            held.isKinematic = true;
            var far = Obj(new Vector3(1f, 0f, 20f)).AddComponent<Rigidbody>();
            var mine = Obj(new Vector3(0f, 0f, 5f), Me.transform).AddComponent<Rigidbody>();

            // The corpse is already dead and is not counted. Held is kinematic, far is outside
            // Ahead, and mine hangs under Me, so only loose counts as an object. With force 8,
            // Away gives it a velocity of (0, 0, 8).
            Assert.Equal("Slash: 1 NPC(s), 0 player(s), 1 object(s)", Combat.Hit("Slash", Ahead, Away, 8f));
            Assert.True(target.isDead && target.puppetMaster.isDead);
            Assert.False(away.isDead || away.puppetMaster.isDead || corpse.puppetMaster.isDead);
            Assert.Equal(8f, loose.velocity.z);
            Assert.Equal(0f, held.velocity.sqrMagnitude + far.velocity.sqrMagnitude + mine.velocity.sqrMagnitude);

            // With KillNpcs off, an NPC inside the area is neither killed nor counted.
            Combat.KillNpcs = false;
            var spared = Npc(new Vector3(0f, 0f, 5f));
            Assert.StartsWith("Slash: 0 NPC(s)", Combat.Hit("Slash", Ahead, Away, 0f));
            Assert.False(spared.isDead);
        }

        [Fact]
        public void Hit_InALobby_HurtsPlayers_AndOnlyLethalHitsSendKillNotices()
        {
            var megumi = Lobby();
            var chestless = Rig(new Vector3(0f, 0f, 6f), Head);
            // This rig has only a Head receiver, so it shows where a hit lands when there is no
            // chest.
            NetworkPlayerManager.Players[2] = new NetworkPlayer { RigRefs = { RigManager = chestless } };
            LobbyInfoManager.LobbyInfo = new LobbyInfo { FriendlyFire = false };

            // Both rigs are inside Ahead, so both players count even though friendly fire is off.
            Assert.Equal("Domain: 0 NPC(s), 2 player(s), 0 object(s)", Combat.Hit("Domain", Ahead, Away, 0f));
            Combat.Hit("Slash", Ahead, Away, 0f, 50f);

            var receivers = megumi.GetComponentsInChildren<PlayerDamageReceiver>();
            Assert.Empty(receivers.Single(r => r.bodyPart == Head).attacks);
            var attacks = receivers.Single(r => r.bodyPart == Chest).attacks;
            // Hits land on the chest receiver: first Domain's lethal 10000, then Slash's 50, and
            // none land on the head.
            Assert.Equal(new[] { 10000f, 50f }, attacks.Select(a => a.damage));
            Assert.Same(Me.gameObject, attacks[0].proxy.root);
            Assert.Equal(Vector3.forward, attacks[0].direction);
            // The chestless rig still takes both hits, on its only receiver.
            Assert.Equal(2, chestless.GetComponentInChildren<PlayerDamageReceiver>().attacks.Count);
            // Only Domain's hit was lethal, so it sends one notice to each of players 1 and 2;
            // Slash's 50 sends none.
            Assert.Equal(2, MessageRelay.Sent.Count); // the lethal hit's notices to players 1 and 2
            // The friendly-fire state is logged once across both hits.
            Assert.Single(Regex.Matches(Log.ToString(), "Friendly Fire OFF"));
        }

        [Fact]
        public void KillNpc_OwnedByAnother_WaitsForOwnership_AndGivesUpAfterThreeSeconds()
        {
            Lobby();
            var npc = Npc(new Vector3(0f, 0f, 5f));
            var entity = new NetworkEntity { OwnerID = 1 };
            PuppetMasterExtender.Cache[npc.puppetMaster] = entity;

            // Ownership is taken at once, but the kill itself waits for the next frame.
            Combat.KillNpc(npc);
            Assert.True(entity.IsOwner);
            Assert.False(npc.puppetMaster.isDead);
            Frame();
            Assert.True(npc.puppetMaster.isDead);

            var kept = Npc(new Vector3(0f, 0f, 6f));
            var keptEntity = new NetworkEntity { OwnerID = 1 };
            PuppetMasterExtender.Cache[kept.puppetMaster] = keptEntity;
            Combat.KillNpc(kept);
            // Setting the owner back to 1 keeps the wait going; after 2 s and 1.5 s (3.5 s, past
            // the 3-second limit) the kill is dropped. So when ownership comes back at 0 the NPC
            // is left alive.
            keptEntity.OwnerID = 1; // never handed over
            Frame(2f);
            Frame(1.5f);
            keptEntity.OwnerID = 0;
            Frame();
            Assert.False(kept.puppetMaster.isDead);
        }

        [Fact]
        public void Effects_AreRemovedOnceTheirLifetimeIsOver()
        {
            Combat.SpawnEffect("Fx.Solo", Vector3.zero, Quaternion.identity, 1f);
            var crate = UnityEngine.Object.FindObjectsOfType<Poolee>().Single().gameObject;
            // With a 1 s lifetime the effect is still active at 0.5 s and is gone at 1.1 s.
            Frame(0.5f);
            Assert.True(crate.activeInHierarchy);
            Frame(0.6f);
            Assert.False(crate.activeInHierarchy);

            Lobby();
            Combat.SpawnEffect("Fx.Lobby", Vector3.zero, Quaternion.identity, 1f);
            // In a lobby the effect goes through NetworkAssetSpawner, so its removal is a despawn
            // that drops the id and deactivates the object.
            var (id, spawned) = NetworkAssetSpawner.Spawned.Single();
            Frame(1.1f);
            Assert.False(NetworkAssetSpawner.Spawned.ContainsKey(id));
            Assert.False(spawned.activeInHierarchy);
        }

        [Fact]
        public void Raycast_FindsTheNearestSolidHitThatIsNotMine()
        {
            // The trigger box above is ignored. The upper solid box spans y -1 to 0, so from y 3
            // the ground is 3 below at y 0, nearer than the lower box's top at y -2; a reach of
            // 2.9 falls short.
            Obj(new Vector3(0f, 1.5f, 0f)).AddComponent<Collider>().isTrigger = true;
            Obj(new Vector3(0f, -0.5f, 0f)).AddComponent<Collider>().size = new Vector3(10f, 1f, 10f);
            Obj(new Vector3(0f, -2.5f, 0f)).AddComponent<Collider>().size = new Vector3(10f, 1f, 10f);
            var npc = Npc(new Vector3(20f, 0f, 0f));

            Assert.Equal(0f, Combat.GroundBelow(new Vector3(0f, 3f, 0f), 10f).Value.y, 3);
            Assert.Null(Combat.GroundBelow(new Vector3(0f, 3f, 0f), 2.9f));

            // (0, 0, 15) lies beyond the segment's end at z 10, so the nearest point is that end:
            // distance 5, along 1. A point at z -3 falls before the start, so along is 0.
            Assert.Equal(5f, Combat.SegmentDistance(new Vector3(0f, 0f, 15f), Vector3.zero, new Vector3(0f, 0f, 10f), out float along));
            Assert.Equal(1f, along);
            Combat.SegmentDistance(new Vector3(1f, 0f, -3f), Vector3.zero, new Vector3(0f, 0f, 10f), out along);
            Assert.Equal(0f, along);

            // The NPC is found from one of its colliders, and a null collider counts as neither an
            // NPC nor mine.
            Assert.True(Combat.IsNpc(npc.GetComponentInChildren<Collider>(), out var brain) && brain == npc);
            Assert.True(Combat.IsMine(Me.GetComponent<Collider>()));
            Assert.False(Combat.IsNpc(null, out _) || Combat.IsMine(null));
        }

        [Fact]
        public void Buttons_PressOnTheFirstFrame_AndHoldWhileHeld()
        {
            var left = BoneLib.Player.LeftController;
            var right = BoneLib.Player.RightController;
            Frame();
            // A trigger at 0.8 counts as pressed while a grip at 0.7 does not count as held, and
            // the left A button reads as X.
            right.trigger = 0.8f;
            right.grip = 0.7f;
            left.aButton = true;
            Frame();
            Assert.True(Controls.Pressed(Btn.RightTrigger) && Controls.Pressed(Btn.X));
            Assert.False(Controls.Held(Btn.RightGrip) || Controls.Held(Btn.A) || Controls.Held(Btn.Y));
            // On the second frame the trigger is still held but no longer newly pressed.
            Frame();
            Assert.True(Controls.Held(Btn.RightTrigger));
            Assert.False(Controls.Pressed(Btn.RightTrigger));
            Assert.Equal("R Trigger", Controls.Label(Btn.RightTrigger));
            Assert.Equal("X", Controls.Label(Btn.X));
        }

        [Fact]
        public void KillNotice_KillsOnlyItsTarget_NamingTheAttacker()
        {
            Lobby();
            var health = Me.GetComponent<Player_Health>();

            // A notice aimed at player 2 does nothing to this player.
            ModuleMessageManager.Receive(Notice(1, 2, "Cleave"));
            Frame();
            Assert.False(health.isDying);

            // Both notices target this player, and death waits for the next frame. Sender 1 is
            // logged by display name; sender 2 appears as Player 2.
            ModuleMessageManager.Receive(Notice(1, 0, "Cleave"));
            ModuleMessageManager.Receive(Notice(2, 0, "Dismantle"));
            Assert.False(health.isDying);
            Frame();
            Assert.True(health.isDead);
            Assert.Equal(new[] { "[SukunaKit] Megumi killed you with Cleave", "[SukunaKit] Player 2 killed you with Dismantle" },
                Log.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
