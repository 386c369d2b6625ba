using UnityEngine;

namespace LanviVan
{
    // Keep the game running while its window has no focus (a setting), so the
    // host's loop goes on sending network traffic while the player is alt-tabbed.
    static class BackgroundRun
    {
        static bool _reported;

        public static void Tick()
        {
            if (!Plugin.Ready) return;

            bool want = Plugin.RunInBackground.Value;
            // The setting is written only when it differs, so the flag follows the option both
            // ways.
            if (Application.runInBackground == want) return;
            Application.runInBackground = want;
            // Logged once per session, the first time it is turned on.
            if (want && !_reported)
            {
                _reported = true;
                Plugin.Log.LogInfo("[LanviVan] Keeping the game running while unfocused. Without this, alt-tabbing stops the loop that drains Photon's send queue and the connection dies with WinSock 10055.");
            }
        }
    }
}
