/*
 * Tests moderation through scripts. Lines starting with @ address menu controls by their label,
 * @append adds a line to a sandbox file, and game lines call game objects. Results are read from
 * the log, the last world dump or listing, and the ban file kept under config. PastLevelStart and
 * Open set the timing before a check. Run builds 90 position updates that keep a player moving
 * fast without any single jump big enough to count as a teleport.
 */
using Xunit;
namespace LanviVan.Tests;

/// <summary>Moderation and safety, through the started plug-in: kick, the ban list, anti-cheat flags,
/// the host-takeover guard and the voice monitor.</summary>
public class ModerationTests
{
    /// <summary>
    /// Steam IDs of players 2 and 3 and of the host, as the ban file records them.
    /// </summary>
    const string P2 = "76561198000000002", P3 = "76561198000000003", Host = "76561198000000001";
    // Past the ten seconds everyone is excused for at the level start.
    const string PastLevelStart = "frames 700\n";
    // The menu, opened once the voice meters are in (they shift the controls below them).
    const string Open = "frames 30\nkey Backquote\n";

    /// <summary>
    /// The whole ban file: one tab-separated Steam ID and name per line.
    /// </summary>
    static string Bans(StartRun run) => File.ReadAllText(Path.Combine(run.Sandbox, "config", "lanvivan_bans.txt"));

    // Player 2 runs at 24 m/s for 1.5 s from x: 0.4 m a frame, under the teleport distance between polls.
    static string Run(int x = 0) => string.Join("\n", Enumerable.Range(1, 90).Select(i => $"game PlayerAvatar 1 SpawnRPC {x + i * 0.4:0.0},0,1")) + "\n";

    [Fact]
    public void KickCardKicksThePlayer()
    {
        // The last dump must no longer list player 2.
        var run = StartRun.Go(Open + "@click Kick\nworld");
        Assert.Contains("[Game] Kicked Player 2 (actor 2).", run.Output);
        Assert.Contains("Done: Kick on", run.Output);
        Assert.Contains("players: 2/", run.Output);
        Assert.DoesNotContain("Player 2  actor 2", run.Output.Substring(run.Output.LastIndexOf("Level: ")));
    }

    [Fact]
    public void BanCardWritesTheFileAndAnOutsideEditIsMergedAndAutoKicked()
    {
        // The appended line carries \t as text, which the file check below expects as a tab. The
        // 300 frames give the plug-in time to notice the outside edit and kick Player 3.
        var run = StartRun.Go(Open + "@click Ban\n@append config/lanvivan_bans.txt|" + P3 + "\\tAdded outside\nframes 300\nworld");
        Assert.Contains("[Game] Kicked Player 2 (actor 2).", run.Output);
        Assert.Contains("Banned Player 2. They'll be auto-kicked if they rejoin.", run.Output);
        Assert.Contains("Ban file changed outside the game: 1 -> 2 ban(s).", run.Output);
        Assert.Contains("Auto-kicking banned player Player 3.", run.Output);
        Assert.Contains("players: 1/", run.Output);
        // The in-game ban comes first and the outside line follows it.
        Assert.Equal(P2 + "\tPlayer 2\n" + P3 + "\tAdded outside\n", Bans(run));
    }

    [Fact]
    public void BanBySteamIdAnswersEachErrorAndKicksTheBannedPlayerButNeverTheHost()
    {
        const string box = "@type Steam ID or profile link|", ban = "@click Ban by Steam ID\n";
        // Six attempts in order: an empty box, a custom-name link, a number that is not an ID, a
        // profiles link with a name, the same ID again, then the host's ID.
        var run = StartRun.Go(Open + ban
            + box + "https://steamcommunity.com/id/bob\n" + ban
            + box + "12345\n" + ban
            + box + "https://steamcommunity.com/profiles/" + P3 + "/\n@type Name (optional)|Three\n" + ban
            + box + P3 + "\n" + ban
            + box + Host + "\n" + ban + "frames 120\nmenu\nworld");
        Assert.Contains("Paste a Steam ID or a steamcommunity.com/profiles/ link first.", run.Output);
        Assert.Contains("That link uses a custom name.", run.Output);
        Assert.Contains("That is not a Steam ID.", run.Output);
        Assert.Contains("Banned Three. They'll be kicked if they join.", run.Output);
        Assert.Contains("Three is already banned.", run.Output);
        Assert.Contains("Auto-kicking banned player Player 3.", run.Output);
        // The host's ID goes into the ban file, but the host is never kicked and stays in the last
        // dump.
        Assert.DoesNotContain("Kicked Host", run.Output);
        Assert.Contains("Host  actor 1", run.Output.Substring(run.Output.LastIndexOf("Level: ")));
        // No name was typed for the host's entry, so its ID doubles as the name.
        Assert.Equal(P3 + "\tThree\n" + Host + "\t" + Host + "\n", Bans(run));
    }

    [Fact]
    public void UnbanKeepsLinesAddedOutsideAndUnbanEveryoneEmptiesTheFile()
    {
        // Un-ban removes player 2 but keeps the outside line, which the listing still shows.
        // Un-ban everyone then counts the one left and empties the file.
        var run = StartRun.Go(Open + "@click Ban\n@append config/lanvivan_bans.txt|76561198000000009\\tOutsider\n"
            + "@click Un-ban\nmenu\n@click Un-ban everyone\nframes 2");
        Assert.Contains("Un-banned " + P2 + ".", run.Output);
        Assert.Contains("Outsider  76561198000000009", run.Output);
        Assert.Contains("Un-banned everyone (1).", run.Output);
        Assert.Equal("", Bans(run));
    }

