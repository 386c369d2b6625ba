using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace LanviVan
{
    // Late Repo lets a joiner re-enter mid-run: LateJoinPatch.SpawnHook spawns a fresh player
    // avatar for them. With the host-only setting on, the hook only runs on the host; a
    // non-host client, or a caller that raised AllowSpawn, goes straight to the original.
    internal static class LateRepoGuard
    {
        /// <summary>
        /// Raised by a caller that wants the original spawn even on the host.
        /// </summary>
        internal static bool AllowSpawn;
        private static bool _tried;
        private static MethodInfo _spawnHook;

        public static MethodBase FindSpawnHook()
        {
            // The lookup happens once. Its result, even null, is cached because both Prepare and
            // TargetMethod ask for it.
            if (_tried) return _spawnHook;
            _tried = true;
            try
            {
                // Locate the method directly by its type rather than scanning
                // assemblies for its name.
                var t = AccessTools.TypeByName("LateRepo.Patches.LateJoinPatch");
                if (t == null) { Plugin.Log.LogInfo("[LanviVan] LateRepo not present — no guard needed."); return null; }
                _spawnHook = AccessTools.Method(t, "SpawnHook");
                if (_spawnHook == null) Plugin.Log.LogWarning("[LanviVan] LateRepo found but SpawnHook missing — version changed?");
                else Plugin.Log.LogInfo("[LanviVan] Guarding LateRepo.SpawnHook (host-only).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] LateRepo guard lookup failed: " + e.Message); }
            return _spawnHook;
        }
    }

    // Only applied when LateRepo is present — Prepare skips it otherwise.
    [HarmonyPatch]
    internal static class LateRepoSpawnHookGuard
    {
        /// <summary>
        /// Returning false makes Harmony skip this patch when the hook isn't found.
        /// </summary>
        private static bool Prepare() { return LateRepoGuard.FindSpawnHook() != null; }
        private static MethodBase TargetMethod() { return LateRepoGuard.FindSpawnHook(); }

        // Off the host, or when allowed, the original is called directly and the hook skipped.
        private static bool Prefix(Action<PlayerAvatar, Vector3, Quaternion> orig, PlayerAvatar self, Vector3 position, Quaternion rotation)
        {
            // With the setting off, the hook runs as usual everywhere.
            if (!Plugin.Ready || !Plugin.LateRepoHostOnly.Value) return true;
            if (!Photon.Pun.PhotonNetwork.IsMasterClient || LateRepoGuard.AllowSpawn)
            {
                orig(self, position, rotation);
                return false;
            }
            // On the host with AllowSpawn down, the hook runs.
            return true;
        }
    }
}
