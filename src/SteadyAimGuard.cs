using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace LanviVan
{
    // Camera aim smoothing (CameraAim.Update) limits its lead by 10000 * Time.deltaTime
    // with no cap on the frame time. When the setting is on, that one Time.deltaTime read
    // is replaced with a clamped value. The setting defaults off: it changes how the game
    // feels.
    internal static class SteadyAimGuard
    {
        // Set to 1 once the read has been replaced.
        internal static int Patched;

        // Public: it is the replacement the transpiler below substitutes.
        public static float Dt()
        {
            // The null check covers calls made before the setting is bound; those use the raw
            // frame time.
            float now  = Time.deltaTime;
            return Plugin.SteadyAimAtHighFps != null && Plugin.SteadyAimAtHighFps.Value
                ? LanviVan.Rules.AimClampRules.ClampDt(now) : now;
        }

        [HarmonyPatch(typeof(CameraAim), "Update")]
        private static class LeadLimit
        {
            // Replaces the `Time.deltaTime` in the lead-limit expression
            // `10000 * Time.deltaTime`. Requiring exactly one site keeps the patch
            // tied to the body it was written against.
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                List<CodeInstruction> il = code.ToList();
                MethodInfo deltaTime     = AccessTools.PropertyGetter(typeof(Time), "deltaTime");
                List<int> sites          = new List<int>();
                // Stops one short because each match spans the constant and the getter call that
                // follows it.
                for (int i = 0; i + 1 < il.Count; i++)
                    if (il[i].opcode == OpCodes.Ldc_R4
                        && (il[i].operand is float leadLimit && leadLimit == 10000f)
                        && il[i + 1].Calls(deltaTime))
                        sites.Add(i + 1);
                // Zero or several matches return the body unchanged and leave Patched at 0.
                if (sites.Count != 1)
                {
                    Plugin.Log.LogWarning($"[LanviVan] Steady aim: expected one '10000 * Time.deltaTime' in CameraAim.Update, found {sites.Count}; aim is left as the game has it.");
                    return il;
                }
                // Only the call target changes. Dt is static, takes no arguments and returns a
                // float, so the stack matches the getter it replaces.
                il[sites[0]].operand = AccessTools.Method(typeof(SteadyAimGuard), nameof(Dt));
                Patched = 1;
                return il;
            }
        }
    }
}
