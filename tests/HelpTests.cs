/*
 * Runs the started plug-in through StartRun scripts that open the menu, tap controls by label
 * (with "▾ row > button" paths), inject game calls such as Hurt, PlayerDeath and SpawnRPC, and
 * assert on log lines, outgoing event lines and world dumps. HelpTests holds one run per job, and
 * HelpRuleTests reuses its Open and Who to cover the refusals and the settings branches. Who reads
 * the last matching world line, so every assert sees the state at the end of the script.
 */
using Xunit;
namespace LanviVan.Tests;

/// <summary>Helping players (Players tab, quick row, Me): godmode, heal/revive, auto-revive, upgrades,
/// powers for others, infinite battery/sprint, teleports — run through the started plug-in.</summary>
public class HelpTests
{
    /// <summary>
    /// Shared with GamesTests and HelpRuleTests; the 30 frames let the menu open before the first
    /// tap.
    /// </summary>
    internal const string Open = "key Backquote\nframes 30\n";
    /// <summary>
    /// Steam ids of Players 2 and 3 as they appear in upgrade and event lines.
    /// </summary>
    const string Id2 = "76561198000000002", Id3 = "76561198000000003";

    /// <summary>The player's line (and the upgrades line under it) in the last `world` dump.</summary>
    internal static string Who(StartRun run, string name)
    {
        var lines = run.Output.Split('\n');
        // Searching from the end picks the latest dump; the two-space indent and trailing "
        // actor" tie the match to a player line for exactly that name.
        int i = Array.FindLastIndex(lines, l => l.StartsWith("  " + name + "  actor"));
        Assert.True(i >= 0, "no world line for " + name);
        // The upgrades line is appended without a line break, so callers can use Contains or
        // EndsWith on the joined text.
        return lines[i] + (i + 1 < lines.Length && lines[i + 1].StartsWith("    upgrades:") ? lines[i + 1] : "");
    }

    // ---- one run per job -------------------------------------------------------------------------

    [Fact]
    public void GodModeRefusesHarmAndSendsTheProtectedList()
    {
        // Only Player 2 gets God; it is then hurt twice and killed, while Player 3 is hurt once
        // without protection and drops from 100 to 60.
        var run = StartRun.Go("key F9\n" + Open + "tap ▾ Player 2 > God\nframes 60\n" +
            "game PlayerHealth 1 Hurt 40 false\ngame PlayerHealth 1 HurtOther 40 0,0,0 false\ngame PlayerAvatar 1 PlayerDeath -1\n" +
            "game PlayerHealth 2 Hurt 40 false\nworld");
        Assert.Contains("Done: GodOn on Player 2.", run.Output);
        // The protected list goes out holding only Player 2's id.
        Assert.Contains($"[Photon] event 194 to actor 3 (no process there): [[{Id2}]]", run.Output);
        Assert.Contains("hp 100/100", Who(run, "Player 2"));
        Assert.Contains("alive", Who(run, "Player 2"));
        Assert.Contains("hp 60/100", Who(run, "Player 3"));
        Assert.Contains("alive  god  (local)", Who(run, "Host"));   // F9: the game's own godmode
        Assert.DoesNotContain("Player 2 died", run.Output);
    }

    [Theory]
    [InlineData("tap Heal all\ntap Revive all", "Revived 1 player(s).")]
    [InlineData("tap ▾ Player 2 > Heal\ntap ▾ ★ Host > Heal\ntap ▾ ☠ Player 3 > Revive", "Done: Revive on Player 3.")]
    public void HealAndReviveBringPlayersBack(string clicks, string line)
    {
        // Before the menu opens, the host loses 50, Player 2 loses 30 and Player 3 dies; both rows
        // must leave all three at full health and alive.
        var run = StartRun.Go("game PlayerHealth 0 Hurt 50 false\ngame PlayerHealth 1 Hurt 30 false\ngame PlayerAvatar 2 PlayerDeath -1\n"
            + Open + clicks + "\nframes 2\nworld");
        Assert.Contains(line, run.Output);
        Assert.Contains("hp 100/100", Who(run, "Host"));
        Assert.Contains("hp 100/100", Who(run, "Player 2"));
        Assert.Contains("alive", Who(run, "Player 3"));
    }

