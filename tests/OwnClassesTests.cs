/*
 * Tests of the plug-in's own helper classes. The in-process class calls the language lookup and
 * fault logger directly and shares Console, the root path and static locale state, which is why
 * the collection runs its tests one at a time. The second class drives whole starts through
 * StartRun scripts. It then reads their log lines, menu listings and config to check cheat flags
 * and a balance kept past the int ceiling.
 */
using SoloShared;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;
namespace LanviVan.Tests;

/// <summary>Loc and Faults in-process: they share Console, Paths and static state, so they run one at a time.</summary>
[Collection("InProcess")]
public class OwnClassesInProcessTests
{
    [Fact]
    public void LocLooksUpFallsBackToEnglishAndKeepsTheChoice()
    {
        // A fresh directory per run keeps a saved language choice from earlier runs out, and the
        // lang folder sits beside the plug-in path handed to Init.
        string dir = Path.Combine(Path.GetTempPath(), "lanvivan-" + Guid.NewGuid().ToString("N")), dll = Path.Combine(dir, "plugins", "T.dll");
        BepInEx.Paths.SetRoot(dir);
        Directory.CreateDirectory(Path.Combine(dir, "plugins", "lang"));
        // The file covers a comment line, escaped \n and \= in both key and text, a placeholder
        // line, a line with no separator and an empty translation that must fall back to its key.
        File.WriteAllText(Path.Combine(dir, "plugins", "lang", "de.txt"),
            "# a comment = skipped\nHeal all = Alle heilen\nTwo\\nlines \\= x = Zwei\\nZeilen \\= x\nGave {0} = {1} gegeben\n"
            + "Balance ${0}K. = Guthaben ${0}K.\nno split line\nEmpty = \n");
        var warns = new List<string>();
        // The locale is static and shared, so it is cleared first; with no choice and no locale
        // the language resolves to "en".
        LocalizationSettings.SelectedLocale = null;
        Loc.Init("T", dll, _ => { }, warns.Add, false);
        Assert.Equal(("", "en", "Heal all"), (Loc.Choice, Loc.Language, Loc.T("Heal all")));

        // A regional code with no file of its own falls back to its base language, yet Language
        // still reports the full code.
        Loc.SetChoice("de-AT");   // no de-AT.txt: de.txt
        Assert.Equal(("de-AT", "Alle heilen", "Zwei\nZeilen = x"), (Loc.Language, Loc.T("Heal all"), Loc.T("Two\nlines = x")));
        // A missing key and an empty translation both give the English key back.
        Assert.Equal(("Kick", "Empty", "Guthaben $5K."), (Loc.T("Kick"), Loc.T("Empty"), Loc.F("Balance ${0}K.", 5)));
        // A translation whose items don't fit the arguments shows the English, with one warning.
        Assert.Equal(("Gave 5", "Gave 6"), (Loc.F("Gave {0}", 5), Loc.F("Gave {0}", 6)));
        // The translation "{1} gegeben" needs a second argument, so both calls show English, yet
        // only one warning is raised.
        Assert.Single(warns);
        // Only the file names count as available.
        Assert.Equal(new[] { "de" }, Loc.Available());

        // The choice is kept for the next start; a language without a file shows English.
        Loc.Init("T", dll, _ => { }, warns.Add, false);
        // The second Init reads the choice that SetChoice saved to disk.
        Assert.Equal(("de-AT", "Alle heilen"), (Loc.Choice, Loc.T("Heal all")));
        Loc.SetChoice("fr");
        Assert.Equal(("fr", "Heal all", "Gave 7"), (Loc.Language, Loc.T("Heal all"), Loc.F("Gave {0}", 7)));

        // "game" follows the game's language, picked up by Tick; so is a choice another mod saved.
        Loc.SetChoice("game");
        // With the choice "game", a changed locale is only picked up on the next Tick.
        LocalizationSettings.SelectedLocale = new Locale { Identifier = new LocaleIdentifier("de") };
        Loc.Tick(1f);
        Assert.Equal("Alle heilen", Loc.T("Heal all"));
        string saved = Path.Combine(dir, "config", "SoloShared.language.txt");
        File.WriteAllText(saved, "fr\n");
        // Moving the write time a minute ahead makes the file newer than anything Tick last read,
        // so it adopts "fr".
        File.SetLastWriteTimeUtc(saved, DateTime.UtcNow.AddMinutes(1));
        Loc.Tick(2f);
        Assert.Equal(("fr", "Heal all"), (Loc.Choice, Loc.T("Heal all")));
        // The locale is reset so later in-process tests don't inherit German.
        LocalizationSettings.SelectedLocale = null;
    }

