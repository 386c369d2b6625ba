using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// Spin poses shown to other players. The pose is applied to the player controller just
    /// before it is serialized and taken off again afterwards; locally only the avatar's
    /// visuals are turned.
    /// </summary>
    internal static class SpinModes
    {
        /// <summary>
        /// These names must match the case labels in Pose exactly. Pose compares with case, so any
        /// other spelling gives the identity pose while Active, which ignores case only for "Off",
        /// still counts it as on.
        /// </summary>
        internal static readonly string[] Modes =
        {
            "Off",
            "Spin Y",
            "Spin X",
            "Spin Z",
            "Upside Down",
            "Upside Spin",
            "Nod Forward",
            "Nod Back",
            "Lie Flat",
            "Lie Spin",
            "Tilt Left",
            "Tilt Right",
            "Barrel Roll",
            "Tumble XY",
            "Chaos",
        };

        private static float _phase;            // degrees, rises between 0 and 360 and wraps
        private static Quaternion _saved;
        private static bool _applied;

        public static void Tick()
        {
            if (!Plugin.Ready) return;
            if (Plugin.SpinFreeze.Value) return;     // frozen: let it stop where it is
            // SpinSpeed is in turns per second and uses scaled time. At speed 0.5 and 60 fps the
            // phase gains 0.5 × 360 / 60 = 3 degrees per frame.
            _phase += Time.deltaTime * Plugin.SpinSpeed.Value * 360f;
            // Only one 360 is taken off per frame. Euler angles repeat every 360 degrees, so a
            // phase left higher after a long frame still gives the same pose.
            if (_phase > 360f) _phase -= 360f;
        }

        private static bool Active
        {
            get
            {
                return Plugin.Ready
                    && !string.Equals(Plugin.SpinMode.Value, "Off", System.StringComparison.OrdinalIgnoreCase);
            }
        }

        private static Quaternion Pose()
        {
            var a = _phase;
            switch (Plugin.SpinMode.Value)
            {
                case "Spin Y": return Quaternion.Euler(0f, a, 0f);
                case "Spin X": return Quaternion.Euler(a, 0f, 0f);
                case "Spin Z": return Quaternion.Euler(0f, 0f, a);
                case "Upside Down": return Quaternion.Euler(0f, 0f, 180f);
                case "Upside Spin": return Quaternion.Euler(0f, a, 180f);
                case "Nod Forward": return Quaternion.Euler(75f, 0f, 0f);
                case "Nod Back": return Quaternion.Euler(-75f, 0f, 0f);
                case "Lie Flat": return Quaternion.Euler(90f, 0f, 0f);
                case "Lie Spin": return Quaternion.Euler(90f, a, 0f);
                case "Tilt Left": return Quaternion.Euler(0f, 0f, 55f);
                case "Tilt Right": return Quaternion.Euler(0f, 0f, -55f);
                case "Barrel Roll": return Quaternion.Euler(a, 0f, a);
                case "Tumble XY": return Quaternion.Euler(a, a * 0.5f, 0f);
                case "Chaos": return Quaternion.Euler(a * 1.3f, a * 0.7f, a * 1.9f);
                default: return Quaternion.identity;
            }
        }

        /// <summary>Turns the player controller by the current pose until it has been serialized.</summary>
        public static void ApplyForSerialize()
        {
            // Cleared first, so a restore after a skipped apply does not touch the rotation.
            _applied = false;
            if (!Active || PlayerController.instance == null) return;
            var t = PlayerController.instance.transform;
            _saved = t.rotation;
            // Multiplied on the right, so the pose turns about the controller's own axes. Spin Y
            // turns it about its own up axis.
            t.rotation = _saved * Pose();
            _applied = true;
        }

        public static void RestoreAfterSerialize()
        {
            // Must follow every ApplyForSerialize. Without it the controller keeps the posed
            // rotation.
            if (!_applied || PlayerController.instance == null) return;
            PlayerController.instance.transform.rotation = _saved;
            _applied = false;
        }

        /// <summary>
        /// Turns the local avatar's visuals by the current pose.
        /// </summary>
        public static void ApplyLocalVisual()
        {
            if (!Active) return;
            var a = PlayerAvatar.instance;
            var v = a != null ? a.playerAvatarVisuals : null;
            if (v == null) return;
            // Rebuilt from the avatar's rotation on every call, so the turn does not build up from
            // frame to frame.
            v.transform.rotation = a.transform.rotation * Pose();
        }
    }
}