    [Fact]
    public void HealMeOnTheMeTab()
    {
        var run = StartRun.Go("game PlayerHealth 0 Hurt 50 false\n" + Open + "tap Me\nframes 2\ntap Heal me\nworld");
        Assert.Contains("Healed Host to full (100).", run.Output);
        Assert.Contains("hp 100/100", Who(run, "Host"));
    }

    [Fact]
    public void AutoReviveFromRulesMovesToTheChosenSpot()
    {
        // Auto-revive is turned on in Rules and the spot set to Truck on Players; the 500 frames
        // after the death give the revive time to happen.
        var run = StartRun.Go(Open + "tap Rules\nframes 2\ntap Auto-revive\nframes 2\ntap Players\nframes 2\ntap Revive at > Truck\n"
            + "frames 2\ngame PlayerAvatar 1 PlayerDeath -1\nframes 500\nworld");
        Assert.Contains("Auto-revived Player 2.", run.Output);
        Assert.Contains("at (0.00, 0.40, 0.00)  alive", Who(run, "Player 2"));
        Assert.Contains("AutoReviveWhere = Truck", run.Cfg);
    }

    [Fact]
    public void UpgradesChangeThroughTheTesterRpc()
    {
        // The F6 binding comes from the cfg; max upgrades puts 20 in every upgrade, so the host's
        // Speed is 20 plus the 3 given to all, giving 23.
        var run = StartRun.Go("key F6\n" + Open + "tap Upgrade > Speed\nframes 2\ntap Amount > = 1 := 3\ntap Give to all\nframes 2\n"
            + "tap ▾ Player 2 > −1\nframes 2\ntap ▾ Player 3 > Clear all\nworld", cfg: "[Hotkeys]\nMaxUpgrades = F6\n");
        Assert.Contains("Gave +20 of 13/13 upgrades.", run.Output);
        Assert.Contains("GiveUpgrade Speed +3 to 'Player 2' (" + Id2 + "): 0 -> 3", run.Output);
        Assert.Contains("GiveUpgrade Speed -1 to 'Player 2' (" + Id2 + "): 3 -> 2", run.Output);
        Assert.Contains("GiveUpgrade Speed -3 to 'Player 3' (" + Id3 + "): 3 -> 0", run.Output);
        Assert.Contains("upgrades: Health=20", Who(run, "Host"));
        Assert.Contains("Speed=23", Who(run, "Host"));
        // Trailing whitespace is trimmed so EndsWith can check that Speed=2 is the only upgrade.
        Assert.EndsWith("upgrades: Speed=2", Who(run, "Player 2").TrimEnd());
        Assert.DoesNotContain("upgrades", Who(run, "Player 3"));
    }

    [Fact]
    public void FlyAndNoclipForAnotherPlayerGoOutAsEvent197()
    {
        // Fly on, noclip on, fly off; the payload's two flags are fly and then noclip, as the
        // final message confirms.
        var run = StartRun.Go(Open + "tap ▾ Player 2 > Fly\nframes 2\ntap ▾ Player 2 > Noclip\nframes 2\ntap ▾ Player 2 > Fly\nframes 2");
        Assert.Contains($"[Photon] event 197 to actor 2 (no process there): [{Id2}, True, False]", run.Output);
        Assert.Contains($"[Photon] event 197 to actor 2 (no process there): [{Id2}, True, True]", run.Output);
        Assert.Contains($"[Photon] event 197 to actor 2 (no process there): [{Id2}, False, True]", run.Output);
        Assert.Contains("Player 2: fly=False, noclip=True (only applies if they run LanviVan).", run.Output);
    }

    [Fact]
    public void InfiniteBatteryKeepsOnlyThatPlayersItemsFull()
    {
        // Player 2 holds the gun, Player 3 the drone battery; only Player 2 gets infinite battery.
        var run = StartRun.Go("game PhysGrabObject 15 GrabStartedRPC 2001\ngame PhysGrabObject 19 GrabStartedRPC 3001\n" + Open
            + "tap ▾ Player 2 > Infinite battery\nframes 120\nworld\ntap ▾ Player 2 > Infinite battery\nframes 120\nworld");
        // The first dump is taken while Player 2 has the power, the second after it is switched
        // off.
        var dumps = run.Output.Split("Items (5):");
        Assert.Contains("Item Gun Handgun  battery 100 ", dumps[1]);
        Assert.DoesNotContain("Item Drone Battery  battery 100 ", dumps[1]);
        Assert.DoesNotContain("Item Gun Handgun  battery 100 ", dumps[2]);
        Assert.Contains($"[Photon] event 195 to actor 2 (no process there): [[{Id2}]]", run.Output);
        // Switching it off sends an empty list.
        Assert.Contains("[Photon] event 195 to actor 2 (no process there): [[]]", run.Output);
    }