    /// <summary>
    /// Throwing and catching gives the exception a stack trace, so Faults can tell which method
    /// threw it.
    /// </summary>
    static Exception Thrown(Exception e) { try { throw e; } catch (Exception c) { return c; } }

    [Fact]
    public void FaultsLogEachDistinctFaultOnce()
    {
        var old = Console.Out;
        var log = new StringWriter();
        // The logger's lines are read back from Console, so it is redirected for the duration and
        // restored in finally.
        Console.SetOut(log);
        try
        {
            Plugin.Log = null;
            Faults.Note(Thrown(new InvalidOperationException("early")), "Here");   // no logger yet: not logged, nor marked
            Plugin.Log = new BepInEx.Logging.ManualLogSource("T");
            for (int i = 0; i < 3; i++)
            {
                Faults.Note(Thrown(new InvalidOperationException("try " + i)), "Here");   // same place, type and thrower
                Faults.Note(Thrown(new ArgumentException("a")), "Here");
                Faults.Note(Thrown(new InvalidOperationException("b")), "There");
                Faults.Note(null, "Here");
            }
        }
        finally { Console.SetOut(old); }
        string text = log.ToString();
        int Count(string s) => text.Split('\n').Count(l => l.Contains(s));
        // "try 0" is still logged although "early" had the same place and type, which shows the
        // unlogged note was not marked; tries 1 and 2 repeat it and stay silent.
        Assert.Equal((0, 1, 0), (Count("early"), Count("[LanviVan] Here: InvalidOperationException: try 0"), Count("try 1") + Count("try 2")));
        Assert.Equal(1, Count("[LanviVan] Here: ArgumentException"));
        Assert.Equal(1, Count("[LanviVan] There: InvalidOperationException"));
    }
}

/// <summary>AntiCheat and Wealth through the start.</summary>
public class OwnClassesTests
{
    const string Avatar = "game PlayerAvatar ";
    const string Settle = "frames 620\n";   // past the 10 s every level start excuses

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AntiCheatFlagsSpeedTeleportAndUpgradeJumpsOfGuestsOnly(bool enabled)
    {
        // Player 3 runs 2 m each 0.1 s (20 m/s) for 1.5 s; Player 2 jumps 39 m; the host does both.
        string walk = string.Concat(Enumerable.Range(1, 15).Select(i => $"{Avatar}2 SpawnRPC {i * 2},0,5\nframes 5\n"));
        // With MaxSpeed 14, 20 m/s is flagged, and Health 0 to 3 reaches UpgradeJump 3 while 0 to
        // 2 does not. Player 2's move from 40 to 1 is a 39 m jump. The host's own jump and Speed
        // jump are ignored, which gives three flags.
        var run = StartRun.Go(
            $"frames 30\n{Avatar}1 SpawnRPC 40,0,0\nframes 12\n" + Settle + walk + $"{Avatar}1 SpawnRPC 1,0,-1\n{Avatar}0 SpawnRPC 0,0,60\nframes 12\n"
            + "game PunManager 0 TesterUpgradeCommandRPC 76561198000000002 Health 3\n"
            + "game PunManager 0 TesterUpgradeCommandRPC 76561198000000003 Health 2\n"
            + "game PunManager 0 TesterUpgradeCommandRPC 76561198000000001 Speed 9\nframes 12\nkey Backquote\nmenu\nworld",
            cfg: $"[AntiCheat]\nEnabled = {enabled.ToString().ToLower()}\nMaxSpeed = 14\nTeleportSpeed = 60\nUpgradeJump = 3\n");
        string[] flags = run.Lines("Cheat flag: ");
        Assert.Contains("Players (3):", run.Output);   // never kicks
        Assert.DoesNotContain("Kicked", run.Output);
        if (!enabled) { Assert.Empty(flags); return; }
        Assert.Equal(3, flags.Length);
        Assert.Contains(flags, l => l.Contains("Player 2 (76561198000000002) jumped 39 m"));   // not the excused jump at the start
        Assert.Contains(flags, l => l.Contains("Player 3 (76561198000000003) moved at") && l.Contains("m/s for over a second"));
        Assert.Contains(flags, l => l.Contains("Player 2 (76561198000000002) Health went up 3 levels at once (0 -> 3)"));
        Assert.Contains("Cheat flags (3)", run.Output);
        Assert.Contains("  Player 2: jumped 39 m", run.Output);
    }

