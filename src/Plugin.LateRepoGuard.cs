using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    /// <summary>Finds LateRepo's spawn hook, if LateRepo is installed.</summary>
    internal static class LateRepoGuard
    {
        /// <summary>
        /// While set, LateRepo's spawn hook is bypassed and the original spawn
        /// runs directly.
        /// </summary>
        internal static bool AllowSpawn;

        /// <summary>
        /// Caches the lookup, including a null result, so Prepare and TargetMethod share one lookup
        /// and it is logged once.
        /// </summary>
        private static bool _tried;
        private static MethodInfo _spawnHook;

        public static MethodBase FindSpawnHook()
        {
            if (_tried)
                return _spawnHook;
            _tried = true;
            try
            {
                // Looked up by name, so LanviVan needs no reference to LateRepo's assembly.
                var type = AccessTools.TypeByName("LateRepo.Patches.LateJoinPatch");
                if (type == null)
                {
                    Plugin.Log.LogInfo("[LanviVan] LateRepo not present — no guard needed.");
                    return null;
                }
                _spawnHook = AccessTools.Method(type, "SpawnHook");
                if (_spawnHook == null)
                    Plugin.Log.LogWarning("[LanviVan] LateRepo found but SpawnHook missing — version changed?");
                else
                    Plugin.Log.LogInfo("[LanviVan] Guarding LateRepo.SpawnHook (host-only).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[LanviVan] LateRepo guard lookup failed: {e.Message}");
            }
            return _spawnHook;
        }
    }

    [HarmonyPatch]
    internal static class LateRepoSpawnHookGuard
    {
        /// <summary>
        /// Returning false makes Harmony skip this patch when LateRepo or its SpawnHook is absent.
        /// </summary>
        private static bool Prepare() => LateRepoGuard.FindSpawnHook() != null;

        private static MethodBase TargetMethod() => LateRepoGuard.FindSpawnHook();

        // SpawnHook(Action<PlayerAvatar, Vector3, Quaternion> orig,
        //           PlayerAvatar self, Vector3 position, Quaternion rotation)
        private static bool Prefix(
            Action<PlayerAvatar, Vector3, Quaternion> orig,
            PlayerAvatar self, Vector3 position, Quaternion rotation)
        {
            // Returning true lets LateRepo's hook run unchanged.
            if (!Plugin.Ready || !Plugin.LateRepoHostOnly.Value)
                return true;

            // On a client, or for a spawn let through explicitly, call the
            // original spawn straight away and skip LateRepo's hook.
            if (!PhotonNetwork.IsMasterClient || LateRepoGuard.AllowSpawn)
            {
                // The spawn runs here, and returning false skips the hook's body, so the spawn
                // happens once.
                orig(self, position, rotation);
                return false;
            }

            // Host spawns without AllowSpawn still go through LateRepo's hook.
            return true;
        }
    }
}
