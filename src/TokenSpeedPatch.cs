using HarmonyLib;
using UnityEngine;

namespace LanviVan
{
    // ------------------------------------------------------------
    //  Cosmetic shop machine: faster state changes
    // ------------------------------------------------------------

    /// <summary>
    /// Runs the cosmetic shop machine's state timer down faster by the configured factor.
    /// </summary>
    [HarmonyPatch(typeof(CosmeticShopMachine), "Update")]
    internal static class TokenSpeedPatch
    {
        private static void Postfix(CosmeticShopMachine __instance)
        {
            if (!HostGate.Active || __instance == null) return;
            float speed = Plugin.TokenSpeed.Value;
            // A speed of 1 or less is vanilla, and a timer at or below zero is left alone. At
            // speed 3, this removes two extra deltaTimes per frame, so a 6 s state lasts 2 s.
            if (speed <= 1f || __instance.stateTimer <= 0f) return;
            // Postfix runs after the vanilla tick, so one more deltaTime scaled by (speed-1) makes the
            // state take 1/speed of its normal time.
            __instance.stateTimer -= Time.deltaTime * (speed - 1f);
        }
    }

    /// <summary>
    /// Flight movement and the crouch punishment, applied after the controller's own FixedUpdate.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    internal static class FlightMovementPatch
    {
        private static void Postfix(PlayerController __instance)
        {
            // Both run after the controller's own FixedUpdate, so their changes override what it
            // did this step. Movement is applied before the crouch punishment.
            FlightController.ApplyMovement(__instance);
            PlayerPunish.ApplyCrouch(__instance);
        }
    }
}
