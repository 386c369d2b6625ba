/*
 * Gives the local character a rotated posture chosen by the SpinMode setting. Tick advances one
 * phase angle each frame, and Pose turns the mode and that angle into a rotation relative to the
 * body. ApplyForSerialize swaps the player transform's rotation for the posed one, and
 * RestoreAfterSerialize puts the saved rotation back, so the two must run as a pair around each
 * send. ApplyLocalVisual rotates only the avatar's visuals.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    // Rotated posture for the local character. The pose is applied around the moment of
    // serialisation so peers receive it, and the local rotation is restored afterwards.
    internal static class SpinModes
    {
        internal static readonly string[] Modes =
        {
            SoloShared.Loc.N("Off"), SoloShared.Loc.N("Spin Y"), SoloShared.Loc.N("Spin X"), SoloShared.Loc.N("Spin Z"),
            SoloShared.Loc.N("Upside Down"), SoloShared.Loc.N("Upside Spin"),
            SoloShared.Loc.N("Nod Forward"), SoloShared.Loc.N("Nod Back"),
            SoloShared.Loc.N("Lie Flat"), SoloShared.Loc.N("Lie Spin"),
            SoloShared.Loc.N("Tilt Left"), SoloShared.Loc.N("Tilt Right"),
            SoloShared.Loc.N("Barrel Roll"), SoloShared.Loc.N("Tumble XY"),
            SoloShared.Loc.N("Chaos")
        };

        /// <summary>
        /// Angle in degrees shared by every spinning mode; it stops advancing while SpinFreeze is
        /// set, so the pose holds still.
        /// </summary>
        private static float _phase;
        /// <summary>
        /// _saved holds the real rotation between apply and restore; _applied lets restore act only
        /// after an apply actually rotated the transform.
        /// </summary>
        private static Quaternion _saved;
        private static bool _applied;

        public static void Tick()
        {
            if (!Plugin.Ready) return;
            if (Plugin.SpinFreeze.Value) return;
            // SpinSpeed counts turns per second: at 0.5 and a 0.02s frame the phase gains 3.6
            // degrees.
            _phase += UnityEngine.Time.deltaTime * Plugin.SpinSpeed.Value * 360f;
            if (_phase > 360f) _phase -= 360f;
        }

        /// <summary>
        /// Off is matched ignoring case, while Pose matches names exactly, so an active name that
        /// Pose does not know gives the identity rotation.
        /// </summary>
        private static bool Active => Plugin.Ready
            && !string.Equals(Plugin.SpinMode.Value, "Off", System.StringComparison.OrdinalIgnoreCase);

        private static Quaternion Pose()
        {
            float f = _phase;
            switch (Plugin.SpinMode.Value)
            {
                case "Spin Y":      return Quaternion.Euler(0f, f, 0f);
                case "Spin X":      return Quaternion.Euler(f, 0f, 0f);
                case "Spin Z":      return Quaternion.Euler(0f, 0f, f);
                case "Upside Down": return Quaternion.Euler(0f, 0f, 180f);
                case "Upside Spin": return Quaternion.Euler(0f, f, 180f);
                case "Nod Forward": return Quaternion.Euler(75f, 0f, 0f);
                case "Nod Back":    return Quaternion.Euler(-75f, 0f, 0f);
                case "Lie Flat":    return Quaternion.Euler(90f, 0f, 0f);
                case "Lie Spin":    return Quaternion.Euler(90f, f, 0f);
                case "Tilt Left":   return Quaternion.Euler(0f, 0f, 55f);
                case "Tilt Right":  return Quaternion.Euler(0f, 0f, -55f);
                case "Barrel Roll": return Quaternion.Euler(f, 0f, f);
                case "Tumble XY":   return Quaternion.Euler(f, f * 0.5f, 0f);
                // Unequal rates per axis: at phase 100 this gives (130, 70, 190).
                case "Chaos":       return Quaternion.Euler(f * 1.3f, f * 0.7f, f * 1.9f);
                default:            return Quaternion.identity;
            }
        }

        public static void ApplyForSerialize()
        {
            // Cleared first so a skipped apply never lets restore write back a stale saved
            // rotation.
            _applied = false;
            if (!Active || PlayerController.instance == null) return;
            Transform t = PlayerController.instance.transform;
            _saved = t.rotation;
            // The pose multiplies on the right, so it turns the player about its own axes; Spin Y
            // turns about its local up.
            t.rotation = _saved * Pose();
            _applied = true;
        }

        public static void RestoreAfterSerialize()
        {
            if (!_applied || PlayerController.instance == null) return;
            PlayerController.instance.transform.rotation = _saved;
            _applied = false;
        }

        public static void ApplyLocalVisual()
        {
            if (!Active) return;
            PlayerAvatar avatar = PlayerAvatar.instance;
            PlayerAvatarVisuals visuals = avatar != null ? avatar.playerAvatarVisuals : null;
            if (visuals == null) return;
            // Recomputed from the avatar's rotation on each call rather than added to the last
            // result, so repeated calls do not compound.
            visuals.transform.rotation = avatar.transform.rotation * Pose();
        }

    }
}
