using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    // ============================================================
    //  GOD MODE — HurtOther rejection
    // ============================================================

    /// <summary>
    /// While this machine is the master client (or in single player), HurtOther is skipped for a
    /// protected player.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "HurtOther")]
    internal static class PlayerHurtOtherGodPatch
    {
        /// <summary>
        /// Returning false skips HurtOther. On a guest this always returns true, so the original
        /// always runs there.
        /// </summary>
        private static bool Prefix(PlayerHealth __instance)
        {
            // Only the master client decides.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;

            var avatar = (__instance != null) ? __instance.playerAvatar : null;
            if (avatar != null && DevActions.IsProtected(SemiFunc.PlayerGetSteamID(avatar))) return false;   // god mode
            return true;
        }
    }
}
