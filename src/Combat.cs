/*
 * Runs one move against everything inside a shape given as a predicate. Hit scans the scene for AI
 * brains, other players' rigs and loose rigidbodies, tests each against that predicate, then
 * kills, damages or pushes what is inside. A kill on an NPC owned by another lobby member waits in
 * _pendingKills; SpawnEffect and After add entries to _effects and _scheduled. Update must run
 * once per frame to work off all three lists, and OnLevelChanged empties them so nothing points at
 * unloaded objects. Every multiplayer call goes through Net.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;

namespace SukunaKit
{
    /// <summary>
    /// Everything one Domain or Slash does: find whatever is in the shape, kill the NPCs in it,
    /// hurt the players in it, and throw what's loose away from the hand.
    /// </summary>
    public static class Combat
    {
        /// <summary>
        /// May stay null; every use goes through ?. so warnings are silently dropped until it is
        /// assigned.
        /// </summary>
        public static MelonLogger.Instance Log;

        /// <summary>Damage at or above this counts as a lethal move.</summary>
        public const float Lethal = 10000f;

        /// <summary>Settings.</summary>
        public static bool KillNpcs = true;
        public static bool HurtPlayers = true;
        public static bool GodModeKills = true; // lethal moves also send a kill notice to the players they hit

        /// <summary>NPCs waiting for their ownership to reach us before they are killed (see KillNpc).</summary>
        private static readonly System.Collections.Generic.List<(PuppetMaster pm, AIBrain brain, float giveUp)> _pendingKills
            = new System.Collections.Generic.List<(PuppetMaster, AIBrain, float)>();

        /// <summary>Everything spawned as an effect, with the time it should be removed.</summary>
        private static readonly System.Collections.Generic.List<(GameObject go, ushort entityId, float killAt)> _effects
            = new System.Collections.Generic.List<(GameObject, ushort, float)>();

        /// <summary>Deferred moves. Unscaled, so moves don't change speed with slow motion.</summary>
        private static readonly System.Collections.Generic.List<(float at, System.Action act)> _scheduled
            = new System.Collections.Generic.List<(float, System.Action)>();

        /// <summary>
        /// Set once and never cleared here, so the friendly-fire warning is logged at most once per
        /// session, not once per lobby.
        /// </summary>
        private static bool _warnedFriendlyFire;

        /// <summary>A one-line summary of how many NPCs, players and objects the move hit.</summary>
        public static string Hit(string move, System.Func<Vector3, bool> inside, System.Func<Vector3, Vector3> push, float throwSpeed, float damage = Lethal)
        {
            // These counters only feed the summary string. A player inside the shape is counted
            // even if neither damage nor a notice was applied.
            int npcs = 0, players = 0, props = 0;

            if (KillNpcs)
            {
                // Scans the whole scene on every call. Dead or inactive brains are dropped before
                // the shape test, which uses the body's centre of mass rather than the root.
                foreach (var brain in UnityEngine.Object.FindObjectsOfType<AIBrain>())
                {
                    if (!Alive(brain)) continue;
                    Vector3 at = BodyCenter(brain);
                    if (!inside(at)) continue;
                    // May only queue the kill when another client owns the NPC, but it is counted
                    // as hit either way.
                    KillNpc(brain);
                    npcs++;
                }
            }

            // The warning is informational only and the hit below is still tried. PlayersCanBeHurt
            // answers yes when unsure, so the warning fires only when the lobby reports friendly
            // fire off and no gamemode is running.
            if (Net.InLobby && HurtPlayers && !_warnedFriendlyFire && !Net.PlayersCanBeHurt())
            {
                _warnedFriendlyFire = true;
                Log?.Warning("This lobby has Friendly Fire OFF, so Fusion won't let anyone damage players (guns included). The host can turn it on in the lobby settings.");
            }

            // Other players only exist in a lobby.
            if (Net.InLobby && (HurtPlayers || GodModeKills))
            {
                // Players are tested at their chest point. When the rig has no damage receiver,
                // that point is 1.2 above the root, receiver is null, and only the kill notice can
                // apply.
                foreach (var (sid, rig) in Net.OtherPlayers())
                {
                    var chest = Chest(rig, out var receiver);
                    if (!chest.HasValue || !inside(chest.Value)) continue;
                    if (HurtPlayers && receiver != null) DamagePlayer(receiver, damage, chest.Value, push(chest.Value));
                    // Independent of HurtPlayers and of friendly fire, but gated on damage; a move
                    // called with damage 50 sends no notice.
                    if (GodModeKills && damage >= Lethal) Net.SendGodModeKill(sid, move);
                    players++;
                }
            }

            // A throw speed of zero or less skips loose objects entirely.
            if (throwSpeed > 0f)
            {
                var seen = new System.Collections.Generic.HashSet<int>();
                foreach (var rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
                {
                    // Kinematic bodies are skipped because AddForce would not move them, and the
                    // instance-id set stops one body from being pushed twice.
                    if (rb == null || rb.isKinematic || !seen.Add(rb.GetInstanceID())) continue;
                    Vector3 at = rb.worldCenterOfMass;
                    if (!inside(at)) continue;
                    // Any body under a RigManager is left alone, including the local player's own
                    // rig.
                    if (rb.GetComponentInParent<RigManager>() != null) continue; // players/NPCs handled above

                    // The push is normalized, so throwSpeed alone sets the velocity change; with
                    // throwSpeed 20 every object gains 20 m/s. A zero push normalizes to zero and
                    // adds nothing.
                    Vector3 dir = push(at);
                    rb.AddForce(dir.normalized * throwSpeed, ForceMode.VelocityChange);
                    props++;
                }
            }

            // For example "Slash: 2 NPC(s), 0 player(s), 5 object(s)".
            return $"{move}: {npcs} NPC(s), {players} player(s), {props} object(s)";
        }

        // ----- hitting players -----

        /// <summary>The chest (or spine), or failing that the first body part, else a point above the root.</summary>
        private static Vector3? Chest(RigManager rig, out PlayerDamageReceiver best)
        {
            // Assigned before the early return so the out value is always set.
            best = null;
            if (rig == null) return null;

            PlayerDamageReceiver first = null;
            // The first receiver is kept as a fallback; the loop stops at the first whose body
            // part name contains Chest or Spine.
            foreach (var r in rig.GetComponentsInChildren<PlayerDamageReceiver>())
            {
                if (r == null) continue;
                first ??= r; // first one found, whatever it is
                string part = r.bodyPart.ToString();
                if (part.Contains("Chest") || part.Contains("Spine")) { best = r; break; }
            }
            best ??= first;
            if (best != null) return best.transform.position;
            // No receiver: aim at a point 1.2 above the rig root while best stays null, so the
            // caller can test the shape but not deal damage.
            return rig.transform.position + Vector3.up * 1.2f;
        }

        private static void DamagePlayer(PlayerDamageReceiver receiver, float damage, Vector3 at, Vector3 dir)
        {
            try
            {
                var attack = new Attack();
                attack.damage     = damage;
                attack.attackType = AttackType.Fire;
                attack.origin     = at;
                // A zero direction falls back to forward so the attack never carries a zero
                // vector; the normal is the reverse of the direction.
                attack.direction  = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.forward;
                attack.normal     = -attack.direction;
                attack.collider   = receiver.GetComponent<Collider>();
                // The proxy ties the hit to the local rig. If none is found the attack is still
                // sent, with a warning.
                attack.proxy      = MyProxy();

                if (attack.proxy == null)
                    Log?.Warning("Couldn't find your rig's attack proxy; Fusion will ignore the hit.");

                // Exceptions are caught here, so one failing player does not stop Hit's loop over
                // the rest.
                receiver.ReceiveAttack(attack);
            }
            catch (System.Exception e) { Log?.Warning("Player hit failed: " + e.Message); }
        }

        /// <summary>
        /// Cache for MyProxy, tied to the native pointer of the rig it was found on; a different
        /// rig pointer forces a new search.
        /// </summary>
        private static TriggerRefProxy _proxy;
        private static System.IntPtr _proxyRig;

        /// <summary>
        /// The attack proxy on YOUR rig, so the hit is credited to you. Prefers the proxy whose
        /// root is the rig itself, else the first one with a root. Cached per rig.
        /// </summary>
        private static TriggerRefProxy MyProxy()
        {
            var rig = BoneLib.Player.RigManager;
            if (rig == null) return null;
            // Reused only when non-null and from the same rig. A failed search is not remembered,
            // so it is tried again on every call until a proxy exists.
            if (_proxy != null && _proxyRig == rig.Pointer) return _proxy;

            _proxy = null;
            _proxyRig = rig.Pointer;
            TriggerRefProxy any = null;
            // Inactive children are searched too. Proxies without a root are ignored completely,
            // even as a fallback.
            foreach (var p in rig.GetComponentsInChildren<TriggerRefProxy>(true))
            {
                if (p == null || p.root == null) continue;
                any ??= p;
                // The preferred proxy is the one whose root is the rig's own GameObject; otherwise
                // the first rooted one is used.
                if (p.root.Pointer == rig.gameObject.Pointer) { _proxy = p; break; }
            }
            _proxy ??= any;
            return _proxy;
        }

        // ----- NPCs -----

        private static bool Alive(AIBrain b)
        {
            // Both the brain and its puppet must be alive, and the object must be active in the
            // hierarchy.
            return b != null && b.gameObject.activeInHierarchy && !b.isDead && b.puppetMaster != null && !b.puppetMaster.isDead;
        }

        private static Vector3 BodyCenter(AIBrain brain)
        {
            // GetComponentInChildren also checks the brain's own object; the brain's transform is
            // used when no rigidbody exists.
            var rb = brain.GetComponentInChildren<Rigidbody>();
            return rb != null ? rb.worldCenterOfMass : brain.transform.position;
        }

        /// <summary>Is this collider part of a living NPC? Walks up to the brain.</summary>
        public static bool IsNpc(Collider col, out AIBrain brain)
        {
            // Walks up from a collider, so any limb of the NPC resolves to its brain.
            brain = col == null ? null : col.GetComponentInParent<AIBrain>();
            return brain != null && Alive(brain);
        }

        /// <summary>
        /// Kill one NPC. In a lobby, a networked NPC that someone else owns is first claimed:
        /// ownership is requested and the kill waits in a list that Update works off once
        /// the NPC is ours (giving up after three seconds). Otherwise it dies right away.
        /// </summary>
        public static void KillNpc(AIBrain brain)
        {
            var pm = brain.puppetMaster;
            if (pm == null) return;

            // NpcOwnership is false for local puppets, so those die at once, and so do networked
            // ones we already own.
            if (Net.InLobby && Net.NpcOwnership(pm, out bool mine) && !mine)
            {
                Net.TakeNpcOwnership(pm);
                // The deadline uses real time since startup, while _scheduled and _effects use
                // unscaled time. Repeated calls can queue the same NPC twice; the second entry
                // finds it dead and is dropped.
                _pendingKills.Add((pm, brain, Time.realtimeSinceStartup + 3f));
                return;
            }
            KillNpcNow(pm, brain);
        }

        private static void KillNpcNow(PuppetMaster pm, AIBrain brain)
        {
            // This guard makes repeated kills of the same NPC do nothing.
            if (pm == null || pm.isDead) return;
            // The brain's health is killed first and any exception from it is swallowed; the
            // puppet is killed only if it is still alive afterwards.
            try { brain?.behaviour?.health?.Kill(); } catch { } // brain first (null-safe)
            if (!pm.isDead) pm.Kill();
        }

        // ----- spawning things into the world -----

        /// <summary>
        /// Spawn an effect that is removed again after <paramref name="lifetime"/> seconds.
        /// In a lobby it goes through Fusion, so every client sees it and it can be despawned
        /// for everyone; if that fails, or when alone, it's a local crate spawn.
        /// </summary>
        public static void SpawnEffect(string barcode, Vector3 pos, Quaternion rot, float lifetime)
        {
            // Lifetime is counted from when the spawn callback runs, not from this call, because
            // the time is read inside the callback.
            if (Net.InLobby)
            {
                try
                {
                    Net.Spawn(barcode, pos, rot, (go, id) =>
                    {
                        _effects.Add((go, id, Time.unscaledTime + lifetime));
                    });
                    // Returns as soon as Net.Spawn did not throw; if its callback never runs, the
                    // effect is never tracked and never removed.
                    return;
                }
                catch (System.Exception e) { Log?.Warning($"Fusion couldn't spawn {barcode} ({e.Message}); showing it only to you."); }
            }

            try
            {
                // Local fallback. Entity id 0 makes Update remove it locally, and a null object is
                // never tracked.
                HelperMethods.SpawnCrate(barcode, pos, rot, Vector3.one, true, go =>
                {
                    if (go != null) _effects.Add((go, 0, Time.unscaledTime + lifetime)); // id 0 = never networked
                }, null);
            }
            catch (System.Exception e) { Log?.Warning("Couldn't spawn " + barcode + ": " + e.Message); }
        }

        /// <summary>Run an action a little later.</summary>
        public static void After(float seconds, System.Action act)
        {
            // Uses the unscaled clock. A delay of 0 runs on the next Update, and an action added
            // while Update is running waits until the following frame.
            _scheduled.Add((Time.unscaledTime + seconds, act));
        }

        // ----- parrying -----

        /// <summary>Is this collider part of the local rig?</summary>
        public static bool IsMine(Collider col)
        {
            var rig = BoneLib.Player.RigManager;
            // IsChildOf is also true for the rig's root transform itself.
            return rig != null && col != null && col.transform.IsChildOf(rig.transform);
        }

        // ----- ground -----

        /// <summary>
        /// The nearest hit along a ray that isn't part of the local rig. Trigger colliders are ignored.
        /// </summary>
        public static RaycastHit? Raycast(Vector3 from, Vector3 dir, float max)
        {
            RaycastHit? best = null;
            // RaycastAll returns hits in no set order, so the nearest one not on the local rig is
            // chosen by distance.
            foreach (var h in Physics.RaycastAll(from, dir, max, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (IsMine(h.collider)) continue;
                if (best == null || h.distance < best.Value.distance) best = h;
            }
            return best;
        }

        /// <summary>Where the floor is below a point, or null if there is none within reach.</summary>
        public static Vector3? GroundBelow(Vector3 from, float maxDown)
        {
            var h = Raycast(from, Vector3.down, maxDown);
            // Null when nothing but the local rig, or nothing at all, lies within maxDown.
            return h?.point;
        }

        /// <summary>How far a point is from a segment, and where along it (0 = a, 1 = b).</summary>
        public static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b, out float along)
        {
            Vector3 ab = b - a;
            // Projects p onto the segment and clamps to the ends; the floor on the divisor keeps a
            // == b from dividing by zero, which leaves along at 0. For example, p=(1,1,0),
            // a=(0,0,0), b=(2,0,0) gives 2/4 = 0.5, closest point (1,0,0) and distance 1.
            along = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 0.000001f));
            return Vector3.Distance(p, a + ab * along);
        }

        // ----- tidy-up -----

        /// <summary>Run due moves, finish pending kills and remove expired effects. Called once a frame.</summary>
        public static void Update()
        {
            float now = Time.unscaledTime;

            // Unscaled clock on purpose: moves don't get shorter or longer with slow motion.
            for (int i = _scheduled.Count - 1; i >= 0; i--)
            {
                // The list is walked backwards so RemoveAt does not skip entries; moves due in the
                // same frame therefore run newest first.
                if (now < _scheduled[i].at) continue;
                var act = _scheduled[i].act;
                // Removed before running, so an action that throws is not retried and an action
                // may schedule others safely.
                _scheduled.RemoveAt(i);
                try { act(); } catch (System.Exception e) { Log?.Warning("Move failed: " + e.Message); }
            }

            // Kill once the NPC is ours (or no longer networked); past the deadline it is dropped.
            float realtime = Time.realtimeSinceStartup;
            for (int i = _pendingKills.Count - 1; i >= 0; i--)
            {
                var (pm, brain, giveUp) = _pendingKills[i];
                bool finished = pm == null || pm.isDead;
                // Counts as ours once the lobby is gone, once the puppet is no longer networked,
                // or once ownership has arrived.
                bool mine = !finished && (!Net.InLobby || !Net.NpcOwnership(pm, out bool owned) || owned);
                if (mine) KillNpcNow(pm, brain);
                // After the deadline the entry is dropped and the NPC stays alive.
                if (finished || mine || realtime > giveUp) _pendingKills.RemoveAt(i);
            }

            for (int i = _effects.Count - 1; i >= 0; i--)
            {
                var (go, entityId, killAt) = _effects[i];
                if (now < killAt) continue;
                _effects.RemoveAt(i);
                try
                {
                    // Networked effects are despawned for everyone only while still in a lobby;
                    // after leaving, they fall through to local removal.
                    if (entityId != 0 && Net.InLobby)
                        Net.Despawn(entityId);        // removes it for EVERYONE
                    else if (go != null && go.activeInHierarchy)
                    {
                        // Pooled objects go back to their pool instead of being destroyed. Objects
                        // already inactive are left as they are.
                        var p = go.GetComponent<Poolee>();
                        if (p != null) p.Despawn();
                        else UnityEngine.Object.Destroy(go);
                    }
                }
                catch { }
            }
        }

        /// <summary>Forget the lists when the level changes (the objects are gone already).</summary>
        public static void OnLevelChanged()
        {
            // Clears the lists only; queued moves are dropped without running.
            _pendingKills.Clear();
            _effects.Clear();
            _scheduled.Clear();
        }
    }
}
