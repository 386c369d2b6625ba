using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// The screen area the menu lays out against: the rendering size when it
    /// is sane, the window size otherwise.
    /// </summary>
    internal static class MenuMetrics
    {
        private static string _lastLogged;

        /// <summary>The working area to lay out against: the real backbuffer when
        /// <paramref name="rendered"/> is sane, the window otherwise.</summary>
        private static float Pick(int rendered, int window)
        {
            // Covers a null Display.main and a rendering size of 0.
            if (rendered <= 0)
                return window; // no rendering size — fall back to the window
            // A backbuffer more than twice the window is taken as not yet
            // applied; lay out against the window instead.
            if (rendered > window * 2)
                return window;
            // Example: with a 1920 window, a render of 3840 is used, while 3841 or more falls back
            // to 1920.
            return rendered;
        }
        public static int ScreenW => Screen.width;
        public static int ScreenH => Screen.height;

        public static int RenderW => Display.main?.renderingWidth ?? 0;
        public static int RenderH => Display.main?.renderingHeight ?? 0;

        /// <summary>
        /// Height and width are picked independently, so one can come from the render and the other
        /// from the window.
        /// </summary>
        public static float UsableHeight => Pick(RenderH, ScreenH);
        public static float UsableWidth => Pick(RenderW, ScreenW);

        public static string Describe()
        {
            string render = RenderH > 0 ? $"{RenderW}x{RenderH}" : "unavailable";
            return $"window {ScreenW}x{ScreenH} · render {render} · using " +
                   $"{Mathf.RoundToInt(UsableWidth)}x{Mathf.RoundToInt(UsableHeight)}" +
                   (Screen.fullScreen ? " · fullscreen" : " · windowed");
        }

        public static void LogIfChanged()
        {
            string now = Describe();
            // Compares the whole description, so any change in sizes or fullscreen state is logged
            // once.
            if (now == _lastLogged)
                return;
            _lastLogged = now;
            Plugin.Log.LogInfo($"[LanviVan] Menu metrics: {now}");
        }
    }
}
