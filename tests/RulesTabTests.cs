using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace LanviVan.Tests;

/// <summary>The Rules tab and the game-changing patches, each run from the start: clown extraction, shared
/// upgrades, upgrades on the map, caps, grenade chains, orbs, the token machine, grab reach, the other mods,
/// physics tuning, the stability guards and the frame-rate fixes.</summary>
public class RulesTabTests
{
    // The Rules tab's number and its controls, read from a listing of the same start.
    static readonly Lazy<(int Rules, StartRun Listing)> Tab = new(() =>
    {
        int rules = StartRun.Go("key Backquote\nmenu").Control("Rules");
        return (rules, StartRun.Go($"key Backquote\nclick {rules}\nmenu"));
    });
    static string OpenRules => $"key Backquote\nclick {Tab.Value.Rules}";
    static string Click(string text) => "click " + Tab.Value.Listing.Control(text);

    // The world with an extraction point pressed (so a clown is out), for `grab #` numbers.
    static readonly Lazy<string> Base = new(() => StartRun.Go("game ExtractionPoint 0 OnClick\nframes 2\nworld",
        cfg: "[Extraction]\nClownExtractionEnabled = true\n").Output);
    static int Grab(string name, int nth = 0) =>
        int.Parse(Regex.Matches(Base.Value, Regex.Escape(name) + @"[^\n]*grab #(\d+)")[nth].Groups[1].Value);

