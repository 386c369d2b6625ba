using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace LanviVan.Tests;

/// <summary>Spawning and round control (Spawn and Round tabs): spawns and the network-id budget,
/// extractions, level changes, saving, doors, lobby size, the fill, the map picker and the monster
/// tools — each run from the start.</summary>
public class RoundTests
{
    const string Open = "key Backquote\nframes 30\n";
    const string Round = Open + "@click Round\nframes 2\n";

    /// <summary>A `world` dump (from its "Level:" line): the last one, or the first after / the last before
    /// the first <paramref name="marker"/> ('@' lines add dumps of their own).</summary>
    static string World(StartRun run) => Dump(run.Output, run.Output.LastIndexOf("\nLevel: ", StringComparison.Ordinal));
    static string WorldAfter(StartRun run, string marker) => Dump(run.Output,
        run.Output.IndexOf("\nLevel: ", run.Output.IndexOf(marker, StringComparison.Ordinal), StringComparison.Ordinal));
    static string WorldBefore(StartRun run, string marker) => Dump(run.Output,
        run.Output.LastIndexOf("\nLevel: ", run.Output.IndexOf(marker, StringComparison.Ordinal), StringComparison.Ordinal));
    static string Dump(string output, int at)
    {
        int end = output.IndexOf("\nLevel: ", at + 1, StringComparison.Ordinal);
        return output.Substring(at + 1, (end < 0 ? output.Length : end) - at - 1);
    }
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;
    static float[] At(string world, string line) => Regex.Match(world.Split('\n').First(l => l.TrimStart().StartsWith(line)),
        @" at \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)").Groups.Values.Skip(1).Select(g => float.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray();
    static int Enemies(string world) => int.Parse(Regex.Match(world, @"Enemies \((\d+)\)").Groups[1].Value);

    // ---- one run per job -------------------------------------------------------------------------

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SpawnTabPutsThingsInFrontAndTemporaryEnemiesGoAfterDeath(bool stay)
    {
        var run = StartRun.Go(Open + "@click Spawn\n@click Enemies\n" + (stay ? "" : "@click Enemies stay\n") +
            "@click 5\n@click Gnome\n@click Items\n@click Gun Handgun\n@click Valuables\n@click Wizard Goblin Head  $1500–3000\n" +
            "@click Cosmetic crates\n@click Rare\nframes 2\nworld\n@click Kill monsters\nframes 20\nworld");
        string spawned = WorldAfter(run, "Spawned Rare cosmetic crate.");
        Assert.Contains(stay ? "Spawned 5x 'Enemy - Gnome', permanent" : "Spawned 5x 'Enemy - Gnome', temporary", run.Output);
        Assert.Equal(5, Count(spawned, "Enemy - Gnome(Clone)  Small  hp 20/20  spawned"));
        Assert.Equal(5, Count(spawned, "Valuable Wizard Goblin Head(Clone)"));
        Assert.Contains("Cosmetic crates: 1", spawned);
        // In front of the host (at -1,0,-1, facing +z): a ring around (-1, _, 1).
        Assert.Equal(5, Count(spawned, "Item Gun Handgun(Clone)"));
        foreach (string gun in spawned.Split('\n').Where(l => l.Contains("Gun Handgun(Clone)")))
        {
            float[] at = At(gun, "Item");
            Assert.InRange(at[0], -2.1f, 0.1f);
            Assert.InRange(at[2], -0.1f, 2.1f);
        }
        // Killed: permanent ones sleep until they respawn, temporary ones are gone for good.
        Assert.Equal(stay ? 0 : 5, run.Lines("Temporary spawn 'Enemy - Gnome(Clone)' removed — it won't respawn.").Length);
        Assert.Equal(stay ? 7 : 2, Enemies(World(run)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DoubleTheLimitLetsSpawnsTakeHostIdsButKeepsAThirdForTheGame(bool hostPool)
    {
        string clicks = string.Concat(Enumerable.Repeat("@click Gnome\n", 10));
        var run = StartRun.Go(Open + "@click Spawn\n@click Enemies\n" + (hostPool ? "" : "@click Double the limit\n") + clicks +
            "world\ngame EnemyHealth 0 Hurt 100 0,0,0\nframes 2", cfg: "[Spawning]\nCount = 100\n");
        // Past the budget a spawn is refused with a notice.
        Assert.Contains("[Screen] [LanviVan] Spawned 0 of 100. The game has no free network IDs left", run.Output);
        int n = Enemies(WorldBefore(run, "was killed."));
        // Each gnome takes 2 ids: the room's 999 hold about 490; the host's spendable two thirds about 330 more.
        Assert.InRange(n, hostPool ? 800 : 470, hostPool ? 830 : 500);
        // The kill's orb is the game's own spawn: it takes the reserved host ids, or fails without them.
        if (hostPool) Assert.Contains("Room network IDs are full: 'Valuables/Enemy Valuable Small' spawned from the host's own IDs (1 so far).", run.Output);
        else Assert.Contains("Turn on Double the limit in the Spawn tab", run.Output);
        Assert.Contains("UseHostPool = " + (hostPool ? "true" : "false"), run.Cfg);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ExtractionOpensTheNearestIdlePointAndCompletesWithTheShortfall(bool open)
    {
        var run = StartRun.Go(Round + (open ? "@click Open next extraction\n" : "") + "@click Complete extraction\nframes 200\nworld");
        Assert.Contains("Extraction top-up: spawned $2000", run.Output);
        string world = World(run);
        Assert.Contains("Extraction Point B  view 4  Idle", world);
        if (open)
        {
            Assert.Contains("[Game] Extraction point 'Extraction Point A' is now Active.", run.Output);
            Assert.Contains("[Game] Extracted $2000 at 'Extraction Point A'.", run.Output);
            Assert.Contains("Extraction Point A  view 3  Success  haul $2000/$2000", world);
            Assert.Contains("extracted: $2000", world);
        }
        else   // an idle point never counts the top-up: after the wait it is forced to Success
        {
            Assert.Contains("Extraction top-up was never counted — forcing Success.", run.Output);
            Assert.Contains("Extraction Point A  view 3  Success", world);
        }
    }

    [Fact]
    public void OpenNextExtractionTakesIdlePointsNearestFirstUntilNoneIsLeft()
    {
        var run = StartRun.Go(Round + string.Concat(Enumerable.Repeat("@click Open next extraction\n", 4)));
        string[] active = Regex.Matches(run.Output, @"point '(.*)' is now Active").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(new[] { "Extraction Point A", "Extraction Point B", "Extraction Point C" }, active);
        Assert.Contains("No idle extraction point left to open.", run.Output);
    }

    [Fact]
    public void TruckAndLobbyChangeLevelButNotWhileALevelLoads()
    {
        var run = StartRun.Go(Round + "@click Start truck / next level\n@click Start truck / next level\nframes 40\n@click Back to lobby\nframes 5\nworld");
        Assert.Contains("[Game] Changing level: Level - Wizard -> Level - Shop (completed=True, failed=False, Normal).", run.Output);
        Assert.Contains("Level change refused: the level is in state Start, not Main.", run.Output);
        Assert.Single(run.Lines("Truck departing"), l => l.StartsWith("[Info"));
        Assert.Contains("[Game] Changing level: Level - Shop -> Level - Lobby Menu (completed=True, failed=False, LobbyMenu).", run.Output);
        Assert.Contains("Run saved on request.", run.Output);   // quietly, before leaving
        Assert.StartsWith("Level: Level - Lobby Menu", World(run));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SaveRunWritesTheSaveInThisPublicLobbyOnlyWithTheSetting(bool savePublic)
    {
        var run = StartRun.Go(Round + "@click Save run", cfg: savePublic ? null : "[Host]\nSaveInPublicLobbies = false\n");
        string save = Path.Combine(run.Sandbox, "saves", "SAVE - LanviVan.txt");
        Assert.Equal(savePublic, File.Exists(save));
        if (savePublic) Assert.Contains("[runStats]\nlevel = 1", File.ReadAllText(save));
        else Assert.Contains("[Game] Not saving: a Public lobby doesn't save.", run.Output);
    }

    [Fact]
    public void DestroyAllDoorsBreaksHingesButNotToiletLids()
    {
        var run = StartRun.Go(Round + "@click Destroy all doors\nframes 10\nworld\n@click Destroy all doors");
        Assert.Contains("Door sweep: 2 hinge(s) queued.", run.Output);
        Assert.Contains("2 door(s) destroyed.", run.Output);
        Assert.Contains("No doors left standing.", run.Output);
        string world = WorldAfter(run, "door(s) destroyed.");
        Assert.Contains("Door: Door Kitchen  broken", world);
        Assert.Contains("Door: Door Hall  broken", world);
        Assert.Contains("Door: Toilet Lid  standing", world);
    }

    [Theory]
    [InlineData("@click +\n", null, "Lobby size held at 7 (gm=True room=True steam=True)", "players: 3/7")]
    [InlineData("", "[Host]\nMaxPlayers = 2\n", "Lobby size held at 2 (gm=True room=True steam=True)", "players: 3/3")]
    public void LobbySizeSetsTheGameRoomAndSteamLimits(string clicks, string cfg, string line, string room)
    {
        var run = StartRun.Go(Round + clicks + "frames 130\nworld", cfg: cfg);
        Assert.Contains(line, run.Output);
        Assert.Contains(room, World(run));   // the room never below the players already in it
    }

    [Fact]
    public void FillPacksMoneyAndChosenCratesUpToTheCapAndClearRemovesThem()
    {
        var run = StartRun.Go(Round + "@type Money|250000000\n@click Common\n@click Uncommon\n@click Rare\n" +
            "@click Fill it up\nframes 2\nworld\n@click Clear (10)\nframes 2\nworld", cfg: "[Fill]\nMaxObjects = 10\n");
        Assert.Contains("Filled extraction: 7 crate(s) + 3 valuable(s) worth $250,000,000.", run.Output);
        Assert.Contains("crates 7 [7x Cosmetic World Object UltraRare], cap 10.", run.Output);
        Assert.Contains("CrateTypes = UltraRare", run.Cfg);
        Assert.Contains("Cosmetic crates: 7\n", WorldAfter(run, "Filled extraction"));
        Assert.Contains("Removed 10 filled object(s).", run.Output);
        Assert.DoesNotContain("Cosmetic crates", World(run));
    }

    [Fact]
    public void FillWithoutCrateTypesPutsInCashOnly()
    {
        var run = StartRun.Go(Round + "@click Fill it up\nframes 2\nworld", cfg: "[Fill]\nCrateTypes = \n");
        Assert.Contains("Filled extraction: 0 crate(s) + 1 valuable(s) worth $50,000.", run.Output);
        Assert.Contains("Valuable Manor Emerald Bracelet(Clone)  $50000", World(run));
    }

    [Theory]
    [InlineData(false, "Level - Manor -> Level - Wizard")]
    [InlineData(true, "Level - Manor -> Level - Manor")]
    public void MapPickerForcesTheNextLevelOnceOrAlways(bool sticky, string second)
    {
        var run = StartRun.Go(Round + "@click Manor\n" + (sticky ? "@click Next level only\n" : "") +
            "@click Swap map now\nframes 40\n@click Swap map now\nframes 40\nworld");
        Assert.Contains("[Game] Changing level: Level - Wizard -> Level - Manor (completed=False, failed=False, RunLevel).", run.Output);
        Assert.Contains("Manor, same point in the run…", run.Output);
        Assert.Contains(second, run.Output);
        Assert.Contains("MapPickSticky = " + (sticky ? "true" : "false"), run.Cfg);
    }

    [Fact]
    public void MonsterToolsKillMoveRemoveAndSetTheDirector()
    {
        // Rows: Gnome, then Robe (refreshed every 0.25 s); a button's first match is the first row that has it.
        var run = StartRun.Go(Round + "frames 20\n@click Kill all monsters\nframes 20\nworld\n" +
            "@click Spawn now\nframes 20\n@click Spawn now\nframes 20\n@click Kill\nframes 20\n@click Go to\n@click Bring\n" +
            "@click Despawn\nframes 20\n@click Remove\nframes 100\n@click Reset director cooldowns\nworld",
            cfg: "[Monsters]\nSpawnRateMultiplier = 4\n");
        Assert.Contains("Killed 2 monster(s).", run.Output);
        string killed = WorldAfter(run, "Killed 2 monster(s).");
        Assert.Contains("Director: respawn time x0.25", killed);   // Respawn speed 4x
        Assert.Contains("Enemy - Gnome  Small  hp 0/20  despawned (back in 30 s)", killed);
        Assert.Contains("'Enemy - Robe' will arrive immediately.", run.Output);
        Assert.Contains("[Game] 'Enemy - Gnome' was killed.", run.Output);
        string went = WorldBefore(run, "Pulled 'Enemy - Robe' to you."), pulled = WorldAfter(run, "Pulled 'Enemy - Robe' to you.");
        float[] me = At(went, "Host  actor"), robe = At(went, "Enemy - Robe");
        Assert.Equal((robe[0], robe[2] - 2f), (me[0], me[2]));   // Go to: 2 m behind the robe
        robe = At(pulled, "Enemy - Robe");
        Assert.Equal((me[0], me[2] + 2.5f), (robe[0], robe[2]));   // Bring: 2.5 m in front of me
        Assert.Contains("'Enemy - Robe' removed.", run.Output);
        Assert.Contains("'Enemy - Gnome' removed for good.", run.Output);
        string end = World(run);
        Assert.Contains("Enemies (1):\n  Enemy - Robe  Big  hp 300/300  despawned", end);
        Assert.Contains("next decrease in 180 s", end);
    }
}
