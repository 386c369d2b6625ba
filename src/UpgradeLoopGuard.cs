/*
 * Bounds the upgrade levels that three game methods read for their per-frame loops. AfterEveryRead
 * copies each instruction and, after every load of the given field, inserts a call to Cap; each
 * nested class is a Harmony transpiler that feeds it one method and one field. Cap passes the
 * level through unchanged unless CapUpgradeLoops is on.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace LanviVan
{
    // upgradeDeathHeadBattery and upgradeTumbleClimb drive per-frame loops with
    // no ceiling of their own. Every read of those fields in the affected methods is routed
    // through Cap, so the loops see a bounded level while the upgrade itself keeps its
    // real value.
    internal static class UpgradeLoopGuard
    {
        /// <summary>
        /// The field load leaves a float on the stack; Cap takes it and pushes one float back, so
        /// the code around each read is unchanged.
        /// </summary>
        public static float Cap(float level)
        {
            return Plugin.CapUpgradeLoops != null && Plugin.CapUpgradeLoops.Value
                ? Rules.UpgradeLoopRules.CapLoopLevel(level) : level;
        }

        /// <summary>
        /// Resolved once and shared by all three transpilers.
        /// </summary>
        private static readonly MethodInfo CapMethod =
            AccessTools.Method(typeof(UpgradeLoopGuard), nameof(Cap));

        private static IEnumerable<CodeInstruction> AfterEveryRead(IEnumerable<CodeInstruction> code, FieldInfo field, string where)
        {
            int reads = 0;
            foreach (CodeInstruction ins in code)
            {
                // The read comes first so the call sees its value, and any label on the read stays
                // before the cap.
                yield return ins;
                if (field != null && ins.LoadsField(field))
                {
                    reads++;
                    yield return new CodeInstruction(OpCodes.Call, CapMethod);
                }
            }
            // Checked only after the whole sequence is consumed; a field that could not be
            // resolved matches nothing and is reported here.
            if (reads == 0) Plugin.Log.LogWarning(
                $"[LanviVan] Upgrade loop cap: no read of {(field?.Name ?? "(missing field)")} in {where}; that loop is left as the game has it.");
        }

        [HarmonyPatch(typeof(SpectateCamera), "HeadEnergyLogic")]
        private static class HeadBattery
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                return AfterEveryRead(code, AccessTools.Field(typeof(PlayerAvatar), nameof(PlayerAvatar.upgradeDeathHeadBattery)),
                    "SpectateCamera.HeadEnergyLogic");
            }
        }

        [HarmonyPatch(typeof(PhysGrabber), "GrabStateClimb")]
        private static class ClimbEnergy
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                // Both climb methods read the same field, and each is patched and reported
                // separately.
                return AfterEveryRead(code, AccessTools.Field(typeof(PlayerAvatar), nameof(PlayerAvatar.upgradeTumbleClimb)),
                    "PhysGrabber.GrabStateClimb");
            }
        }

        [HarmonyPatch(typeof(PhysGrabber), "ClimbPhysLogic")]
        private static class ClimbStrength
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                return AfterEveryRead(code, AccessTools.Field(typeof(PlayerAvatar), nameof(PlayerAvatar.upgradeTumbleClimb)),
                    "PhysGrabber.ClimbPhysLogic");
            }
        }
    }
}
