/*
 * Reads the VR controllers into per-button state once per frame. Poll copies each button's current
 * state into _prev and reads a new one into _now; Held and Pressed only look at those
 * dictionaries. Poll must therefore run before any check in a frame, and Pressed is true for
 * exactly one poll per press. Trigger and grip axes count as held above 0.75.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace SukunaKit
{
    /// <summary>The buttons you can give a move.</summary>
    public enum Btn
    {
        /// <summary>
        /// Means no button: Poll skips it and Held always returns false for it.
        /// </summary>
        None,
        RightTrigger, RightGrip, A, B, RightStickClick,   // right hand
        /// <summary>
        /// X and Y are read through the left controller's A and B getters.
        /// </summary>
        LeftTrigger,  LeftGrip,  X, Y, LeftStickClick,    // left hand
    }

    /// <summary>
    /// Read the hand buttons straight off the controllers, every frame.
    /// </summary>
    public static class Controls
    {
        // Keyed by button: the state last frame and the state this frame.
        private static readonly System.Collections.Generic.Dictionary<Btn, bool> _prev = new System.Collections.Generic.Dictionary<Btn, bool>();
        /// <summary>
        /// Both start empty; a button missing from either counts as not held.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Btn, bool> _now  = new System.Collections.Generic.Dictionary<Btn, bool>();

        /// <summary>One button, right now.</summary>
        static bool Read(Btn b)
        {
            // Either controller may be null, which makes its buttons read as not held.
            var left  = BoneLib.Player.LeftController;
            var right = BoneLib.Player.RightController;
            try
            {
                // Analog inputs are thresholded, so a trigger at 0.6 is not held and one at 0.8
                // is. Any exception counts as not held.
                return b switch
                {
                    Btn.RightTrigger     => right != null && right.GetPrimaryInteractionButtonAxis() > 0.75f,
                    Btn.RightGrip        => right != null && right.GetGripForce() > 0.75f,
                    Btn.A                => right != null && right.GetAButton(),
                    Btn.B                => right != null && right.GetBButton(),
                    Btn.RightStickClick  => right != null && right.GetThumbStick(),
                    Btn.LeftTrigger      => left  != null && left.GetPrimaryInteractionButtonAxis() > 0.75f,
                    Btn.LeftGrip         => left  != null && left.GetGripForce() > 0.75f,
                    Btn.X                => left  != null && left.GetAButton(),
                    Btn.Y                => left  != null && left.GetBButton(),
                    Btn.LeftStickClick   => left  != null && left.GetThumbStick(),
                    _ => false
                };
            }
            catch { return false; }
        }

        /// <summary>Read everything once per frame. Everything else only looks at the result.</summary>
        public static void Poll()
        {
            // Every enum value is read, so a new Btn member is polled automatically but reads
            // false until Read handles it.
            foreach (Btn b in System.Enum.GetValues(typeof(Btn)))
            {
                if (b == Btn.None) continue;
                // Must run before _now is overwritten. On the first poll nothing is stored yet, so
                // the previous state is false.
                _prev[b] = _now.TryGetValue(b, out var p) && p;
                _now[b]  = Read(b);
            }
        }

        public static bool Held(Btn b)    => b != Btn.None && _now.TryGetValue(b, out var n) && n;
        /// <summary>
        /// True only on the poll where the button goes from up to down.
        /// </summary>
        public static bool Pressed(Btn b) => Held(b) && !(_prev.TryGetValue(b, out var p) && p);

        /// <summary>A short display name for a button.</summary>
        public static string Label(Btn b)
        {
            // Falls back to the enum name, for example "A" or "Y".
            return b switch
            {
                Btn.RightTrigger    => "R Trigger",
                Btn.RightGrip       => "R Grip",
                Btn.RightStickClick => "R Stick Click",
                Btn.LeftTrigger     => "L Trigger",
                Btn.LeftGrip        => "L Grip",
                Btn.LeftStickClick  => "L Stick Click",
                _ => b.ToString()
            };
        }
    }
}