    [Fact]
    public void InfiniteSprintAddsStaminaAndTakesTheSameBack()
    {
        // The cfg sets 50 stamina per grant; the host's own infinite stamina is then switched on
        // from the Me tab.
        var run = StartRun.Go(Open + "tap ▾ Player 2 > Infinite sprint\nframes 2\nworld\ntap ▾ Player 2 > Infinite sprint\nframes 2\n"
            + "tap Me\nframes 2\ntap Infinite stamina\nworld", cfg: "[Flight]\nInfiniteSprintStamina = 50\n");
        Assert.Contains("GiveUpgrade Stamina +50 to 'Player 2' (" + Id2 + "): 0 -> 50", run.Output);
        Assert.Contains("GiveUpgrade Stamina -50 to 'Player 2' (" + Id2 + "): 50 -> 0", run.Output);
        Assert.Contains("Player 2: sprint energy back to normal.", run.Output);
        Assert.Contains("infinite energy  (local)", Who(run, "Host"));
    }

    [Fact]
    public void TeleportsMovePlayers()
    {
        var run = StartRun.Go(Open + "tap ▾ Player 2 > Bring\nframes 2\nworld\ntap Truck > Send all there\nframes 2\nworld\n"
            + "tap ▾ Player 3 > → Player 2\nframes 2\ntap Bring all\nframes 2\nworld");
        var dumps = run.Output.Split("Players (3):");
        Assert.DoesNotContain("at (1.00, 0.00, -1.00)", dumps[1].Split('\n')[2]);   // Player 2 left its spawn
        Assert.Contains("Sent 3 player(s) to the truck.", run.Output);
        // Send to truck lines the three players along x from -1.35 to 0.45, all at y 0.40.
        Assert.Contains("Host  actor 1  view 1001  steam 76561198000000001  hp 100/100  at (-1.35, 0.40, 0.00)", dumps[2]);
        Assert.Contains("Player 3  actor 3  view 3001  steam " + Id3 + "  hp 100/100  at (0.45, 0.40, 0.00)", dumps[2]);
        Assert.Contains("Moved Player 3 to Player 2.", run.Output);
        Assert.Contains("Brought 2 player(s) to you.", run.Output);
        Assert.Contains("at (-1.35, 0.40, 0.00)", Who(run, "Host"));   // Bring all leaves the host where it is
    }
}

/// <summary>The rules, branches and refusals those jobs rest on.</summary>
public class HelpRuleTests
{
    /// <summary>
    /// Same Open and Who as HelpTests, so both classes read dumps the same way.
    /// </summary>
    const string Open = HelpTests.Open;
    static string Who(StartRun run, string name) => HelpTests.Who(run, name);

    // GodGuard: a player dead before godmode is revived (Godmode/AutoRevive, only inside the
    // full-health pass), one hurt before it is topped up, and a fall below VoidDepth is caught.
    [Theory]
    [InlineData("", "alive", "hp 100/100", "at (-1.00, 0.50, -1.00)")]
    [InlineData("AutoRevive = false", "DEAD", "hp 100/100", "at (-1.00, 0.50, -1.00)")]
    [InlineData("AlwaysFullHealth = false", "DEAD", "hp 60/100", "at (-1.00, 0.50, -1.00)")]
    [InlineData("VoidRescue = false", "alive", "hp 100/100", "at (0.00, -100.00, 0.00)")]
    public void GodGuardRevivesTopsUpAndRescues(string setting, string p2, string p3, string host)
    {
        // Player 2 dies and Player 3 is hurt before godmode; 30 frames later the host is dropped
        // to y=-100 to test the rescue.
        var run = StartRun.Go("game PlayerAvatar 1 PlayerDeath -1\ngame PlayerHealth 2 Hurt 40 false\n" + Open
            + "tap Godmode all\nframes 30\ngame PlayerAvatar 0 SpawnRPC 0,-100,0\nframes 60\nworld", cfg: "[Godmode]\n" + setting + "\n");
        Assert.Contains(p2, Who(run, "Player 2"));
        Assert.Contains(p3, Who(run, "Player 3"));
        Assert.Contains(host, Who(run, "Host"));
        // The rescue line appears once, except in the VoidRescue = false row, where the host stays
        // at -100.
        Assert.Equal(host.Contains("-100") ? 0 : 1, run.Lines("Caught Host falling out of the world").Length);
    }

