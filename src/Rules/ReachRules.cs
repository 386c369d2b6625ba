using System;

namespace LanviVan.Rules;

/// <summary>
/// How far a guest may grab from, for HostOnlyReach — pure arithmetic, no Unity types. The game
/// allows 4 m plus 1 m per Range upgrade; the host adds some slack for lag and for the estimate
/// of where the guest's head is.
/// </summary>
public static class ReachRules
{
    private const float BaseReach = 4f;
    private const float PerUpgrade = 1f;
    private const float Slack = 1.5f;

    /// <summary>The furthest accepted grab distance in metres, slack included. Negative upgrade counts count as none.</summary>
    public static float Allowed(int upgrades) => BaseReach + PerUpgrade * Math.Max(0, upgrades) + Slack;

    /// <summary>True when a grab from <paramref name="dist"/> metres is beyond <see cref="Allowed"/>.</summary>
    public static bool TooFar(float dist, int upgrades) => dist > Allowed(upgrades);
}
