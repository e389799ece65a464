using System;
using System.IO;
using System.Reflection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;
using Xunit;
using static Il2CppSLZ.Marrow.PlayerDamageReceiver.BodyPart;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SukunaKit.Tests
{
    /// <summary>The mod as MelonLoader loads it (with Fusion), and a new level with my rig at the origin for each test.</summary>
    public abstract class World
    {
        protected static readonly StringWriter Log = new StringWriter();
        protected static readonly MelonMod Mod;
        protected readonly RigManager Me;

        static World()
        {
            Assembly.Load("LabFusion"); // before the mod asks whether Fusion is there
            Console.SetOut(Log);
            Mod = MelonMod.Load(typeof(Combat).Assembly);
        }

        protected World()
        {
            GameObject.All.Clear();
            NetworkInfo.HasServer = false;
            LobbyInfoManager.LobbyInfo = null;
            PlayerIDManager.PlayerIDs.Clear();
            NetworkPlayerManager.Players.Clear();
            MessageRelay.Sent.Clear();
            Combat.KillNpcs = true;
            Mod.OnSceneWasLoaded(1, "Test");

            Me = Rig(Vector3.zero, Head, Chest);
            BoneLib.Player.RigManager = Me;
            BoneLib.Player.LeftController = Me.gameObject.AddComponent<BaseController>();
            BoneLib.Player.RightController = Me.gameObject.AddComponent<BaseController>();
            Log.GetStringBuilder().Clear();
        }

        protected static void Frame(float seconds = 0.02f)
        {
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            Mod.OnUpdate();
        }

        protected static GameObject Obj(Vector3 at, Transform parent = null)
        {
            var go = new GameObject();
            go.transform.position = at;
            go.transform.parent = parent;
            return go;
        }

        /// <summary>A rig with a box, a body, a hand's proxy before the rig's own, and receivers a metre up.</summary>
        protected static RigManager Rig(Vector3 at, params PlayerDamageReceiver.BodyPart[] parts)
        {
            var rig = Obj(at).AddComponent<RigManager>();
            rig.gameObject.AddComponent<Player_Health>();
            rig.gameObject.AddComponent<Collider>();
            Obj(at, rig.transform).AddComponent<Rigidbody>();
            Obj(at, rig.transform).AddComponent<TriggerRefProxy>().root = Obj(at, rig.transform);
            Obj(at, rig.transform).AddComponent<TriggerRefProxy>().root = rig.gameObject;
            foreach (var part in parts)
                Obj(at + Vector3.up, rig.transform).AddComponent<PlayerDamageReceiver>().bodyPart = part;
            return rig;
        }

        /// <summary>A living NPC with a held (kinematic) body and a box.</summary>
        protected static AIBrain Npc(Vector3 at)
        {
            var brain = Obj(at).AddComponent<AIBrain>();
            brain.puppetMaster = brain.gameObject.AddComponent<PuppetMaster>();
            var body = Obj(at, brain.transform);
            body.AddComponent<Rigidbody>().isKinematic = true;
            body.AddComponent<Collider>();
            return brain;
        }

        /// <summary>In a lobby: me (0), Megumi (1) whose rig stands at z = 5, and a player (2) with no name.</summary>
        protected static RigManager Lobby()
        {
            NetworkInfo.HasServer = true;
            PlayerIDManager.PlayerIDs.Add(new PlayerID { SmallID = 0, DisplayName = "Me" });
            PlayerIDManager.PlayerIDs.Add(new PlayerID { SmallID = 1, DisplayName = "Megumi" });
            PlayerIDManager.PlayerIDs.Add(new PlayerID { SmallID = 2 });
            var rig = Rig(new Vector3(0f, 0f, 5f), Head, Chest);
            NetworkPlayerManager.Players[1] = new NetworkPlayer { RigRefs = { RigManager = rig } };
            return rig;
        }

        /// <summary>The packet that one player's client sends as a kill notice.</summary>
        protected static byte[] Notice(byte from, byte target, string move)
        {
            PlayerIDManager.LocalSmallID = from;
            Net.SendGodModeKill(target, move);
            PlayerIDManager.LocalSmallID = 0;
            return MessageRelay.Sent[^1];
        }
    }
}
