using Il2CppSLZ.Marrow;
using MelonLoader;

[assembly: MelonInfo(typeof(SukunaKit.SukunaKitMod), "SukunaKit", "1.0.0", "SukunaKit")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
[assembly: MelonOptionalDependencies("LabFusion")]

namespace SukunaKit
{
    /// <summary>
    /// The mod: sets the parts going and drives them every frame.
    /// </summary>
    public class SukunaKitMod : MelonMod
    {
        /// <summary>Kill notices for the local player, worked off on the next frame.</summary>
        private static readonly System.Collections.Concurrent.ConcurrentQueue<(string attacker, string move)> _kills
            = new System.Collections.Concurrent.ConcurrentQueue<(string, string)>();

        public override void OnInitializeMelon()
        {
            Combat.Log = LoggerInstance;
            if (Net.IsLoaded) Net.Register(); // Fusion is optional
        }

        public override void OnUpdate()
        {
            Controls.Poll();
            Combat.Update();

            while (_kills.TryDequeue(out var kill))
            {
                var health = BoneLib.Player.RigManager?.GetComponent<Player_Health>();
                if (health != null)
                {
                    health.Dying();
                    health.Death();
                }
                LoggerInstance.Msg($"{kill.attacker} killed you with {kill.move}");
            }
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            Combat.OnLevelChanged();
        }

        /// <summary>Kill the local player on the next frame (the notice may come from the network's side).</summary>
        public static void QueueGodModeKill(string attacker, string move)
        {
            _kills.Enqueue((attacker, move));
        }
    }
}
