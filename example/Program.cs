// Example host: plays MelonLoader and the game around the mod, on the stand-ins in stubs/.
// "lobby" as the argument loads LabFusion first and joins a lobby; without it Fusion is never loaded.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BoneLib;
using Il2CppSLZ.Marrow;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using MelonLoader;
using SukunaKit;
using UnityEngine;

bool lobby = args.Length > 0 && args[0] == "lobby";
if (lobby)
{
    Assembly.Load("LabFusion");
    Console.WriteLine("[host] LabFusion loaded");
}

var mod = MelonMod.Load(Assembly.Load("SukunaKit"));
Console.WriteLine($"[host] mod loaded (sees Fusion: {Net.IsLoaded})");

var rig = new GameObject().AddComponent<RigManager>();
var health = rig.gameObject.AddComponent<Player_Health>();
Player.RigManager = rig;
Player.LeftController = rig.gameObject.AddComponent<BaseController>();
Player.RightController = rig.gameObject.AddComponent<BaseController>();
Console.WriteLine("[host] rig spawned with two controllers");

mod.OnSceneWasLoaded(1, "Example");
Console.WriteLine("[host] level loaded");
if (lobby) JoinLobby();

for (int frame = 1; frame <= 3; frame++)
{
    Time.unscaledTime = Time.realtimeSinceStartup = frame / 60f;
    Player.RightController.trigger = frame == 2 ? 1f : 0f;
    mod.OnUpdate();
    Console.WriteLine($"[host] frame {frame}: right trigger pressed: {Controls.Pressed(Btn.RightTrigger)}");
}
Console.WriteLine("[host] your rig is " + (health.isDead ? "dead" : "alive"));

// Fusion's types are touched only in here, so the solo run never loads them.
[MethodImpl(MethodImplOptions.NoInlining)]
static void JoinLobby()
{
    NetworkInfo.HasServer = true;
    PlayerIDManager.PlayerIDs.Add(new PlayerID { SmallID = 0, DisplayName = "You" });
    PlayerIDManager.PlayerIDs.Add(new PlayerID { SmallID = 1, DisplayName = "Megumi" });

    // Megumi's client sends us a kill notice, and its packet arrives at ours.
    PlayerIDManager.LocalSmallID = 1;
    Net.SendGodModeKill(0, "Dismantle");
    PlayerIDManager.LocalSmallID = 0;
    ModuleMessageManager.Receive(MessageRelay.Sent[^1]);
    Console.WriteLine("[host] joined a lobby with Megumi; her kill notice arrived");
}
