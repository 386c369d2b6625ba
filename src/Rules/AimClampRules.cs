using System;

namespace LanviVan.Rules;

/// <summary>
/// The frame time used for the camera aim's lead limit, for SteadyAimAtHighFps — pure
/// arithmetic, no Unity types.
/// </summary>
public static class AimClampRules
{
    /// <summary>The shortest frame the limit counts: one frame at 120 fps.</summary>
    private const float MinDt = 1f / 120f;

    /// <summary>
    /// At least 1/120 s, so above 120 fps aim turns as it does at 120; longer frames (120 fps and
    /// below) pass unchanged.
    /// </summary>
    public static float ClampDt(float dt) => Math.Max(dt, MinDt);
}