    [Fact]
    public void ClearGodmodeLetsHarmThroughAndSendsAnEmptyList()
    {
        var run = StartRun.Go(Open + "tap Godmode all\nframes 20\ntap Clear godmode\nframes 60\n"
            + "game PlayerHealth 1 Hurt 40 false\ngame PlayerAvatar 2 PlayerDeath -1\nworld");
        Assert.Contains("Godmode cleared for everyone.", run.Output);
        // Only the last event sent to actor 2 counts: after the clear it must be the empty list.
        Assert.EndsWith("[Photon] event 194 to actor 2 (no process there): [[]]", run.Lines("event 194 to actor 2").Last().TrimEnd());
        Assert.Contains("hp 60/100", Who(run, "Player 2"));
        Assert.Contains("DEAD", Who(run, "Player 3"));
        Assert.DoesNotContain("  god", Who(run, "Host"));
    }

    [Fact]
    public void ReviveRefusesTheLiving()
    {
        var run = StartRun.Go(Open + "tap Revive all\nframes 2\ntap ▾ Player 2 > Revive\nframes 2");
        Assert.Contains("Nobody needs reviving.", run.Output);
        Assert.Contains("Player 2 isn't dead.", run.Output);
        Assert.DoesNotContain("revived", run.Output);
    }

    // MoveToRevivePoint: each "Revive at" spot (set in the file) puts the revived player there.
    [Theory]
    [InlineData("InPlace", "at (1.00, 0.50, -1.00)")]   // where the head lay
    [InlineData("Cart", "at (3.00, 0.70, 2.00)")]
    [InlineData("Extraction", "at (20.00, 0.40, 2.00)")]
    [InlineData("Me", "at (-1.00, 1.30, 1.00)")]
    public void AutoReviveSpots(string where, string at)
    {
        // Set entirely from the cfg with a delay of 1, so no menu is needed; 150 frames is enough
        // for the revive.
        var run = StartRun.Go("frames 5\ngame PlayerAvatar 1 PlayerDeath -1\nframes 150\nworld",
            cfg: $"[Moderation]\nAutoRevive = true\nAutoReviveDelay = 1\nAutoReviveWhere = {where}\n");
        // Single makes sure the player is revived only once.
        Assert.Single(run.Lines("Auto-revived Player 2."));
        Assert.Contains(at + "  alive", Who(run, "Player 2"));
    }

    [Fact]
    public void TakingUpgradesStopsAtZero()
    {
        // All three get Speed 2; Player 2 is then cleared and 5 is taken from all, so the host
        // stops at 0, Player 2 is reported as already 0, and Player 3 has nothing left to clear.
        var run = StartRun.Go(Open + "tap Upgrade > Speed\nframes 2\ntap Amount > = 1 := 2\ntap Give to all\nframes 2\n"
            + "tap ▾ Player 2 > Clear all\nframes 2\ntap Amount > = 2 := 5\ntap Take from all\nframes 2\ntap ▾ Player 3 > Clear all");
        Assert.Contains("Cleared 1 upgrade(s) from Player 2.", run.Output);
        Assert.Contains("GiveUpgrade Speed -2 to 'Host' (76561198000000001): 2 -> 0", run.Output);
        Assert.Contains("Player 2: Speed is already 0.", run.Output);
        Assert.Contains("Took 5 Speed from 3 player(s).", run.Output);
        Assert.Contains("Player 3 had no upgrades.", run.Output);
        Assert.DoesNotContain("-> -", run.Output);
    }

    [Fact]
    public void SendAllToExtractionAndGoToPlayer()
    {
        // Send all to active puts everyone at the extraction; Go to then moves the host next to
        // Player 3.
        var run = StartRun.Go(Open + "tap Send all to active\nframes 2\ntap ▾ Player 3 > Go to\nframes 2\nworld");
        Assert.Contains("Sent 3 player(s) to the extraction.", run.Output);
        Assert.Contains("at (19.60, 0.40, 2.00)", Who(run, "Player 2"));
        Assert.Contains("at (20.40, 0.40, 2.00)", Who(run, "Player 3"));
        Assert.Contains("at (20.40, 0.70, 0.50)", Who(run, "Host"));   // 1.5 m behind Player 3, 0.3 up
    }
}