    [Fact]
    public void AntiCheatExcusesWhatTheHostDidAndClearEmptiesTheList()
    {
        string start = Settle + "key Backquote\n";
        var first = StartRun.Go(start + $"{Avatar}1 SpawnRPC 40,0,0\nframes 12\nmenu");
        // Control numbers depend on the menu layout, so a first run probes them for the second.
        int bring = first.Control("Bring everyone to me"), clear = first.Control("Clear flags");
        // Brought by the host, then moved within the 5 s excuse: no flag; moved again after it: a flag.
        var run = StartRun.Go(start + $"click {bring}\n{Avatar}1 SpawnRPC 40,0,0\nframes 12\nframes 300\n{Avatar}1 SpawnRPC 0,0,0\nframes 12\nmenu\n"
            + $"click {clear}\nframes 1\nmenu");
        Assert.Contains("Brought 2 player(s) to you.", run.Output);
        Assert.Equal(new[] { "jumped 40 m" }, run.Lines("Cheat flag: ").Select(l => l.Substring(l.IndexOf("jumped"), 11)));
        Assert.Contains("  Player 2: jumped 40 m", run.Output);
        // Only the last listing, after Clear, must show zero flags.
        Assert.Contains("Cheat flags (0)", run.Output[run.Output.LastIndexOf("   0 Window")..]);
    }

    [Fact]
    public void WealthKeepsTheBalancePastTheIntCeiling()
    {
        var tabs = StartRun.Go("key Backquote\nmenu");
        var me = StartRun.Go($"key Backquote\nclick {tabs.Control("Me")}\nmenu");
        // $300,000,000K ×10 passes the ceiling; an extraction (the Griffin Statue into point A) adds to it.
        var run = StartRun.Go($"key Backquote\nclick {tabs.Control("Me")}\ntype {me.Control("Set cash") - 1} 300000000\n"
            + $"click {me.Control("Set cash")}\nclick {me.Control("×10")}\nmenu\nworld\n"
            + "game PhysGrabObject 11 Teleport 20,1,0\ngame ExtractionPoint 0 HaulGoalSet 1\ngame ExtractionPoint 0 StateSet Active\nframes 200\nmenu\nworld",
            cfg: "[Money]\nBeyondInt = true\n");
        Assert.Contains("Balance set to $300,000,000K.", run.Output);
        Assert.Contains("Balance set to $3,000,000,000K.", run.Output);
        Assert.Contains("Balance $3,000,000,000K: past what the game's int holds", run.Output);
        int extracted = int.Parse(run.Lines("[Game] Extracted $").Single().Split('$')[1].Split(' ')[0]);
        Assert.True(extracted >= 1000);
        // Extracted dollars are added in thousands with integer division, e.g. $4,500 adds 4K,
        // hence the check for at least 1000.
        Assert.Contains("Balance $" + (3_000_000_000L + extracted / 1000).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "K: past", run.Output);
        // Both dumps after the ceiling show the game's int held at its maximum.
        Assert.Equal(2, run.Lines("currency: $2147483647K").Length);   // the game's int stays pinned
    }
}
