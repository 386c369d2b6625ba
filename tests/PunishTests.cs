using System.Globalization;
using Xunit;
namespace LanviVan.Tests;

/// <summary>The punishments on the player cards, clicked in the started plug-in's menu.</summary>
public class PunishTests
{
    const string Open = "frames 120\nkey Backquote\n", P2 = "▾ Player 2", Host = "▾ ★ Host";

    /// <summary>A control's number once `script` has run (a quick run of its own).</summary>
    static int Find(string script, string text, string after = "   0 Window") => StartRun.Go(script + "menu").Control(text, after);

    /// <summary>Each `world` dump's line for a player.</summary>
    static string[] Dumps(StartRun run, string name = "Player 2") => run.Output.Split('\n').Where(l => l.StartsWith($"  {name}  actor")).ToArray();

    static float[] Pos(string dump)
    {
        string at = dump.Substring(dump.IndexOf(" at (") + 5);
        return at.Substring(0, at.IndexOf(')')).Split(", ").Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    }

    static float Flat(float[] a, float[] b) => MathF.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[2] - b[2]) * (a[2] - b[2]));

    [Fact]
    public void KillKillsAPlayerEvenAGodOne()
    {
        string god = Open + $"click {Find(Open, "God", P2)}\nframes 2\n";
        var menu = StartRun.Go(god + "menu");
        // Player 3's card comes after Player 2's, so killing them first leaves Player 2's Kill where it was.
        var run = StartRun.Go(god + $"click {menu.Control("Kill", "▾ Player 3")}\nframes 2\nclick {menu.Control("Kill", P2)}\nframes 2\nworld\nmenu");
        Assert.Contains("Killed Player 3.", run.Output);
        Assert.Contains("  DEAD", Dumps(run, "Player 3").Single());
        Assert.Contains("[Game] Player 2 died.", run.Output);   // godmode is lifted for the kill...
        Assert.Contains("Button  God (top-up)", run.Output);   // ...and put back after it
    }

    [Fact]
    public void KillLoopKillsAndRevivesEachIntervalUntilStopped()
    {
        int loop = Find(Open, "Kill loop", P2), stop = Find(Open, "Stop kill loops");
        // Interval 1 s: nothing in the first second, then died (1 s), revived (2 s), died (3 s); then stopped.
        var run = StartRun.Go(Open + $"click {loop}\nframes 50\nworld\nframes 150\nworld\nclick {stop}\nframes 300\nworld",
            cfg: "[Moderation]\nKillReviveInterval = 1\n");
        Assert.Contains("Kill/revive loop started on Player 2.", run.Output);
        Assert.Contains("Stopped all kill/revive loops.", run.Output);
        string[] dumps = Dumps(run);
        Assert.Equal(("alive", "DEAD", "DEAD"), (dumps[0].Contains("  alive") ? "alive" : "DEAD", dumps[1].Contains("  DEAD") ? "DEAD" : "alive", dumps[2].Contains("  DEAD") ? "DEAD" : "alive"));
        Assert.Equal((2, 1), (run.Lines("[Game] Player 2 died.").Length, run.Lines("[Game] Player 2 revived.").Length));
        Assert.Empty(run.Lines("[Game] Player 3 died."));
    }

    [Fact]
    public void ForceCrouchPinsCrouchingAndNoCrouchUndoesIt()
    {
        // The host runs the plug-in, so its own card shows the pin; a guest's lock goes out as event 196.
        string forced = Open + $"click {Find(Open, "Force crouch", Host)}\nframes 3\nworld\n";
        var run = StartRun.Go(forced + $"click {Find(forced, "No crouch", Host)}\nframes 3\nworld\nclick {Find(forced, "Force crouch", P2)}\nframes 2");
        Assert.Equal(new[] { true, false }, Dumps(run, "Host").Select(l => l.Contains("  crouching")));
        Assert.Contains("Host is stuck crouching.", run.Output);
        Assert.Contains("Host can no longer be put into a crouch.", run.Output);
        Assert.Contains("Player 2 is stuck crouching.", run.Output);
    }

    [Fact]
    public void NoTumbleRefusesHitTumblesOfThatPlayerOnly()
    {
        // PlayerTumble 1 is Player 2's, 2 is Player 3's; the last argument says whether it is the player's own input.
        var run = StartRun.Go(Open + $"click {Find(Open, "No tumble", P2)}\nframes 2\n"
            + "game PlayerTumble 1 TumbleRequest true false\ngame PlayerTumble 2 TumbleRequest true false\nframes 2\nworld\n"
            + "game PlayerTumble 1 TumbleRequest true true\nframes 2\nworld");
        Assert.Contains("Player 2 can no longer be tumbled by hits.", run.Output);
        Assert.Equal(new[] { false, true }, Dumps(run).Select(l => l.Contains("  tumbling")));
        Assert.Contains("  tumbling", Dumps(run, "Player 3")[0]);
    }

    [Fact]
    public void BanishHoldsThePlayerFarUpAndReleaseReturnsThemToTheTruck()
    {
        string banished = Open + $"click {Find(Open, "Banish", P2)}\nframes 30\nworld\n";
        // Walked off, put back; a new level, a new spot; then released to the truck at (0, 0, 0).
        var run = StartRun.Go(banished + "game PlayerAvatar 1 SpawnRPC 5,0,5\nframes 60\nworld\n"
            + "game RunManager 0 ChangeLevel false false RunLevel\nframes 120\nworld\n"
            + $"click {Find(banished, "Release 1 banished")}\nframes 30\nworld");
        var at = Dumps(run).Select(Pos).ToArray();
        float[] truck = { 0f, 0f, 0f };
        foreach (var spot in at.Take(3))
        {
            Assert.InRange(spot[1], 249f, 252f);
            Assert.InRange(Flat(spot, truck), 600f, 900f);
        }
        Assert.Equal(at[0], at[1]);
        Assert.InRange(Flat(at[3], truck) + MathF.Abs(at[3][1] - 0.4f), 0f, 0.01f);
        Assert.Contains("Released 1 banished player(s).", run.Output);
    }

    [Fact]
    public void TowStepsThePlayerToJustAheadOfTheHostUntilStopped()
    {
        string start = "game PlayerAvatar 1 SpawnRPC 30,0,0\n" + Open;
        int tow = Find(start, "Tow", P2);
        var run = StartRun.Go(start + $"click {tow}\n" + string.Concat(Enumerable.Repeat("frames 1\nworld\n", 30)) + "frames 300\nworld\n"
            + $"click {tow}\ngame PlayerAvatar 1 SpawnRPC 10,0,10\nframes 60\nworld", cfg: "[Moderation]\nTowStep = 1\n");
        var at = Dumps(run).Select(Pos).ToArray();
        var steps = at.Take(30).Zip(at.Skip(1).Take(29), (a, b) => MathF.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]))).ToArray();
        Assert.InRange(steps.Max(), 0.99f, 1.01f);   // at most TowStep a tick
        Assert.InRange(Flat(at[30], Pos(Dumps(run, "Host")[30])), 2.45f, 2.55f);
        Assert.Contains("Stopped towing Player 2.", run.Output);
        Assert.Equal(new[] { 10f, 0f, 10f }, at[31]);
    }
}