    [Fact]
    public void AntiCheatFlagsATeleportWithANoticeAndClearEmptiesTheList()
    {
        // The jump to 40,0,-1 comes after the start grace period, so it is flagged. NotifyOnFlag
        // puts the flag on screen.
        var run = StartRun.Go(PastLevelStart + "game PlayerAvatar 1 SpawnRPC 40,0,-1\nframes 10\nkey Backquote\n"
            + "@click Clear flags\nframes 2\nmenu", cfg: "[AntiCheat]\nNotifyOnFlag = true\n");
        Assert.Contains("[Screen] [LanviVan] Cheat flag: Player 2: jumped 39 m in", run.Output);
        Assert.Contains("Cheat flags (1)", run.Output);
        // The last listing, taken after Clear flags, shows zero flags.
        Assert.Contains("Cheat flags (0)", run.Output.Substring(run.Output.LastIndexOf("   0 Window")));
    }

    [Fact]
    public void AntiCheatFlagsSpeedAndUpgradeJumpsButNotTheHostNorWhatTheHostDid()
    {
        // The host grants +5 twice (the first sets the baseline), runs off and brings Player 2 along.
        var run = StartRun.Go(PastLevelStart + "key Backquote\n@click Speed\n@type Amount|5\n@click Give to all\n@click Give to all\n"
            + "game PlayerAvatar 0 SpawnRPC 60,0,0\n@click Bring\nframes 400\n"
            + "game PunManager 0 UpgradePlayerSprintSpeed " + P3 + " 4\n" + Run(60) + "frames 10\nworld");
        var flags = run.Lines("Cheat flag:");
        // Exactly two flags, so the host-granted upgrades and the host's own move raise none.
        Assert.Equal(2, flags.Length);
        Assert.Contains(flags, l => l.Contains("Player 3 (" + P3 + ") Speed went up 4 levels at once (10 -> 14)"));
        Assert.Contains(flags, l => l.Contains("Player 2 (" + P2 + ") moved at 24 m/s for over a second"));
    }

    [Fact]
    public void AntiCheatOffInRulesFlagsNothing()
    {
        // Anticheat is switched off in Rules before the same teleport and run that the other tests
        // see flagged.
        var run = StartRun.Go(Open + "@click Rules\n@click Anticheat\n" + PastLevelStart
            + "game PlayerAvatar 1 SpawnRPC 40,0,-1\n" + Run() + "frames 10");
        Assert.Contains("Enabled = false", run.Cfg.Substring(run.Cfg.IndexOf("[AntiCheat]")));
        Assert.Empty(run.Lines("Cheat flag:"));
    }

    [Fact]
    public void TakeoverGuardLogsFlagsAndReclaimsAHijack()
    {
        // The guard blocks the switch, flags the player and asks for the host back as master. The
        // last dump shows actor 1 as master.
        var run = StartRun.Go("frames 5\ngame PlayerAvatar 2 TakeMasterClient\nframes 5\nkey Backquote\nmenu\nworld");
        Assert.Contains("Blocked a master-client switch to Player 3 — Host is still in the lobby.", run.Output);
        Assert.Contains("Player 3: tried to take master client away from the host", run.Output);
        Assert.Contains("Asked Photon to put Host back as master.", run.Output);
        Assert.Contains("master: actor 1", run.Output);
        // The game's own handler (which leaves the room) never saw the switch.
        Assert.DoesNotContain("Master client switched", run.Output);
    }

    [Fact]
    public void VoiceMonitorShowsMetersLogsTheLoudPlayerAndDrawsTheBanner()
    {
        var run = StartRun.Go("frames 200\nkey Backquote\nmenu", cfg: "[Voice]\nLoudThreshold = 0.05\nNotify = true\n");
        // Each voice line is cut after its tag and deduplicated, so repeats of the same reading
        // count once.
        Assert.Equal(new[] { "Player 3 loud: 0.060 (threshold 0.050)." }, run.Lines("[LanviVan/VOICE]").Select(l => l.Split("VOICE] ")[1]).Distinct());
        Assert.Contains("Box  LOUD  Player 3  (0.06)", run.Output);
        Assert.Contains("||||||....  now 0.06  peak 0.06", run.Output);
        Assert.Contains("Loud recently", run.Output);
    }

    [Theory]
    [InlineData("Enabled = true\nNotify = false", true)]
    [InlineData("Enabled = false\nNotify = true", false)]
    public void VoiceBannerOnlyWithNotifyAndNothingWhenOff(string voice, bool logged)
    {
        // With Notify off, the monitor still logs but draws no banner. With the monitor off, it
        // logs nothing.
        var run = StartRun.Go("frames 200\nkey Backquote\nmenu", cfg: "[Voice]\nLoudThreshold = 0.05\n" + voice + "\n");
        Assert.Equal(logged, run.Lines("[LanviVan/VOICE] Player 3 loud").Length > 0);
        Assert.DoesNotContain("Box  LOUD", run.Output);
        Assert.DoesNotContain("is very loud", run.Output);
    }
}
