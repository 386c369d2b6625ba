using UnityEngine;

namespace LanviVan
{
    // -----------------------------------------------------------------------
    // Cosmetics.
    // Upgrade visuals per client. None of this changes what other players see.
    // -----------------------------------------------------------------------
    internal static class Cosmetics
    {
        /// <summary>
        /// Lookups ignore case, so names from config need not match exactly.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<string> ColorNames { get { return Palette.Keys; } }

        /// <summary>
        /// Captured the first time a flashlight is seen and never refreshed afterwards.
        /// </summary>
        private static Color? _originalFlashlight;
        private static readonly System.Collections.Generic.Dictionary<string, Color> Palette =
            new System.Collections.Generic.Dictionary<string, Color>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "Default", Color.clear },   // sentinel: use the game's own colour
                { "White",   Color.white },
                { "Red",     new Color(1.0f, 0.25f, 0.2f) },
                { "Green",   new Color(0.35f, 1.0f, 0.4f) },
                { "Blue",    new Color(0.35f, 0.6f, 1.0f) },
                { "Purple",  new Color(0.7f, 0.4f, 1.0f) },
                { "Orange",  new Color(1.0f, 0.6f, 0.15f) },
                { "Pink",    new Color(1.0f, 0.45f, 0.8f) },
                { "Cyan",    new Color(0.3f, 1.0f, 1.0f) },
                { "Yellow",  new Color(1.0f, 0.95f, 0.3f) },
            };

        public static void Tick()
        {
            if (!Plugin.Ready) return;
            ApplyFlashlight();
            ApplyEyes();
            ApplyWings();
        }

        // Camera logic runs after the game's own Update, so the offset applies to
        // the camera position the game set this frame.
        public static void LateTick()
        {
            if (!Plugin.Ready || !Plugin.ThirdPerson.Value) return;

            // Keep the player's own avatar visible.
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (avatar != null && avatar.playerAvatarVisuals != null)
                avatar.playerAvatarVisuals.showSelfOverrideTimer = 0.5f;

            Camera cam = Camera.main;
            if (cam == null) return;
            Transform t = cam.transform;

            // Moves back along the camera's view and up in world space. Distance 2 and height 0.5
            // put it 2 units behind and 0.5 above.
            t.position += -t.forward * Plugin.ThirdPersonDistance.Value + Vector3.up * Plugin.ThirdPersonHeight.Value;
        }

        // ------------------------------------------------------------------
        // Flashlight colour. Applied continuously while a colour is chosen.
        // "Default" hands the colour back to the game.
        // ------------------------------------------------------------------
        private static void ApplyFlashlight()
        {
            FlashlightController fc = FlashlightController.Instance;
            if (fc == null || fc.spotlight == null) return;

            if (!_originalFlashlight.HasValue)
                _originalFlashlight = fc.spotlight.color;

            Color c;
            // A null setting is treated as "Default".
            if (!Palette.TryGetValue(Plugin.FlashlightColor.Value ?? "Default", out c)
                || c == Color.clear)
            {
                fc.spotlight.color = _originalFlashlight.Value;
                return;
            }
            fc.spotlight.color = c;
        }

        // ------------------------------------------------------------------
        // Eyes.
        // A timed eye material override, re-applied on an interval rather than
        // every frame.
        // ------------------------------------------------------------------
        private static float _nextEyeRefresh;

        private static void ApplyEyes()
        {
            string requested = Plugin.EyeEffect.Value;
            if (string.IsNullOrEmpty(requested) || requested.Equals("None", System.StringComparison.OrdinalIgnoreCase))
                return;
            // Refreshed every second with a 1.5 s override, so each one overlaps the next.
            if (Time.time < _nextEyeRefresh) return;
            _nextEyeRefresh = Time.time + 1.0f;

            PlayerAvatar avatar = PlayerAvatar.instance;
            if (avatar == null || avatar.playerHealth == null) return;

            PlayerHealth.EyeOverrideState state;
            // Parsed ignoring case. Names that are not an EyeOverrideState are ignored.
            if (!System.Enum.TryParse(requested, true, out state)) return;
            avatar.playerHealth.EyeMaterialOverride(state, 1.5f, 0);
        }

        // ------------------------------------------------------------------
        // Wings. Keeps the tumble wings object and its light switched on.
        // Cosmetic only.
        // ------------------------------------------------------------------
        private static void ApplyWings()
        {
            if (!Plugin.WingsAlwaysShow.Value) return;
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (avatar == null) return;

            ItemUpgradePlayerTumbleWingsLogic wings = avatar.GetComponentInChildren<ItemUpgradePlayerTumbleWingsLogic>(true);
            if (wings == null || wings.transformWings == null) return;
            // Written only when off, so an already visible object is not touched every frame.
            if (!wings.transformWings.gameObject.activeSelf) wings.transformWings.gameObject.SetActive(true);
            if (wings.lightWings != null && !wings.lightWings.enabled) wings.lightWings.enabled = true;
        }

        // Called on disable/quit so the flashlight isn't left recoloured on the next menu.
        public static void Restore()
        {
            FlashlightController fc = FlashlightController.Instance;
            // Nothing is restored if no flashlight was ever seen.
            if (fc != null && fc.spotlight != null && _originalFlashlight.HasValue)
                fc.spotlight.color = _originalFlashlight.Value;
        }
    }
}