    static string Line(string world, string start) => world.Split('\n').First(l => l.TrimStart().StartsWith(start));
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;
    static float Num(string text, string pattern) => float.Parse(Regex.Match(text, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

    const string P2 = "76561198000000002", P3 = "76561198000000003";

    [Fact]
    public void ClownHoldsTheExtractionUntilGrabbedWithTheQuotaIn()
    {
        int clown = Grab("Manor Clown"), griffin = Grab("Griffin Statue");
        var run = StartRun.Go($"{OpenRules}\n{Click("Clown extraction")}\ngame ExtractionPoint 0 OnClick\nframes 2\n"
            + $"game PhysGrabObject {clown} GrabStartedRPC 1001\nframes 30\nworld\n"          // grabbed while short
            + "game PhysGrabber 0 ReleaseObjectRPC false 0 -1 -1\n"
            + $"game PhysGrabObject {griffin} Teleport 20,0.5,0 0,0,0\nframes 60\nworld\n"    // the quota in, clown not held
            + $"game PhysGrabObject {clown} GrabStartedRPC 1001\nframes 150\nworld");
        var w = run.Worlds;
        Assert.Contains("Clown finish: spawned 'Valuable Manor Clown(Clone)'", run.Output);
        Assert.Contains("Manor Clown(Clone)  $0", w[0]);
        Assert.Contains("Extraction Point A  view 3  Active  haul $0/$2000", w[0]);
        Assert.Contains("Extraction Point A  view 3  Active  haul $7190/$2000", w[1]);
        Assert.Contains("Clown grabbed with enough value (7190/2000) — finishing extraction 3.", run.Output);
        Assert.Contains("Extraction Point A  view 3  Success", w[2]);
        Assert.Contains("extracted: $7190", w[2]);
        Assert.DoesNotContain("Manor Clown", w[2]);
        Assert.DoesNotContain("clown trap went off", run.Output);
    }

    [Fact]
    public void ClownSpotButtonsPlaceAutomaticallyUseTheDefaultAndSaveWhereItStands()
    {
        var run = StartRun.Go($"{OpenRules}\n{Click("Clown extraction")}\n{Click("Clown locked")}\ngame ExtractionPoint 0 OnClick\nframes 2\n"
            + $"{Click("Place automatically")}\nmenu\n{Click("Default")}\nmenu\n"
            + $"game PhysGrabObject {Grab("Manor Clown")} Teleport 22,0,3 0,0,0\nframes 10\n{Click("Save where it is now")}\nmenu");
        var spots = Regex.Matches(run.Output, @"Now using: (.*?)\. The spot").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(new[] { "placed automatically", "the default spot", "your spot (2.00, 0.00, 3.00)" }, spots.Skip(spots.Length - 3));
        Assert.Contains("Clown spot saved: pos (2.00, 0.00, 3.00)", run.Output);
        foreach (string kv in new[] { "ClownSpotSaved = true", "ClownSpotX = 2\n", "ClownSpotY = 0\n", "ClownSpotZ = 3\n", "ClownLocked = false" })
            Assert.Contains(kv, run.Cfg);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SharedUpgradesRepeatForEveryoneAndRaiseALateJoiner(bool shared)
    {
        var run = StartRun.Go((shared ? $"{OpenRules}\n{Click("Shared upgrades")}\n" : "")
            + $"game PunManager 0 UpgradePlayerHealth {P2} 2\ngame PunManager 0 UpgradePlayerGrabRange {P3} 1\nframes 60\n"
            + "game NetworkManager 0 PlayerJoin Late\nframes 300\nworld");
        string w = run.Worlds[0];
        Assert.Contains("Late  actor 4", w);
        if (shared)
        {
            Assert.Equal(4, Count(w, "upgrades: Health=2 Range=1"));
            Assert.Contains($"Shared 'Health' +2 from {P2} to 2 other player(s).", run.Output);
            Assert.Contains("Late-join catch-up for 76561198000000004: synced 2 upgrade type(s).", run.Output);
        }
        else
        {
            Assert.Equal(1, Count(w, "upgrades: Health=2\n"));
            Assert.Equal(1, Count(w, "upgrades: Range=1\n"));
            Assert.DoesNotContain("Late-join", run.Output);
        }
    }

    [Fact]
    public void UpgradesOnTheMapAppearAtLevelPointsAndScatterAddsMore()
    {
        var run = StartRun.Go($"{OpenRules}\n{Click("Upgrades on the map")}\nframes 2\nworld\n{Click("Scatter some now")}\nframes 2\nworld",
            cfg: "[Upgrades]\nMapUpgradesRandom = false\nMapUpgradesCount = 2\n");
        var w = run.Worlds;
        Assert.Equal(2, Count(run.Output, "Map upgrades: spawned 2 upgrade item(s) into the level."));
        Assert.Equal(new[] { 2, 4 }, w.Select(x => Count(x, "Item Upgrade ")));
        var levelPoints = new[] { "(10.00, 1.00, 10.00)", "(-10.00, 1.00, 10.00)", "(15.00, 1.00, 25.00)", "(-15.00, 1.00, 25.00)", "(5.00, 1.00, 40.00)", "(-5.00, 1.00, 40.00)" };
        foreach (string l in w[1].Split('\n').Where(l => l.Contains("Item Upgrade ")))
            Assert.Contains(levelPoints, p => l.Contains("at " + p));
        Assert.DoesNotContain("Map Player Count", w[1]);   // excluded by default
    }

    [Fact]
    public void MapUpgradesSkipTypesEveryoneHasAtTheirCap()
    {
        string caps = string.Join(", ", "Health Stamina ExtraJump Launch TumbleClimb TumbleWings Speed CrouchRest Strength Throw Range DeathHeadBattery"
            .Split(' ').Select(n => n + ":0"));
        var run = StartRun.Go("frames 2", cfg: $"[Upgrades]\nMapUpgradesEnabled = true\n[UpgradeCaps]\nEnabled = true\nLimits = {caps}\n");
        Assert.Contains("Map upgrades: spawned 0 upgrade item(s) into the level.", run.Output);
    }

    [Fact]
    public void UpgradeCapsSetALevelOverTheCapBack()
    {
        var run = StartRun.Go($"{OpenRules}\n{Click("Upgrade caps")}\ngame PunManager 0 UpgradePlayerSprintSpeed {P2} 7\nframes 120\nworld");
        Assert.Contains("Capped Player 2's Speed: 7 -> 5.", run.Output);
        Assert.Contains("upgrades: Speed=5\n", run.Worlds[0]);
    }

    [Fact]
    public void UpgradeCapLimitsIgnoreCaseBadPartsAndNegativeCaps()
    {
        var run = StartRun.Go($"game PunManager 0 UpgradePlayerHealth {P2} 5\ngame PunManager 0 UpgradePlayerSprintSpeed {P2} 7\n"
            + $"game PunManager 0 UpgradePlayerEnergy {P2} 4\nframes 120\nworld",
            cfg: "[UpgradeCaps]\nEnabled = true\nLimits = health:3, Speed, Health:x, Stamina:-1\n");
        Assert.Contains("upgrades: Health=3 Stamina=4 Speed=7\n", run.Worlds[0]);
        Assert.Single(run.Lines("Capped "));
    }

    [Theory]
    [InlineData(true, false, 2)]
    [InlineData(false, false, 1)]
    [InlineData(true, true, 1)]    // the other grenade moved out of the chain radius
    public void AGrenadeGoingOffLightsTheGrenadesNearIt(bool chain, bool far, int explosions)
    {
        var run = StartRun.Go((far ? $"game PhysGrabObject {Grab("Item Grenade Explosive", 1)} Teleport 10,0.3,1 0,0,0\n" : "")
            + "game ItemGrenade 0 TickStart\nframes 182\nworld\nframes 40", cfg: $"[Grenades]\nChainReaction = {chain}\n");
        Assert.Equal(explosions, Count(run.Output, "' exploded."));
        Assert.Equal(explosions == 2, run.Worlds[0].Contains("Item Grenade Explosive  lit"));
    }

    [Theory]
    [InlineData(false, "gnome=Medium", "Small", 1)]
    [InlineData(true, "gnome=Medium", "Medium", 2)]
    [InlineData(true, "gnome = big, gno = small", "Big", 2)]   // first match wins
    public void EveryKillDropsAnOrbOfTheConfiguredSize(bool always, string sizes, string orb, int drops)
    {
        const string kill = "game EnemyHealth 0 Hurt 1000 0,1,0\n";
        var run = StartRun.Go(kill + "game EnemyParent 0 DespawnedTimerSet 0.1 true\nframes 20\n" + kill + "frames 2",
            cfg: $"[Orbs]\nAlwaysDropOrbs = {always}\nSizeOverrides = {sizes}\n");
        Assert.Equal(2, Count(run.Output, "'Enemy - Gnome' was killed."));
        Assert.Equal(drops, run.Lines("An orb (").Length);
        Assert.Equal(drops, Count(run.Output, $"An orb (Enemy Valuable {orb}) dropped"));
    }

    [Theory]
    [InlineData(1f)]
    [InlineData(3f)]
    public void TheTokenMachineRunsDownAtTheConfiguredSpeed(float speed)
    {
        var w = (StartRun.Go("game RunManager 0 ChangeLevel true false Normal\nframes 3\nworld\nframes 60\nworld",
            cfg: $"[Cosmetics]\nTokenSpeed = {speed.ToString(CultureInfo.InvariantCulture)}\n")).Worlds;
        const string timer = @"Cosmetic machine: next token in ([\d.]+) s";
        Assert.InRange(Num(w[0], timer) - Num(w[1], timer), speed - 0.15f, speed + 0.15f);
    }

    [Theory]
    [InlineData(true, 0, false)]
    [InlineData(true, 9, true)]     // 4 m + 9 Range upgrades + slack reaches 13.2 m
    [InlineData(false, 0, true)]
    public void HostOnlyReachReleasesAGrabFromTooFarAway(bool reach, int range, bool held)
    {
        var run = StartRun.Go((range > 0 ? $"game PunManager 0 UpgradePlayerGrabRange {P2} {range}\n" : "")
            + $"game PhysGrabObject {Grab("Griffin Statue")} GrabStartedRPC 2001\nframes 2\n"
            + $"game PhysGrabObject {Grab("Item Cart Medium")} GrabStartedRPC 3001\nframes 2\nworld",
            cfg: $"[Moderation]\nHostOnlyReach = {reach}\n");
        string w = run.Worlds[0];
        Assert.Equal(held, Line(w, "Valuable Wizard Griffin Statue").Contains(" held"));
        Assert.Contains(" held", Line(w, "Cart: "));   // a grab from near by stands
        Assert.Equal(!held, run.Output.Contains("[Photon] RPC ReleaseObjectRPC to actor 2"));
        Assert.Equal(!held, run.Output.Contains("HostOnlyReach: refused Player 2 a grab from 13.2 m (allowed 5.5 m)."));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OtherModsFollowTheRulesToggles(bool mods)
    {
        string toggle = Click("Guests can use GameTools");
        var run = StartRun.Go($"{OpenRules}\n{toggle}\nframes 70\nworld\n{toggle}\nframes 70\nworld", mods ? "host --players 3 --mods" : "host --players 3");
        var w = run.Worlds;
        Assert.Contains("Room properties: GT_ProhibitOthers=True", w[0]);
        Assert.Contains("Room properties: GT_ProhibitOthers=False", w[1]);
        Assert.Contains("GameToolsGuests = true", run.Cfg);
        Assert.DoesNotContain("Exception", run.Output);
        if (mods)
        {
            Assert.Contains("Guarding LateRepo.SpawnHook (host-only).", run.Output);
            Assert.Contains("patched: LateJoinPatch.SpawnHook", run.Output);
            Assert.Contains("[GameTools] Prohibit Others on.", run.Output);
            Assert.Contains("GameTools for guests: blocked (through GameTools' own Prohibit Others).", run.Output);
            Assert.Contains("GameTools for guests: allowed (through GameTools' own Prohibit Others).", run.Output);
        }
        else
        {
            Assert.Contains("LateRepo not present — no guard needed.", run.Output);
            Assert.DoesNotContain("LateJoinPatch", run.Output);
            Assert.Contains("GameTools for guests: blocked.", run.Output);
            Assert.Contains("GameTools for guests: allowed.", run.Output);
        }
    }

    /// <summary>LateRepo (--mods) puts its hook around every player spawn: a join on the host, a level change on a
    /// guest. With LateRepoHostOnly the guard keeps it to the host; the guest spawns without it.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LateRepoHostOnlyKeepsTheSpawnHookToTheHost(bool hostOnly)
    {
        int port = StartRun.FreePort();
        string cfg = $"[Compatibility]\nLateRepoHostOnly = {hostOnly.ToString().ToLowerInvariant()}\n";
        var host = Task.Run(() => StartRun.Go("until Secure session with Guest\ngame NetworkManager 0 PlayerJoin Dave\nuntil Guest (actor 3) left the room",
            $"host --players 2 --mods --port {port}", cfg));
        var guest = StartRun.Go("until Secure channel\ngame RunManager 0 ChangeLevel false false Normal\nframes 5", $"guest --mods --port {port}", cfg);
        Assert.DoesNotContain("until: no", host.Result.Output + guest.Output);
        Assert.Contains("[LateRepo] SpawnHook spawns Player - Dave.", host.Result.Output);
        Assert.Contains("[Game] Level 'Level - Shop' generated.", guest.Output);
        Assert.Equal(!hostOnly, guest.Output.Contains("[LateRepo] SpawnHook spawns Player - Host."));
    }

    [Fact]
    public void PhysicsTuningSetsAndRestoresTheGlobalsAndSleepsFarIdleBodies()
    {
        var run = StartRun.Go($"{OpenRules}\n{Click("Physics tuning")}\nframes 70\nworld\n{Click("Sleep distant objects")}\nframes 70\nworld\n"
            + $"{Click("Physics tuning")}\nframes 70\nworld", cfg: "[Physics]\nTickRate = 25\n");
        var w = run.Worlds;
        Assert.Contains("[LanviVan/PHYS] baseline sleep=0.005 maxDelta=0.33333334 fixed=0.02 solver=6/1", run.Output);
        Assert.Contains("sleep 0.03  max delta 0.1  fixed 0.04  solver 4/1  bodies asleep 0", Line(w[0], "Engine:"));
        int slept = (int)Num(run.Output, @"\[LanviVan/PHYS\] slept (\d+) distant idle object");
        Assert.True(slept > 0);
        Assert.Contains("bodies asleep " + slept, Line(w[1], "Engine:"));
        Assert.Contains("[LanviVan/PHYS] restored vanilla physics settings.", run.Output);
        Assert.Contains("sleep 0.005  max delta 0.333  fixed 0.02  solver 6/1", Line(w[2], "Engine:"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StabilityGuardsSkipBrokenCallsHoldTheMapInMenusAndRunInBackground(bool guards)
    {
        var run = StartRun.Go("game PlayerEyes 0 LookAtTransform\ngame PlayerAvatar 0 Unlink\nframes 3\ngame Inventory 0 GetSpotByIndex 7\n"
            + "game MenuManager 0 PageOpen Pause\nkey Tab\ngame MenuManager 0 PageCloseAll\nframes 70\nworld",
            cfg: guards ? null : "[Compatibility]\nGuardPlayerEyes = false\nRunInBackground = false\n[Menu]\nBlockMapInMenu = false\n");
        string w = run.Worlds[0];
        Assert.Contains("[start] Inventory#0.GetSpotByIndex -> done", run.Output);   // index 7 of 3 slots
        Assert.Contains("Map tool: up " + (guards ? 0 : 1) + " frame(s)", w);
        Assert.Contains("run in background " + (guards ? "on" : "off"), Line(w, "Engine:"));
        foreach (string broken in new[] { "PlayerEyes.LookAtTransform", "EnvironmentDirector.AmbientLightLogic", "ItemUpgradePlayerTumbleWingsLogic.FixedUpdate" })
            Assert.Equal(!guards, run.Output.Contains("   at " + broken));
        Assert.Equal(!guards, run.Output.Contains("NullReferenceException"));
        Assert.Equal(guards, run.Output.Contains("No player avatar to read a room from"));
    }

    [Theory]
    [InlineData(true, "-180.0", "410.6", "204.91")]
    [InlineData(false, "-176.7", "9999.6", "4999.38")]
    public void FrameRateFixesBoundTheUpgradeLoopsAndTheAimStep(bool fixes, string yaw, string climb, string recharge)
    {
        const string me = "76561198000000001";
        var run = StartRun.Go($"game PunManager 0 UpgradePlayerTumbleClimb {me} 100000\ngame PunManager 0 UpgradeDeathHeadBattery {me} 100000\n"
            + "game PhysGrabber 0 ClimbPhysLogic\ngame SpectateCamera 0 HeadEnergyLogic\n"
            + "game PlayerAvatar 0 SpawnRPC -1,0,-1 0,180,0 false\nframes 1 0.001\nworld",   // a half turn, then a frame at 1000 fps
            cfg: $"[Performance]\nCapUpgradeLoops = {fixes}\nSteadyAimAtHighFps = {fixes}\n");
        Assert.DoesNotContain("Upgrade loop cap: no read", run.Output);
        Assert.DoesNotContain("Steady aim: expected", run.Output);
        Assert.Contains($"aim yaw {yaw}  climb strength {climb}  head recharge {recharge}", run.Worlds[0]);
    }
}
