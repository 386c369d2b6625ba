// Stand-in for LateRepo, another BepInEx mod (it lets players join a run that is under way). Only the
// member src/LateRepoGuard.cs reflects on: LateRepo.Patches.LateJoinPatch.SpawnHook, the hook LateRepo
// puts around the game's player spawn. As LanviVan's LateRepoHostOnly setting says of it, it holds back
// the spawn of a player who is already spawned and lets the others through to the game.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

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
            orig(self, position, rotation);
        }
    }
}
