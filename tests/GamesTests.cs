/*
 * Drives the plug-in through StartRun.Go scripts of keys, clicks, frame steps, game calls and
 * world dumps, then asserts on the captured output, the config text and the world snapshots. A
 * lazily built probe of three menu listings supplies the control numbers that Open, Play and C
 * turn into click commands, so scripts click controls by their label rather than by a fixed index.
 * Many scripts mark phases with "===" and split the output on it, so each part is checked against
 * the state at that moment. Player and Info pull one player's world line or count Info log lines.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace LanviVan.Tests;

/// <summary>The Games tab: arena mini-games, the endgame on a lost run, arena lives and Sumo, party games
/// through SeekBridge (the SoloSeek stand-in, --mods), powers cleared and restored around games.</summary>
public class GamesTests
{
    /// <summary>
    /// P2 is the steam id checked for the second player throughout; Mods starts a three-player host
    /// with the mods flag, and runs started without it show the install notice in the party panel
    /// instead.
    /// </summary>
    private const string P2 = "76561198000000002", Mods = "host --players 3 --mods";

    // Probe runs, once: the quick listing (the Games tab's number), the Games tab with SoloSeek loaded,
    // and the same with the party panel switched on, so the scripts below click by name.
    private static readonly Lazy<(string[] Quick, string[] Tab, string[] Party)> P = new(() =>
    {
        // The quick listing comes from a default run, and Open reuses its Games number for Mods
        // runs too.
        var quick = StartRun.Go("key Backquote\nmenu").Output.Split('\n');
        // Built by hand rather than through Open, because Open reads P.Value and reading it inside
        // this initializer would re-enter the Lazy.
        string open = $"key Backquote\nclick {StartRun.Num(quick, "Games")}\n";
        var tab = StartRun.Go(open + "menu", Mods).Output.Split('\n');
        // The party listing needs the panel switched on first, plus one frame before the menu dump
        // so the new controls are listed.
        var party = StartRun.Go(open + $"click {StartRun.Num(tab, "Party games: OFF")}\nframes 1\nmenu", Mods).Output.Split('\n');
        return (quick, tab, party);
    });

    /// <summary>A control of the Games tab (the first with this text after the heading `after`).</summary>
    private static int C(string text, string after = "Arena mini-games") => StartRun.Num(P.Value.Tab, text, after);

    /// <summary>
    /// Rebuilt on each access; the first test that touches it forces P and so pays for the three
    /// probe runs.
    /// </summary>
    private static string Open => $"key Backquote\nclick {StartRun.Num(P.Value.Quick, "Games")}\n";

    /// <summary>
    /// Clicks the named game under the Arena mini-games heading, then steps five frames before the
    /// caller's own commands continue.
    /// </summary>
    private static string Play(string game) => Open + $"click {C(game)}\nframes 5\n";

    // The last death a few frames after the others, so the lives count has seen a death when the arena
    // goes for Game Over.
    private const string KillAll = "game PlayerHealth 0 Hurt 500 false\ngame PlayerHealth 1 Hurt 500 false\nframes 10\ngame PlayerHealth 2 Hurt 500 false\n";

    /// <summary>A player's line in a world dump, with its upgrades line when there is one.</summary>
    private static string Player(string world, string steam) =>
        Regex.Match(world, @"steam " + steam + @"[^\n]*(\n    upgrades: [^\n]*)?").Value;

    /// <summary>
    /// Counts rather than tests presence, so asserts can demand an exact number, such as three
    /// respawns or one line per move.
    /// </summary>
    private static int Info(string log, string text) => log.Split('\n').Count(l => l.StartsWith("[Info") && l.Contains(text));

    [Fact]
    public void ArenaMiniGame_LoadoutInside_RunResumesAtTheLobbyWithUpgradesRestored()
    {
        // Health 5 is given before the menu opens, so the loadout can be seen replacing it inside
        // the arena and coming back afterwards; the second Arena click reuses the probed number
        // and lands on the control now labelled Back to the run.
        var run = StartRun.Go($"game PunManager 0 TesterUpgradeCommandRPC {P2} Health 5\n" + Open
            + $"click {C("Lobby", "Afterwards")}\nclick {C("Arena")}\nframes 5\nworld\nmenu\n===\nclick {C("Arena")}\nframes 30\nworld");
        string[] h = run.Output.Split("===");
        Assert.Contains("Run saved on request.", h[0]);
        Assert.Contains("Level: Level - Arena  debugLevel", h[0]);
        Assert.EndsWith("upgrades: Health=3 TumbleClimb=1 TumbleWings=1 Strength=2 Throw=2 Range=2", Player(h[0], P2));
        Assert.Contains("Back to the run", h[0]);                  // in its place in the tab now
        Assert.Contains("Install SoloSeek for hide and seek", h[0]); // no SoloSeek: the party panel says so
        Assert.Contains("Level: Level - Lobby  debugLevel: -", h[1]);
        // Only the upgrades held before the game come back: the host had none and still has none.
        Assert.EndsWith("upgrades: Health=5", Player(h[1], P2));
        Assert.DoesNotContain("upgrades", Player(h[1], "76561198000000001"));
        Assert.Contains("ReturnTo = Lobby", run.Cfg);
    }

    [Fact]
    public void Loadout_NamesIgnoreCase_UnnamedAndJunkGoToZero()
    {
        // Of the loadout text only health=7 survives: Bogus is reported, and the negative, bare
        // and non-numeric values count as zero and are left out; the Speed 2 given beforehand is
        // replaced while inside.
        var run = StartRun.Go($"game PunManager 0 TesterUpgradeCommandRPC {P2} Speed 2\n" + Play("Arena") + "world",
            cfg: "[MiniGames]\nArenaLoadout = health=7, Bogus=2, Throw=-3, Range, Strength=x");
        Assert.Contains("Mini-game loadout: no upgrade called 'Bogus'.", run.Output);
        // Cutting at the first "Level: " skips the log lines before the dump, so Player reads the
        // world line.
        Assert.EndsWith("upgrades: Health=7", Player(run.Output.Substring(run.Output.IndexOf("Level: ")), P2));
    }

    [Fact]
    public void LostRun_GoesToTheChosenEndgameWithItsLoadout()
    {
        // These ChangeLevel arguments are logged as completed=False, failed=True, Normal (see the
        // theory below), which is the lost-run case that triggers the endgame.
        var run = StartRun.Go(Open + $"click {C("Sumo", "On a lost run")}\ngame RunManager 0 ChangeLevel false true Normal\nframes 5\nworld");
        Assert.Contains("EndgameChoice = Sumo", run.Cfg);
        Assert.Contains("Run over — endgame is Sumo.", run.Output);
        Assert.Contains("Level: Level - Arena  debugLevel", run.Output);
        // Strength=8 comes from the Sumo loadout, not from anything given in the script.
        Assert.Contains("Strength=8", Player(run.Output.Substring(run.Output.IndexOf("Level: ")), P2));
    }

    [Theory]
    [InlineData(3, "Random", "Race", false, "Run over — endgame is Race.")]                   // drawn from the pool
    [InlineData(3, "Random", "Bogus", false, "Endgame pool: 'Bogus' is not a game here.")]     // nothing to draw: unchanged
    [InlineData(1, "Sumo", "", false, "Level - Wizard -> Level - Arena (completed=False, failed=True")] // never with one player
    [InlineData(3, "Sumo", "", true, "Level - Arena -> Level - Shop (completed=False, failed=False")]   // leaving a mini-game is a success
    public void Endgame_OnlyForAFailedRunLevelWithPlayers(int players, string choice, string pool, bool inArena, string expect)
    {
        // The player count goes through the host arguments; inArena rows enter the arena first, so
        // the failed level change starts from a mini-game.
        var run = StartRun.Go((inArena ? Play("Arena") : "") + "game RunManager 0 ChangeLevel false true Normal\nframes 5",
            $"host --players {players}", $"[MiniGames]\nEndgameChoice = {choice}\nEndgamePool = {pool}");
        Assert.Contains(expect, run.Output);
        // "Run over" must appear exactly when the expected line is itself a Run over line; the
        // other rows must show no endgame at all.
        Assert.Equal(expect.StartsWith("Run over"), run.Output.Contains("Run over"));
    }

    [Fact]
    public void Sumo_KeepsEveryoneDown_ClearsItems_RespawnsOnPlatformsWhileHoldingGameOver()
    {
        // After StateSet 3 and 60 frames the first dump shows the game under way; the second
        // follows everyone's death and 400 frames for respawns.
        var run = StartRun.Go(Play("Sumo") + "game Arena 0 StateSet 3\nframes 60\nworld\n===\n" + KillAll + "frames 400\nworld");
        string[] h = run.Output.Split("===");
        Assert.Equal(3, Regex.Matches(h[0], "  alive  tumbling").Count);
        Assert.Contains("Sumo: cleared 4 item(s).", h[0]);
        Assert.Contains("Items (0):", h[0]);
        Assert.Contains("Holding the arena open — somebody is still owed a life.", h[1]);
        Assert.Equal(3, Info(h[1], "is back in, 1 live(s) left."));
        // Both x and z may be +5 or -5, with y at 6.00, and all three players must match.
        Assert.Equal(3, Regex.Matches(h[1], @"at \(-?5\.00, 6\.00, -?5\.00\)  alive").Count);   // above the platforms
        Assert.DoesNotContain("Arena is now GameOver", h[1]);
    }

    [Theory]
    [InlineData("Sumo", "", true)]                              // two extra lives by default
    [InlineData("Arena", "", false)]                            // battle royale: the game's one life
    [InlineData("Arena", "BattleRoyaleExtraLives = 1", true)]
    [InlineData("Race", "BattleRoyaleExtraLives = 3", false)]   // races never respawn anyone
    public void GameOver_HeldOnlyWhileALifeIsOwed(string game, string lives, bool held)
    {
        // An empty lives string leaves only the section header, so the defaults apply.
        var run = StartRun.Go(Play(game) + "game Arena 0 StateSet 3\nframes 10\n" + KillAll + "frames 60", cfg: "[MiniGames]\n" + lives);
        Assert.Equal(held, run.Output.Contains("Holding the arena open"));
        // Exactly one of the two messages must appear: held or over, never both.
        Assert.Equal(!held, run.Output.Contains("Arena is now GameOver."));
    }

    [Theory]
    [InlineData("Arena", "", "Level - Shop")]
    [InlineData("Sumo", "ReturnTo = Lobby\nSumoExtraLives = 0", "Level - Lobby")]
    public void MiniGame_LostByEveryone_EndsBackInTheRunWithUpgradesRestored(string game, string cfg, string level)
    {
        // The Sumo row sets no extra lives, so nobody is owed one and the game ends at once; the
        // Arena row uses the default return, the Shop.
        var run = StartRun.Go($"game PunManager 0 TesterUpgradeCommandRPC {P2} Health 5\n" + Play(game) + "game Arena 0 StateSet 3\nframes 10\n"
            + KillAll + "frames 300\nworld", cfg: "[MiniGames]\n" + cfg);
        // The last world dump is the state after the return.
        string w = run.Worlds[^1];
        Assert.Contains("Mini-game over — returning to " + level + ".", run.Output);
        Assert.StartsWith($"{level}  debugLevel: -", w);
        Assert.EndsWith("upgrades: Health=5", Player(w, P2));
    }

    [Fact]
    public void Endgame_BackToLobby_LeavesTheArenaForTheLobbyMenu()
    {
        // The failed level change comes first and puts the run in the arena; HelpTests.Open waits
        // 30 frames before the Round tab is tapped.
        var run = StartRun.Go("game RunManager 0 ChangeLevel false true Normal\nframes 30\n" + HelpTests.Open + "tap Round\nframes 2\ntap Back to lobby\nframes 30",
            cfg: "[MiniGames]\nEndgameChoice = BattleRoyale\n");
        Assert.Contains("[Game] Changing level: Level - Arena -> Level - Lobby Menu (completed=False, failed=True, Normal).", run.Output);
    }

    [Fact]
    public void Stray_MovedBackInThreeTimes_ThenCountedOut()
    {
        // Each fall spawns Player 2 at y=-200 and waits 240 frames; four falls give three
        // move-backs and then a count-out.
        string fall = "game PlayerAvatar 1 SpawnRPC 0,-200,0\nframes 240\n";
        var run = StartRun.Go(Play("Arena") + "game Arena 0 StateSet 3\n" + fall + fall + fall + fall);
        // Each numbered move must be logged exactly once, so no move is repeated or skipped.
        for (int i = 1; i <= 3; i++) Assert.Equal(1, Info(run.Output, $"Player 2 was outside it (at y=-200, 200 m under the lowest spawn point); moved back in (move {i} of 3)."));
        Assert.Contains("Arena: Player 2 is outside it (at y=-200, 200 m under the lowest spawn point) and could not be kept in; counting them out.", run.Output);
        Assert.Contains("[Game] Player 2 died.", run.Output);
    }

    [Fact]
    public void PartyGames_SettingsAndRoundsReachSoloSeek_PowersOffForTheRound()
    {
        // Looks controls up in the probe taken with the party panel on, under the Party games
        // heading by default.
        int Q(string text, string after = "Party games") => StartRun.Num(P.Value.Party, text, after);
        // F9 turns on the host's godmode first, so there is a power for the round to clear and
        // then restore.
        var run = StartRun.Go($"key F9\n{Open}click {StartRun.Num(P.Value.Tab, "Party games: OFF")}\nframes 1\nclick {Q("Caught: out for the round")}\n"
            + $"click {Q("Player 2", "Hunters")}\nclick {Q("+", "Random draw")}\nclick {Q("Tag")}\nframes 2\nclick {Q("Start round")}\nframes 40\nmenu\n===\n"
            + $"click {Q("Start round")}\nframes 40", Mods);
        string[] h = run.Output.Split("===");
        Assert.Contains($"[Info   :SoloSeek] Round 1 started (Tag: 1 seeker(s), 2 hider(s)); seekers {P2}.", h[0]);
        Assert.Contains("Label  Running  Tag: 1 seeker(s), 2 hider(s)   Rounds played: 1", h[0]);
        Assert.Contains("Label  Player 2 (Seeker)", h[0]);
        Assert.Contains("Label  Host (Hider)", h[0]);
        Assert.Contains("power(s)/restriction(s): a party game round is starting.", h[0]);
        Assert.Contains("[Info   :SoloSeek] Round stopped: Round stopped from the menu.", h[1]);
        Assert.Contains("power(s)/restriction(s): the party game round is over.", h[1]);
        // The panel's settings must also reach the mod's own config file inside the run's sandbox.
        string cfg = File.ReadAllText(Path.Combine(run.Sandbox, "config", "com.solo.repo.soloseek.cfg"));
        foreach (string kv in new[] { "Enabled = true", "Mode = Tag", "SeekerCount = 2", "TaggedBecomeSeekers = true" })
            Assert.Contains(kv, cfg);
    }

    [Fact]
    public void ArenaGame_PowersClearedOnTheWayIn_RestoredOnTheWayOut()
    {
        // F9, F7 and Godmode all set powers before the game, so the clear and restore have
        // something to count and the god and gravity lines can be compared.
        var run = StartRun.Go($"key Backquote\nkey F9\nkey F7\nclick {StartRun.Num(P.Value.Quick, "Godmode all")}\nkey Backquote\n"
            + Play("Arena") + "frames 30\nworld\n===\n" + $"click {C("Arena")}\nframes 30\nworld");
        string[] h = run.Output.Split("===");
        // The cleared count is captured so the restore line can be required to give the same
        // number.
        var cleared = Regex.Match(h[0], @"Cleared (\d+) power\(s\)/restriction\(s\): an arena game is starting\.");
        Assert.True(cleared.Success);
        Assert.Contains($"Restored {cleared.Groups[1].Value} power(s)/restriction(s): the arena game is over.", h[1]);
        Assert.DoesNotContain("  god", Player(h[0], "76561198000000001"));
        Assert.Contains("self: gravity on", h[0]);
        Assert.Contains("  god", Player(h[1], "76561198000000001"));
        Assert.Contains("self: gravity off", h[1]);                  // flying again
    }

    [Fact]
    public void InfiniteSprint_TwoArenaTrips_LoadoutInsideOneGrantOutside()
    {
        // One trip: a dump inside the arena, a click back out, and a dump outside, with "==="
        // after each dump.
        string trip = $"frames 30\nworld\n===\nclick {C("Arena")}\nframes 30\nworld\n===\n";
        // Infinite sprint is switched on for Player 2 before the first trip.
        var run = StartRun.Go(HelpTests.Open + "tap ▾ Player 2 > Infinite sprint\nframes 2\nkey Backquote\n"
            + Play("Arena") + trip + $"click {C("Arena")}\n" + trip);
        string[] h = run.Output.Split("===");
        foreach (int i in new[] { 0, 2 })
            Assert.EndsWith("upgrades: Health=3 TumbleClimb=1 TumbleWings=1 Strength=2 Throw=2 Range=2", Player(h[i], P2));
        // Outside the arena Player 2 always has exactly Stamina=500, so two trips neither lose the
        // grant nor give it twice.
        foreach (int i in new[] { 1, 3 })
            Assert.EndsWith("upgrades: Stamina=500", Player(h[i], P2));
    }

    [Theory]
    [InlineData("ClearPowersForGames = false", false, false)]
    [InlineData("RestorePowersAfterGames = false", true, false)]
    public void PowersSettings_OffMeansNotClearedOrNotRestored(string setting, bool cleared, bool restored)
    {
        // F9 gives the host godmode, and the final dump is taken after leaving the arena.
        var run = StartRun.Go("key F9\n" + Play("Arena") + "frames 30\n" + $"click {C("Arena")}\nframes 30\nworld", cfg: "[MiniGames]\n" + setting);
        Assert.Equal(cleared, run.Output.Contains("an arena game is starting."));
        Assert.Equal(restored, run.Output.Contains("the arena game is over."));
        // The host keeps god unless it was cleared and not restored, which only the
        // RestorePowersAfterGames = false row does.
        Assert.Equal(!cleared || restored, Player(run.Worlds[^1], "76561198000000001").Contains("  god"));
    }
}
