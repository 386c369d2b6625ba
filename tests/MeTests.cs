/*
 * Drives the started plug-in with StartRun scripts of key presses, clicks, typed text and game
 * calls, then checks its log output, world dumps and saved cfg for the player-character features.
 * Control numbers are never written in: MeTab runs the start once to find the Me tab, then again
 * with that tab open to list its controls, and C looks a label up in that listing. Line, Self and
 * HostY pick lines out of a world dump, and Vec reads a labelled (x, y, z) triple from such a
 * line. Each script starts a new run, so tests share only the lazily computed tab listing and gun
 * grab number.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace LanviVan.Tests;

/// <summary>The player's own character: fly/noclip, one-shot, the boomstick, cash and level, looks,
/// the perf overlay and logging, the fourth slot — each run from the start.</summary>
public class MeTests
{
    // The Me tab's number and its controls, read from a listing of the same start.
    static readonly Lazy<(int Me, StartRun Listing)> MeTab = new(() =>
    {
        // Listing the open menu gives the Me tab's control number. The second run clicks it and
        // lists again. Both runs happen once, on first use of MeTab.
        int me = StartRun.Go("key Backquote\nmenu").Control("Me");
        return (me, StartRun.Go($"key Backquote\nclick {me}\nmenu"));
    });
    /// <summary>
    /// Prefix that opens the menu on the Me tab. Every script that uses C must start with it, so
    /// that the listed numbers match the controls on screen.
    /// </summary>
    static string OpenMe => $"key Backquote\nclick {MeTab.Value.Me}";
    /// <summary>
    /// The offset reaches a control beside a labelled one. For example, C("Cash $K", 1) is the text
    /// field just after the "Cash $K" label.
    /// </summary>
    static int C(string text, int offset = 0) => MeTab.Value.Listing.Control(text) + offset;

    // The spawned boomstick's `grab #`, for moving it next to the gnome.
    static readonly Lazy<int> GunGrab = new(() => int.Parse(Regex.Match(
        StartRun.Go($"{OpenMe}\nclick {C("Spawn one-shot gun")}\nworld").Output, @"BOOMSTICK.*grab #(\d+)").Groups[1].Value));
    /// <summary>
    /// Moves the spawned gun to 15,1,20 beside the gnome, fires it and dumps the world. The grab
    /// number comes from a separate spawn run, so this relies on a spawn getting the same number in
    /// every run.
    /// </summary>
    static string ShootGnome => $"game PhysGrabObject {GunGrab.Value} Teleport 15,1,20\ngame ItemGun 1 ShootBulletRPC\nworld";

    /// <summary>
    /// First throws when no line starts with the text, which fails the calling test.
    /// </summary>
    static string Line(string world, string start) => world.Split('\n').First(l => l.TrimStart().StartsWith(start));
    static float[] Vec(string line, string label)
    {
        // Matches the label followed by three signed decimals in parentheses. " at (0.00, -600.00,
        // 0.00)" gives 0, -600, 0. The label is escaped so that its spaces and brackets match
        // literally.
        var m = Regex.Match(line, Regex.Escape(label) + @"\((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
        Assert.True(m.Success, label + " in " + line);
        // Parsing with the invariant culture reads the decimal point the same way on any machine
        // locale.
        return Enumerable.Range(1, 3).Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
    }
    static string Self(string world) => Line(world, "self:");
    /// <summary>
    /// The host actor's height: the y of the triple after " at " on its line.
    /// </summary>
    static float HostY(string world) => Vec(Line(world, "Host  actor"), " at ")[1];

    [Fact]
    public void FlyAndNoclipHotkeysDropGravityMoveAtSpeedAndRestore()
    {
        // F7 turns flight on and three Space presses lift the host. F8 turns noclip on, then off.
        // The second F7 ends flight, after which Space must not lift. The cfg sets the speed to
        // 25.
        var run = StartRun.Go("key F7\nkey Space\nkey Space\nkey Space\nworld\nkey F8\nworld\nkey F8\nkey F7\nkey Space\nworld",
            cfg: "[Flight]\nSpeed = 25\n");
        var w = run.Worlds;
        Assert.Contains("Flight: ON", run.Output);
        Assert.Contains("gravity off 0", Self(w[0]));
        float y = HostY(w[0]);   // whole physics steps of 25 m/s × 0.02 s
        // Each physics step moves 25 × 0.02 = 0.5 m, so the rise must be a whole multiple of 0.5.
        // A rise of 1.5 gives 3.0 and passes, while 1.2 gives 2.4 and fails.
        Assert.True(y > 0f && Math.Abs(y / 0.5f - MathF.Round(y / 0.5f)) < 0.01f, "rose " + y);
        // The pattern [1-9]\d* rejects a logged count of zero colliders.
        Assert.Matches(@"Noclip: disabled [1-9]\d* player collider\(s\)", run.Output);
        Assert.Matches(@"colliders off [1-9]", Self(w[1]));
        // Once flight and noclip are both off, gravity is back at 30 and no collider stays
        // disabled.
        Assert.Contains("gravity on 30  colliders off 0", Self(w[2]));
        Assert.Equal(HostY(w[1]), HostY(w[2]));   // Space no longer lifts
    }

    [Fact]
    public void NoclipOffWhileFlyingTurnsCollidersBackOnAndKeepsFlying()
    {
        // Flight is still on after noclip goes on and off again, so gravity stays 0 while the
        // disabled-collider count returns to 0.
        var w = StartRun.Go("key F7\nkey F8\nkey F8\nworld").Worlds;
        Assert.Contains("gravity off 0  colliders off 0", Self(w[0]));
    }

    [Fact]
    public void OneShotHotkeyMakesAHitKillAndOffRestoresDamage()
    {
        // With one-shot on, Hurt 5 kills enemy 1. After the second F10, the same Hurt 5 on enemy 0
        // only takes the gnome from 20 to 15.
        var run = StartRun.Go("key F10\ngame EnemyHealth 1 Hurt 5\nkey F10\ngame EnemyHealth 0 Hurt 5\nworld");
        Assert.Contains("One-shot: ON. Any hit kills.", run.Output);
        Assert.Contains("'Enemy - Robe' was killed.", run.Output);
        var w = run.Worlds[0];
        Assert.Contains("hp 0/300", Line(w, "Enemy - Robe"));
        Assert.Contains("hp 15/20  spawned", Line(w, "Enemy - Gnome"));
    }

    [Fact]
    public void BoomstickFromMeIsRenamedKillsWithItsShotAndKeepsItsBattery()
    {
        // F10 turns the global one-shot back off, so the gun's own power does the kill.
        var run = StartRun.Go($"{OpenMe}\nclick {C("Spawn one-shot gun")}\nkey F10\n{ShootGnome}");
        // The gun's own rule kills the gnome even with the global toggle off, and the shot leaves
        // its battery at 100.
        Assert.Contains("Spawned 'BOOMSTICK'. One-shot is ON.", run.Output);
        Assert.Contains("One-shot: OFF.", run.Output);
        Assert.Contains("'Enemy - Gnome' was killed.", run.Output);
        Assert.Contains("LanviVan BOOMSTICK  battery 100", run.Worlds[0]);
    }

    [Theory]
    [InlineData("BoomstickOneShot = false", "hp 10/20", "battery 100")]
    [InlineData("BoomstickNoEnergy = false", "hp 0/20", "battery 90")]
    public void BoomstickRulesOffLeaveAPlainShotOrDrainTheBattery(string rule, string gnome, string battery)
    {
        // Each row turns off one gun rule. Without one-shot, the shot takes the gnome from 20 to
        // 10. Without no-energy, the gnome still dies but the battery drops from 100 to 90.
        var run = StartRun.Go($"{OpenMe}\nclick {C("Spawn one-shot gun")}\nkey F10\n{ShootGnome}", cfg: "[Gun]\n" + rule + "\n");
        var w = run.Worlds[0];
        Assert.Contains(gnome, Line(w, "Enemy - Gnome"));
        Assert.Contains("LanviVan BOOMSTICK  " + battery, w);
    }

    [Fact]
    public void SpawnGunWithNoMatchingItemSaysSo()
    {
        // A GunItemName that matches no item logs a message and spawns no gun.
        var run = StartRun.Go($"{OpenMe}\nclick {C("Spawn one-shot gun")}\nworld", cfg: "[Gun]\nGunItemName = zzz\n");
        Assert.Contains("No item matching 'zzz'", run.Output);
        Assert.DoesNotContain("BOOMSTICK", run.Worlds[0]);
    }

    [Fact]
    public void CashPastTheIntCeilingIsHeldAndShownTimesTenAndLevelJump()
    {
        // 5000000000 is past int.MaxValue (2147483647). The cash field is the control after "Cash
        // $K" and the level field the one before "Go to level". The frames let each change reach
        // the world before the dump.
        var run = StartRun.Go($"{OpenMe}\ntype {C("Cash $K", 1)} 5000000000\nclick {C("Set cash")}\nframes 2\nworld\n"
            + $"click {C("×10")}\nframes 2\nworld\ntype {C("Go to level", -1)} 3\nclick {C("Go to level")}\nframes 5\nworld");
        var w = run.Worlds;
        Assert.Contains("Balance set to $5,000,000,000K.", run.Output);
        // The game-side currency is pinned at 2147483647, while the HUD shows the full value held
        // beyond it.
        Assert.Contains("currency: $2147483647K  extracted: $0  hud $5,000,000,000K", w[0]);
        // ×10 multiplies the held value, 5,000,000,000 to 50,000,000,000, which no int can hold.
        Assert.Contains("hud $50,000,000,000K", w[1]);
        Assert.Contains("Jumping to level 3.", run.Output);
        // The first line of the third dump names the level, and after the jump it must not be
        // "Level - Wizard".
        Assert.DoesNotContain("Level - Wizard", w[2].Split('\n')[0]);
    }

    [Fact]
    public void CashWithoutBeyondIntGoesThroughTheDebugCommandCappedAtTheInt()
    {
        // With BeyondInt off, the value goes through the game's own command, so currency and HUD
        // both stop at 2147483647.
        var run = StartRun.Go($"{OpenMe}\ntype {C("Cash $K", 1)} 5000000000\nclick {C("Set cash")}\nframes 2\nworld", cfg: "[Money]\nBeyondInt = false\n");
        Assert.Contains("Cash set to 2147483647.", run.Output);
        Assert.Contains("currency: $2147483647K  extracted: $0  hud $2147483647K", run.Worlds[0]);
    }

    [Fact]
    public void WealthCarriesTheGamesEarningsPastThePinAndANewRunForgetsIt()
    {
        // After cash is set to 5,000,000,000, the script sets a haul goal, activates the
        // extraction point and moves object 11 onto it. The 200 frames let the extraction finish.
        // RunStartStats then starts a new run.
        var run = StartRun.Go($"{OpenMe}\ntype {C("Cash $K", 1)} 5000000000\nclick {C("Set cash")}\nkey Backquote\n"
            + "game ExtractionPoint 0 HaulGoalSet 100\ngame ExtractionPoint 0 StateSet Active\n"
            + "game PhysGrabObject 11 Teleport 20,1,0\nframes 200\nworld\ngame StatsManager 0 RunStartStats\nframes 2\nworld");
        var w = run.Worlds;
        var earned = Regex.Match(run.Output, @"Extracted \$(\d+)").Groups[1].Value;
        // Earnings are logged in dollars, while the HUD counts thousands. Extracting 12000 adds
        // 12, so the HUD reads $5,000,000,012K. Integer division drops any remainder under 1000.
        Assert.Contains("hud $" + (5000000000L + long.Parse(earned) / 1000).ToString("N0", CultureInfo.InvariantCulture) + "K", w[0]);
        // The new run drops the held amount, so currency and HUD both return to $0K.
        Assert.Contains("currency: $0K  extracted: $0  hud $0K", w[1]);
    }

    [Fact]
    public void LooksFromMeMoveTheCameraColourTheTorchShowWingsAndSendThePose()
    {
        // Eyes +2 and Torch +3 click controls beside those labels. Only the red eyes and the torch
        // colour asserted below show which options they are.
        var run = StartRun.Go($"{OpenMe}\nclick {C("Third person")}\nclick {C("Wings always showing")}\nclick {C("Eyes", 2)}\n"
            + $"click {C("Spin Y")}\nclick {C("Torch", 3)}\nframes 30\nworld");
        var w = run.Worlds[0];
        string self = Self(w);
        float[] cam = Vec(self, "camera "), at = Vec(Line(w, "Host  actor"), " at ");
        // Third person puts the camera more than 2 behind the host (smaller z) and more than 1.6
        // above it.
        Assert.True(cam[2] < at[2] - 2f && cam[1] > at[1] + 1.6f, self);
        Assert.Contains("eyes Red", Line(w, "Host  actor"));
        Assert.Contains("torch RGBA(1.000, 0.250, 0.200", self);
        Assert.Contains("wings shown", self);
        // Spin Y shows as a y rotation above 1 in the sent pose, after 30 frames of spinning.
        Assert.True(Vec(self, "sent rotation ")[1] > 1f, self);
        // The third-person choice is saved to the cfg.
        Assert.Contains("ThirdPerson = true", run.Cfg);
    }

    [Fact]
    public void FreezeHoldsThePoseAndOffAndDefaultHandBackTheGamesOwn()
    {
        // The cfg starts a Y spin with a red torch. The pose is frozen after 20 frames, then
        // checked again 20 frames later. Off and Default then hand the pose and torch back.
        var run = StartRun.Go($"{OpenMe}\nframes 20\nclick {C("Freeze pose")}\nframes 10\nworld\nframes 20\nworld\n"
            + $"click {C("Off")}\nclick {C("Default")}\nframes 10\nworld", cfg: "[Visuals]\nSpinMode = Spin Y\nFlashlightColor = Red\n");
        var w = run.Worlds;
        float frozen = Vec(Self(w[0]), "sent rotation ")[1];
        Assert.True(frozen > 1f);
        // Both dumps must show the same y rotation while frozen.
        Assert.Equal(frozen, Vec(Self(w[1]), "sent rotation ")[1]);
        // Replace folds "-0.00" into "0.00", because a zero float can print with a minus sign.
        Assert.Contains("torch RGBA(1.000, 1.000, 1.000, 1.000)  wings hidden  sent rotation (0.00, 0.00, 0.00)", Self(w[2]).Replace("-0.00", "0.00"));
    }

    [Fact]
    public void PerfOverlayLoggingSnapshotAndTimingHarness()
    {
        // With logging every 3 s, 400 frames must produce at least three fps lines. The snapshot
        // button and the F3 overlay are used in the same run.
        var run = StartRun.Go($"{OpenMe}\nclick {C("Write a perf snapshot")}\nkey Backquote\nkey F3\nmenu\nframes 400",
            cfg: "[Performance]\nLogging = true\nLogInterval = 3\nTimingHarness = true\n");
        Assert.Matches(@"0 Label  Performance   \d+ fps", run.Output);
        Assert.True(run.Lines("[LanviVan/PERF] fps=").Length >= 3);
        Assert.Contains("| SUSPECT: healthy", run.Output);
        Assert.Contains("Perf snapshot logged: healthy", run.Output);
        Assert.Contains("[LanviVan/TIMING] boot: Awake total", run.Output);
        // The timing window runs for 5.x seconds and reports a frame count, RuntimeUpdate, and
        // scheduler microseconds per frame.
        Assert.Matches(@"\[LanviVan/TIMING\] window=5\.\ds frames=\d+ \| RuntimeUpdate .* \| sched us/f=[\d.]+ \S+=", run.Output);
    }

    [Fact]
    public void WithoutTheSettingsThereIsNoPerfOrTimingLogAndNoOverlay()
    {
        // Same 400 frames as above but with default settings, which must log and draw nothing for
        // performance.
        var run = StartRun.Go("menu\nframes 400");
        Assert.Empty(run.Lines("[LanviVan/PERF]"));
        Assert.Empty(run.Lines("[LanviVan/TIMING]"));
        Assert.DoesNotContain("Label  Performance", run.Output);
    }

    [Fact]
    public void FourthSlotKeyParksTheSlotThreeItemAndSwapsItBack()
    {
        // The game call puts the handgun in slot 3, as the dump shows. The 40 frames between the
        // two taps take the second one past the 0.6 s repeat guard.
        var run = StartRun.Go("game ItemEquippable 1 RequestEquip 2 1001\nkey Digit4\nworld\nframes 40\nkey Digit4\nworld",
            cfg: "[Inventory]\nFourthSlot = true\n");
        var w = run.Worlds;
        Assert.Contains("Fourth slot swap — now holding 'nothing', stashed 'Item Gun Handgun'.", run.Output);
        // The stashed item is moved to y = -600, out of play, and the second swap brings it back
        // from there.
        Assert.Contains("at (0.00, -600.00, 0.00)", Line(w[0], "Item Gun Handgun"));
        Assert.Contains("3: empty", w[0]);
        Assert.Contains("Fourth slot swap — now holding 'Item Gun Handgun', stashed 'nothing'.", run.Output);
        Assert.Contains("3: Item Gun Handgun", w[1]);
        Assert.DoesNotContain("-600", Line(w[1], "Item Gun Handgun"));
    }

    [Theory]
    [InlineData("key Digit4\nkey Digit4", true, 1)]      // a second tap inside 0.6 s is ignored
    [InlineData("key Backquote\nkey Digit4", true, 0)]   // not while the menu is open
    [InlineData("key Digit4", false, 0)]                 // not without Inventory/FourthSlot
    public void FourthSlotSwapsOnlyOnADeliberateTapWithTheSettingAndMenuClosed(string keys, bool on, int swaps)
    {
        // The setting is written in lowercase as true or false, and the swap count is the number
        // of matching log lines.
        var run = StartRun.Go("game ItemEquippable 1 RequestEquip 2 1001\n" + keys, cfg: $"[Inventory]\nFourthSlot = {on.ToString().ToLower()}\n");
        Assert.Equal(swaps, run.Lines("Fourth slot swap").Length);
    }

    [Fact]
    public void FlyAndNoclipFromButtonsRestoreGravityAndColliders()
    {
        // A click lands in OnGUI, so the next physics step runs before Tick saves the gravity.
        var w = (StartRun.Go($"{OpenMe}\nclick {C("Fly")}\nframes 3\nclick {C("Fly")}\nframes 3\nworld\n"
            + $"click {C("Noclip  [F8]")}\nframes 3\nworld\nclick {C("Noclip  [F8]")}\nframes 3\nworld")).Worlds;
        // Fly on then off must hand gravity 30 back. Noclip from its button also sets gravity to 0
        // while colliders are off, and turning it off restores both.
        Assert.Contains("gravity on 30  colliders off 0", Self(w[0]));
        Assert.Matches(@"gravity off 0  colliders off [1-9]", Self(w[1]));
        Assert.Contains("gravity on 30  colliders off 0", Self(w[2]));
    }
}
