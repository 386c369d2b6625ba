namespace LanviVan.Rules;

/// <summary>
/// Whether a tumble request goes through — pure logic, no Unity types. Ending a tumble and a
/// tumble the player starts always pass. A tumble started by anything else is refused for the
/// local player while flying or in noclip (on a guest too), and, while hosting, for a player
/// whose tumbles are blocked.
/// </summary>
public static class TumbleRules
{
    /// <summary>True to let the tumble request run.</summary>
    public static bool Allow(bool isTumbling, bool playerInput, bool localFlying, bool hostActive, bool blocked)
    {
        if (!isTumbling || playerInput) return true;
        if (localFlying) return false;
        // Tumble blocking is a host power: on a guest, or with the host menu off, it is ignored.
        return !(hostActive && blocked);
    }
}
