// Stand-in for LateRepo, another BepInEx mod (it lets players join a run that is under way). Only the
// member src/LateRepoGuard.cs reflects on: LateRepo.Patches.LateJoinPatch.SpawnHook, the hook LateRepo
// puts around the game's player spawn (PlayerAvatar.Spawn), and the plug-in that puts it there. As
// LanviVan's LateRepoHostOnly setting says of it, it holds back the spawn of a player who is already
// spawned and lets the others through to the game.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LateRepo
{
    [BepInPlugin("late.repo", "LateRepo", "1.0.0")]
    public class LateRepoPlugin : BaseUnityPlugin
    {
        private static bool inOriginal;

        // Every PlayerAvatar.Spawn goes through the hook, which gets the game's own spawn as orig.
        void Awake() => new Harmony("late.repo").Patch(AccessTools.Method(typeof(PlayerAvatar), "Spawn"),
            prefix: new HarmonyMethod(typeof(LateRepoPlugin), nameof(SpawnPrefix)));

        private static bool SpawnPrefix(PlayerAvatar __instance, Vector3 position, Quaternion rotation)
        {
            if (inOriginal) return true;
            Patches.LateJoinPatch.SpawnHook(Original, __instance, position, rotation);
            return false;
        }

        private static void Original(PlayerAvatar self, Vector3 position, Quaternion rotation)
        {
            inOriginal = true;
            try { self.Spawn(position, rotation); } finally { inOriginal = false; }
        }
    }
}

namespace LateRepo.Patches
{
    public static class LateJoinPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnHook(Action<PlayerAvatar, Vector3, Quaternion> orig, PlayerAvatar self, Vector3 position, Quaternion rotation)
        {
            if (self != null && self.spawned)
            {
                Console.WriteLine("[LateRepo] " + self.name + " is already spawned; its spawn is held back.");
                return;
            }
            Console.WriteLine("[LateRepo] SpawnHook spawns " + self.name + ".");
            orig(self, position, rotation);
        }
    }
}
