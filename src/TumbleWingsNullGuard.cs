using System;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace LanviVan
{
    /// <summary>
    /// Skips the Tumble Wings upgrade's FixedUpdate while its tumble or grab-object reference is
    /// missing, so it doesn't throw a NullReferenceException every physics tick.
    /// </summary>
    [HarmonyPatch(typeof(ItemUpgradePlayerTumbleWingsLogic), "FixedUpdate")]
    internal static class TumbleWingsNullGuard
    {
        private static bool Prefix(ItemUpgradePlayerTumbleWingsLogic __instance)
        {
            if (!Plugin.Ready || !Plugin.GuardPlayerEyes.Value) return true;
            // Skipping means none of FixedUpdate runs that tick. It resumes once both references
            // are set, and with the setting off the original always runs.
            return __instance.playerTumble != null && __instance.physGrabObject != null;
        }
    }
}
