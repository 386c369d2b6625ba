using System;

namespace LanviVan.Rules;

/// <summary>
/// The level the game's per-level upgrade loops get to see, for CapUpgradeLoops — pure
/// arithmetic, no Unity types.
/// </summary>
public static class UpgradeLoopRules
{
    /// <summary>Levels past this change nothing in the loops' result.</summary>
    private const float MaxLoopLevel = 4096f;

    /// <summary>The level, capped at 4096; lower levels pass unchanged.</summary>
    public static float CapLoopLevel(float level) => Math.Min(level, MaxLoopLevel);
}
