using HarmonyLib;
using UnityEngine;

namespace LanviVan
{
    // ============================================================
    //  GOD MODE — hurt rejection
    // ============================================================

    /// <summary>
    /// While hosting, a protected player (or one in the game's own god mode) is not hurt at all;
    /// health that already reached zero is put back to at least 1.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    internal static class PlayerHurtGodPatch
    {
        private static bool Prefix(PlayerHealth __instance)
        {
            if (!HostGate.Active || __instance == null) return true;
            var avatar = __instance.playerAvatar;
            if (avatar == null) return true;

            // The game's own godMode is honoured here even for players who are not protected.
            bool protect = __instance.godMode
                        || DevActions.IsProtected(SemiFunc.PlayerGetSteamID(avatar));
            if (!protect) return true;

            // Restores to maxHealth, not just to 1: with maxHealth 100, health goes back to 100.
            // It only falls to 1 if maxHealth is 0 or below.
            if (__instance.health <= 0) __instance.health = Mathf.Max(1, __instance.maxHealth);
            return false;   // skip Hurt entirely
        }
    }

    /// <summary>
    /// While hosting, a tumble request RPC that didn't come from player input is refused for a
    /// player under the tumble punishment.
    /// </summary>
    [HarmonyPatch(typeof(PlayerTumble), "TumbleRequestRPC")]
    internal static class TumbleRequestGuard
    {
        private static bool Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
        {
            // Only non-input requests to start tumbling are judged. Ending a tumble, and tumbles
            // the player starts, always pass.
            if (!HostGate.Active || !_isTumbling || _playerInput) return true;
            return !PlayerPunish.IsTumbleBlocked(__instance != null ? __instance.playerAvatar : null);
        }
    }

    /// <summary>
    /// A tumble request that didn't come from player input: refused for the local player while
    /// flying or in noclip; otherwise let through unless hosting and the player is
    /// tumble-blocked.
    /// </summary>
    [HarmonyPatch(typeof(PlayerTumble), "TumbleRequest")]
    internal static class FlightTumbleGuard
    {
        private static bool Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
        {
            if (!Plugin.Ready || !_isTumbling || _playerInput) return true;
            var avatar = __instance != null ? __instance.playerAvatar : null;
            if (avatar == null) return true;

            if (avatar.isLocal)
            {
                // This check comes before the host gate, so flying or noclip blocks the local
                // player's tumble on a guest too.
                if (FlightController.Flying || FlightController.Noclip) return false;
            }

            return !HostGate.Active || !PlayerPunish.IsTumbleBlocked(avatar);
        }
    }

    /// <summary>
    /// A tumble set that didn't come from player input, for the local player while flying or for a
    /// tumble-blocked player while hosting, goes through only when the avatar is disabled or dead.
    /// </summary>
    [HarmonyPatch(typeof(PlayerTumble), "TumbleSet")]
    internal static class TumbleSetGuard
    {
        private static bool Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
        {
            if (!Plugin.Ready || !_isTumbling || _playerInput) return true;
            var avatar = __instance != null ? __instance.playerAvatar : null;
            if (avatar == null) return true;
            bool flightLocal = avatar.isLocal && (FlightController.Flying || FlightController.Noclip);
            bool punishment  = HostGate.Active && PlayerPunish.IsTumbleBlocked(avatar);
            if (!flightLocal && !punishment) return true;

            // Even a blocked tumble goes through for a disabled or dead avatar.
            return avatar.isDisabled || avatar.deadSet;
        }
    }

    /// <summary>
    /// Last stop: while hosting, a protected player's death is skipped and their health put back
    /// above zero.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeath")]
    internal static class PlayerDeathGodPatch
    {
        private static bool Prefix(PlayerAvatar __instance)
        {
            if (!HostGate.Active || __instance == null) return true;
            if (!DevActions.IsProtected(SemiFunc.PlayerGetSteamID(__instance))) return true;
            // Same restoration as the Hurt patch: back to maxHealth, with a minimum of 1. Unlike
            // that patch, the game's own godMode is not considered here.
            if (__instance.playerHealth != null && __instance.playerHealth.health <= 0)
                __instance.playerHealth.health = Mathf.Max(1, __instance.playerHealth.maxHealth);
            return false;
        }
    }
}
