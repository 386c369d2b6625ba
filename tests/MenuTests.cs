/*
 * Checks the menu by running scripts and reading back log output, world dumps, menu listings and
 * files the plug-in writes in its sandbox. Play turns bracketed labels in script lines into
 * control numbers by running the script up to that line with a trailing listing and looking the
 * label up. It caches these probe runs by cfg, files and script. Cfg reads one key from the saved
 * cfg. Dumps and Listings split the output at the markers that start a world dump or a listing,
 * and HostAt takes the host's position from a dump. The mod tests seed plug-in files and a
 * pending-changes queue, then check the renames on disk.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;
namespace LanviVan.Tests;

/// <summary>The menu and its settings (issue 7): open/close, arrange, rebind, language, settings editor, mods.</summary>
public class MenuTests
{
    /// <summary>Runs the lines; "[Text]", "[Text]+N" or "[Text]-N" stands for the number of the first control
    /// with that text, read from a run of the lines before it ("{Text}": from the last such run).</summary>
    static StartRun Play(string cfg, (string, string)[] files, params string[] lines)
    {
        // Lines already resolved. Each probe replays exactly these, so a number is read from the
        // menu as it stands just before that line runs.
        var done = new List<string>();
        StartRun probe = null;
        foreach (string line in lines)
        {
            // Only the first bracketed label in a line is replaced. The optional signed offset, as
            // in "[Search]+1", picks a neighbouring control.
            var m = Regex.Match(line, @"[\[{](.+?)[\]}]([+-]\d+)?");
            if (m.Success)
            {
                // Ending the probe with menu makes it finish on a listing of the current controls.
                string script = string.Join("\n", done) + "\nmenu";
                // Square brackets run or reuse a probe for the current prefix. Braces keep the
                // last probe, so the numbers come from that earlier listing even after later
                // clicks. A braces label therefore needs an earlier square-bracket line.
                if (m.Value[0] == '[')
                    probe = Probes.GetOrAdd(cfg + "|" + string.Join("|", files) + "|" + script, _ => StartRun.Go(script, cfg: cfg, files: files));
                // For example, "click [Walk: OFF]" finds the first control with that text, say 12,
                // and becomes "click 12". "[Other]-1" would give 11.
                int n = probe.Control(m.Groups[1].Value) + (m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0);
                done.Add(line.Replace(m.Value, n.ToString()));
            }
            else done.Add(line);
        }
        // The final run replays the whole rewritten script from the start with the same cfg and
        // files.
        return StartRun.Go(string.Join("\n", done), cfg: cfg, files: files);
    }

    /// <summary>
    /// Shared by every test in the class and never cleared, so tests with the same prefix reuse one
    /// probe run.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, StartRun> Probes = new();

    static StartRun Play(params string[] lines) => Play(null, Array.Empty<(string, string)>(), lines);

    /// <summary>The value of Key in [Section] of the plug-in's cfg.</summary>
    static string Cfg(StartRun run, string section, string key)
    {
        // Holds the section in force, updated on each header line. A key only matches inside the
        // asked section, and the method returns null when the key never appears there.
        string at = "";
        foreach (string line in run.Cfg.Split('\n').Select(l => l.Trim()))
        {
            if (line.StartsWith('[')) at = line.Trim('[', ']');
            else if (at == section && line.StartsWith(key + " = ")) return line.Substring(key.Length + 3);
        }
        return null;
    }

    /// <summary>The `world` dumps and `menu` listings of the run, in order.</summary>
    static string[] Dumps(StartRun run) => run.Output.Split("\nLevel: ").Skip(1).ToArray();
    /// <summary>
    /// Each listing starts at control 0, the Window. It is cut at the next line that starts with
    /// '[', where other log output resumes.
    /// </summary>
    static string[] Listings(StartRun run) => run.Output.Split("   0 Window").Skip(1).Select(l => l.Split("\n[")[0]).ToArray();
    /// <summary>
    /// The lazy .*? stops at the first " at (" after "Host  actor 1" and returns the coordinates as
    /// printed.
    /// </summary>
    static string HostAt(string dump) => Regex.Match(dump, @"Host  actor 1 .*? at (\([^)]*\))").Groups[1].Value;

    /// <summary>
    /// Sandbox path of the German translation that tests seed into a run.
    /// </summary>
    const string Lang = "plugins/lang/de.txt";

    [Fact]
    public void MenuHoldsGameInputWhileOpenAndWalkLetsMovementThrough()
    {
        // Settings is opened first so that the dumps show the game's key rows. W is pressed once
        // with the menu open and once after Walk is on. The third dump is taken after the menu
        // closes.
        var run = Play("game MenuManager 0 PageOpen Settings", "frames 2", "key Backquote", "key W", "world", "menu",
            "click [Walk: OFF]", "frames 10", "key W", "world", "key Backquote", "frames 2", "world");
        var d = Dumps(run);
        Assert.Equal("(-1.00, 0.00, -1.00)", HostAt(d[0]));                 // held: W moved nobody
        Assert.Contains("Cursor: free, shown", d[0]);
        Assert.Contains("row 'Forward' [W] Idle\n", d[0]);                   // the game's rows don't hover
        Assert.Contains("row 'LanviVan Menu' [Backquote] Idle hover", d[0]); // the menu key's row does
        Assert.NotEqual(HostAt(d[0]), HostAt(d[1]));                         // Walk: ON
        Assert.Contains("Cursor: locked, hidden", d[2]);                     // closed
        Assert.Contains("row 'Forward' [W] Idle hover", d[2]);
        // The first listing marks the host with a dot.
        Assert.Contains("● Host", Listings(run)[0]);
    }

    [Fact]
    public void ArrangingTheMenuSavesItsSettings()
    {
        // Braces reuse the listing probed before the A+ click, so these controls are clicked by
        // the numbers they had then.
        var run = Play("key Backquote", "click [Settings]", "frames 3", "click [A+]", "frames 1", "click {+ taller}",
            "click {Game style}", "slide {Background}+1 0.8", "click {Fill the screen}", "frames 2");
        // Fill the screen must log its metrics exactly once.
        Assert.Single(run.Lines("Menu metrics: window 1920x1080 · render 1920x1080 · using 1920x1080 · fullscreen"));
        foreach (var (key, value) in new[] { ("Scale", "2.1"), ("OverscanY", "20"), ("GameArtStyle", "false"),
                     ("Opacity", "0.8"), ("X", "0"), ("Y", "0"), ("Width", "8000"), ("Height", "6000") })
            Assert.Equal(value, Cfg(run, "Menu", key));
    }

    [Theory]
    [InlineData("2.03", "A−", "1.9")]   // a step lands on one decimal
    [InlineData("0.8", "A−", "0.75")]   // and never below 0.75
    public void ScaleStepsRoundAndStopAtTheEnds(string scale, string button, string expected)
    {
        // The cfg seeds the starting scale. One click then writes the stepped value back to the
        // cfg.
        string cfg = "[Menu]\nScale = " + scale + "\n";
        var none = Array.Empty<(string, string)>();
        var run = Play(cfg, none, "key Backquote", "click [Settings]", "frames 3", "click [" + button + "]", "frames 1");
        Assert.Equal(expected, Cfg(run, "Menu", "Scale"));
    }

    [Fact]
    public void MenuKeyIsRebound_FromTheMenuAndFromTheGamesControlsPage()
    {
        // Seeds a German translation so the later language switch has something to show.
        var files = new[] { (Lang, "Players = Spieler\n") };
        // Clicking the key button starts a rebind. Esc cancels it, so the next F7 reaches flight.
        // The second click binds F6. The game-side click and F4 then rebind the row from the
        // game's own controls page.
        var run = Play(null, files, "key Backquote", "click [Settings]", "frames 3",
            "click [Backquote]", "key Escape", "key F7",            // Esc cancels: F7 stays the flight key
            "click {Backquote}", "key F6", "frames 1", "menu",      // F6 now opens and closes the menu
            "click {Deutsch}", "key F6",
            "game MenuManager 0 PageOpen Settings", "frames 2", "world",
            "game MenuButton 5 Click", "frames 10", "key F4", "world");
        Assert.Contains("Flight: ON", run.Output);
        Assert.Contains("F6 closes", Listings(run)[0]);
        var d = Dumps(run);
        Assert.Contains("row 'LanviVan-Menü' [F6] Idle", d[0]);              // the row in the mod's language
        Assert.Contains("row 'LanviVan-Menü' [F4] Idle", d[1]);
        // That route logs once and saves the key to the cfg, the same as a rebind from the menu.
        Assert.Single(run.Lines("Menu key set to F4 from the game's settings."));
        Assert.Equal("F4", Cfg(run, "Menu", "MenuKey"));
    }

    [Theory]
    [InlineData("en", "LanviVan Menu")]
    [InlineData("de", "LanviVan-Menü")]
    [InlineData("zh-TW", "LanviVan 選單")]   // traditional Chinese takes zh-Hant
    [InlineData("zh-CN", "LanviVan 菜单")]   // else the first entry of the same language
    public void ControlsRowFollowsTheGamesLanguage(string locale, string label)
    {
        // Sets the game's language, opens its Settings page and dumps the rows, whose menu label
        // follows that language.
        var run = StartRun.Go($"game MenuManager 0 LanguageSet {locale}\ngame MenuManager 0 PageOpen Settings\nframes 2\nworld");
        Assert.Contains($"row '{label}' [Backquote]", run.Output);
    }

    [Fact]
    public void ModLanguageFollowsTheChoiceAndWritesTheEnglishList()
    {
        // WriteTranslationList makes the plug-in write _english.txt, which maps each English text
        // to itself.
        var files = new[] { (Lang, "# German\nPlayers = Spieler\nMod language = Mod-Sprache\n") };
        // Listing 0 comes after choosing Deutsch. Listing 1 comes after Follow the game, while the
        // game is English. Listing 2 comes once the game is set to de and 70 frames pass. Follow
        // Windows then takes the system language.
        var run = Play("[Menu]\nWriteTranslationList = true\n", files, "key Backquote", "click [Settings]", "frames 3",
            "click [Deutsch]", "frames 1", "menu",
            "click {Follow the game}", "frames 1", "menu",
            "game MenuManager 0 LanguageSet de", "frames 70", "menu",
            "click {Follow Windows}", "frames 400");
        var l = Listings(run);
        Assert.Contains("(de)", l[0]);
        Assert.Contains("Button  Spieler", l[0]);
        Assert.Contains("Label  Mod-Sprache", l[0]);
        Assert.Contains("Button  Players", l[1]);   // the game speaks English
        Assert.Contains("Button  Spieler", l[2]);   // until it is switched to German
        // The Language log entries must read en, de, en, de, then the machine's UI language, with
        // the invariant culture's "iv" read as en.
        string system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        var seen = run.Lines("] Language ").Select(s => s.Split("] Language ")[1].Split(':')[0]).ToArray();
        Assert.Equal(new[] { "en", "de", "en", "de", system == "iv" ? "en" : system }, seen);
        // The Follow Windows choice is saved as "windows" in a language file under config.
        Assert.Equal("windows", File.ReadAllText(Path.Combine(run.Sandbox, "config", "SoloShared.language.txt")).Trim());
        string list = File.ReadAllText(Path.Combine(run.Sandbox, "plugins", "lang", "_english.txt"));
        Assert.Contains("\nPlayers = Players\n", list);
        Assert.Contains("\nMod language = Mod language\n", list);
    }

    [Fact]
    public void ATranslationWithBrokenItemsFallsBackToEnglish()
    {
        // The first entry keeps its {0} and is used. The second uses {1} where English has {0}, so
        // it is rejected.
        var files = new[] { (Lang, "<color=#9aa0aa>{0} closes</color> = <color=#9aa0aa>{0} schließt</color>\nReach {0}px = Reichweite {1}px\n") };
        var run = Play(null, files, "key Backquote", "click [Settings]", "frames 3", "click [Deutsch]", "frames 1", "menu");
        string l = Listings(run)[0];
        Assert.Contains("Backquote schließt", l);
        Assert.Contains("Label  Reach 0px", l);
        // The broken entry is reported exactly once.
        Assert.Single(run.Lines("The de line for \"Reach {0}px\" has broken {} items; English is shown instead."));
    }

    /// <summary>
    /// Prefix that opens Settings and the all-settings editor. Tests join more steps with '|' and
    /// split the whole string back into lines.
    /// </summary>
    const string Editor = "key Backquote|click [Settings]|frames 3|click [All settings]|frames 1";

    [Fact]
    public void SettingsEditorChangesEveryKindOfEntry()
    {
        // For each key, text goes into the field after Search. Then the field after the found key
        // is edited and the control two after it is clicked. Braces keep Search at the number it
        // had in the first probe. For GameArtStyle, +2 is Reset, which brings back true after the
        // toggle.
        var run = Play((Editor + "|click [My mods]|frames 1|menu"
            + "|type [Search]+1 CashAmount|frames 1|type [CashAmount]+1 5000|click {CashAmount}+2"
            + "|type {Search}+1 KeyRowLabel|frames 1|type [KeyRowLabel]+1 Menu key|click {KeyRowLabel}+2"
            + "|type {Search}+1 AutoReviveWhere|frames 1|type [AutoReviveWhere]+1 Truck|click {AutoReviveWhere}+2"
            + "|type {Search}+1 OverlayKey|frames 1|click [OverlayKey]+1|key F2"
            + "|type {Search}+1 GameArtStyle|frames 1|click [GameArtStyle]+1|frames 1|menu|click {GameArtStyle}+2|frames 1").Split('|'));
        // After My mods, the editor listing offers an All mods button.
        Assert.Contains("Button  All mods", Listings(run)[0]);
        Assert.Matches(@"GameArtStyle\n *\d+ Button  OFF\n *\d+ Button  Reset", Listings(run)[1]);   // edited, then Reset
        foreach (var (section, key, value) in new[] { ("Amounts", "CashAmount", "5000"), ("Menu", "KeyRowLabel", "Menu key"),
                     ("Moderation", "AutoReviveWhere", "Truck"), ("Performance", "OverlayKey", "F2"), ("Menu", "GameArtStyle", "true") })
            Assert.Equal(value, Cfg(run, section, key));
    }

    [Fact]
    public void SettingsEditorHidesTabOwnedEntriesAndIgnoresABadNumber()
    {
        // ClownSpot belongs to a tab, so the search finds nothing. "lots" typed into CashAmount is
        // not a number, so the cfg keeps 1000 and no exception is logged.
        var run = Play((Editor + "|type [Search]+1 ClownSpot|frames 1|menu"
            + "|type {Search}+1 CashAmount|frames 1|type [CashAmount]+1 lots|click {CashAmount}+2|frames 1").Split('|'));
        Assert.Contains("Nothing matches \"ClownSpot\".", Listings(run)[0]);
        Assert.Equal("1000", Cfg(run, "Amounts", "CashAmount"));
        Assert.DoesNotContain("Exception", run.Output);
    }

    /// <summary>
    /// A null content seeds a folder rather than a file.
    /// </summary>
    static readonly (string, string)[] Plugins =
    {
        ("plugins/Other.dll", "x"), ("plugins/Sub/Third.dll.disabled", "x"), ("plugins/Locked.dll", "x"),
        ("plugins/Locked.dll.disabled", null),   // a folder in the way: Locked.dll can't be renamed now
    };

    [Fact]
    public void ModsAreSwitchedOnAndOffByRenamingAndALockedOneIsQueued()
    {
        // Each -1 clicks the control just before a mod's name.
        var run = Play(null, Plugins, "key Backquote", "click [Settings]", "frames 3", "click [Mods]", "frames 1",
            "click [Other]-1", "frames 1", "click {Third}-1", "frames 1", "click {LanviVan  (this mod)}-1", "frames 1", "click {Locked}-1", "frames 1", "menu");
        string plugins = Path.Combine(run.Sandbox, "plugins");
        // Disabling adds .disabled. Enabling strips it, even in a subfolder. The plug-in refuses
        // to disable itself.
        Assert.True(File.Exists(Path.Combine(plugins, "Other.dll.disabled")));
        Assert.True(File.Exists(Path.Combine(plugins, "Sub", "Third.dll")));
        Assert.True(File.Exists(Path.Combine(plugins, "LanviVan.dll")));
        Assert.Contains("Not disabling LanviVan from inside LanviVan", run.Output);
        Assert.Contains("Locked is loaded and locked. Queued to be disabled.", run.Output);
        Assert.Contains("Locked  [queued]", Listings(run)[0]);
        // The queue holds one tab-separated file name and wanted state per line.
        Assert.Equal("Locked.dll\tdisabled", File.ReadAllText(Path.Combine(run.Sandbox, "config", "lanvivan_pending_mods.txt")).Trim());
    }

    [Fact]
    public void QueuedModChangesApplyAtTheNextLoadAndUndoClearsWhatIsLeft()
    {
        // Seeds a queue: Other can be applied, Locked is still blocked, Gone has no file, Third is
        // already disabled, and one line has no tab.
        var queue = ("config/lanvivan_pending_mods.txt", "Other.dll\tdisabled\nLocked.dll\tdisabled\nGone.dll\tdisabled\nThird.dll\tdisabled\nno tab here\n");
        var run = Play(null, Plugins.Append(queue).ToArray(), "key Backquote", "click [Settings]", "frames 3", "click [Mods]",
            "frames 1", "menu", "click [Undo 1 queued]", "frames 1");
        string plugins = Path.Combine(run.Sandbox, "plugins");
        // Only Other logs an applied change. Gone, Third and the tab-less line are dropped. Undo
        // then removes the queue file with the one entry left.
        Assert.Single(run.Lines("Applied queued change: Other.dll -> disabled"));
        Assert.True(File.Exists(Path.Combine(plugins, "Other.dll.disabled")));
        Assert.True(File.Exists(Path.Combine(plugins, "Sub", "Third.dll.disabled")));   // already as wanted
        Assert.Contains("Locked  [queued]", Listings(run)[0]);                           // still locked: kept
        Assert.Contains("Cleared queued mod changes.", run.Output);
        Assert.False(File.Exists(Path.Combine(run.Sandbox, "config", "lanvivan_pending_mods.txt")));
    }

    [Fact]
    public void GripAndTitleDragResizeAndMoveTheMenu()
    {
        // 1400x950 at (24, 24): the grip's centre moves to 1182,832 window-local (size = mouse + 10); the title by (100, 50).
        var run = Play("key Backquote", "drag [◢] -200 -100", "drag 0 100 50");
        // Width = 1182 + 10 and Height = 832 + 10. X = 24 + 100 and Y = 24 + 50.
        foreach (var (key, value) in new[] { ("Width", "1192"), ("Height", "842"), ("X", "124"), ("Y", "74") })
            Assert.Equal(value, Cfg(run, "Menu", key));
    }

    [Fact]
    public void TitleDragRightAfterAnotherIsKept()
    {
        // The second drag ends within 0.5 s of the first one's save; it is saved on a later pass.
        var run = Play("key Backquote", "drag 0 100 50", "drag 0 100 50", "frames 40");
        // 24 + 2 × 100 = 224 and 24 + 2 × 50 = 124, so the second drag was not lost.
        Assert.Equal("224", Cfg(run, "Menu", "X"));
        Assert.Equal("124", Cfg(run, "Menu", "Y"));
    }
}
