/*
 * Pins the pure rules for host takeover, the ban list file, view ID budgets and small gameplay
 * limits to exact results on fixed inputs. Only TakeoverPolicy keeps state, so its tests depend on
 * the order of Start, Evaluate, ForgetHost and Reset; everything else is static.
 */
using System.Collections.Generic;
using System.Linq;
using LanviVan.Rules;
using Xunit;
using KV = System.Collections.Generic.KeyValuePair<string, string>;

namespace LanviVan.Tests;

public class TakeoverPolicyTests
{
    /// <summary>
    /// True only for the listed actor numbers.
    /// </summary>
    private static Func<int, bool> Present(params int[] ids) => ids.Contains;

    /// <summary>
    /// After 2 hijacks while 1 is present, legitimacy stays with 1, so 1 returning is Reclaimed and
    /// 3 taking over is again a Hijack.
    /// </summary>
    [Fact]
    public void HijackThenReclaim_LegitimacyStays()
    {
        var p = new TakeoverPolicy();
        p.Start(1);
        Assert.Equal(TakeoverPolicy.Outcome.Steady, p.Evaluate(1, Present(1)));
        Assert.Equal(TakeoverPolicy.Outcome.Hijack, p.Evaluate(2, Present(1, 2)));
        Assert.Equal(1, p.LegitimateHost);
        Assert.Equal(TakeoverPolicy.Outcome.Reclaimed, p.Evaluate(1, Present(1, 2)));
        Assert.Equal(TakeoverPolicy.Outcome.Hijack, p.Evaluate(3, Present(1, 3)));
    }

    [Fact]
    public void DepartureIsJudgedAgainstWhoeverHeldAuthority()
    {
        var p = new TakeoverPolicy();
        p.Start(1);
        Assert.Equal(TakeoverPolicy.Outcome.Hijack, p.Evaluate(2, Present(1, 2)));
        // The hijacker (2) is the prior master now; 1 being present doesn't matter.
        Assert.Equal(TakeoverPolicy.Outcome.GenuineDeparture, p.Evaluate(3, Present(1, 3)));
        Assert.Equal(3, p.LegitimateHost);
    }

    /// <summary>
    /// Start(0) watches nothing. ForgetHost keeps 5 as prior master, so 5 is Steady; Reset drops
    /// it, so the same call reads as a GenuineDeparture to 5.
    /// </summary>
    [Fact]
    public void ForgetKeepsPriorMaster_ResetClearsIt()
    {
        var p = new TakeoverPolicy();
        p.Start(0);
        Assert.False(p.Watching);
        p.Start(5);
        Assert.True(p.Watching);
        p.ForgetHost();
        Assert.False(p.Watching);
        Assert.Equal(TakeoverPolicy.Outcome.Steady, p.Evaluate(5, Present(5)));
        p.Reset();
        Assert.Equal(TakeoverPolicy.Outcome.GenuineDeparture, p.Evaluate(5, Present(5)));
        Assert.Equal(5, p.LegitimateHost);
    }
}

public class BanListRulesTests
{
    /// <summary>
    /// Input is trimmed and profile URLs match regardless of case, ignoring the query; wrong
    /// length, other leading digits or a non-digit give NotAnId with a null id.
    /// </summary>
    [Theory]
    [InlineData(null, BanListRules.IdError.Empty, null)]
    [InlineData("   ", BanListRules.IdError.Empty, null)]
    [InlineData("https://steamcommunity.com/id/gaben/", BanListRules.IdError.CustomName, null)]
    [InlineData(" 76561198000000001 ", BanListRules.IdError.None, "76561198000000001")]
    [InlineData("https://steamcommunity.com/Profiles/76561198000000002/?l=en", BanListRules.IdError.None, "76561198000000002")]
    [InlineData("steamcommunity.com/profiles/123", BanListRules.IdError.NotAnId, null)]
    [InlineData("7656119800000000", BanListRules.IdError.NotAnId, null)]
    [InlineData("86561198000000001", BanListRules.IdError.NotAnId, null)]
    [InlineData("7656119800000000x", BanListRules.IdError.NotAnId, null)]
    [InlineData("gaben", BanListRules.IdError.NotAnId, null)]
    public void ParseSteamId(string input, BanListRules.IdError error, string id)
    {
        Assert.Equal(error, BanListRules.ParseSteamId(input, out var got));
        Assert.Equal(id, got);
    }

    /// <summary>
    /// Tabs and newlines become spaces and the ends are trimmed; a null or blank name falls back to
    /// the default.
    /// </summary>
    [Theory]
    [InlineData(" Bob\tthe\nBuilder ", "Bob the Builder")]
    [InlineData(null, "7")]
    [InlineData(" \t ", "7")]
    public void CleanName(string name, string expected) =>
        Assert.Equal(expected, BanListRules.CleanName(name, "7"));

    /// <summary>
    /// Blank lines and empty ids are skipped, a missing name becomes the id, extra fields are
    /// dropped, and repeated id 1 keeps its first place but takes the later name B.
    /// </summary>
    [Fact]
    public void ParseLines_SkipsJunk_LastNameWinsInFirstPlace()
    {
        var got = BanListRules.ParseLines(new[] { "", "  ", "\tno id", "1\tA", "2", "3\tC\textra", "1\tB", " 4 \t " });
        Assert.Equal(new[] { new KV("1", "B"), new KV("2", "2"), new KV("3", "C"), new KV("4", "4") }, got);
    }

    /// <summary>
    /// Outside edit "3" survives, "1" is removed, absent "9" is ignored, "2" is renamed in place
    /// and new "4" is appended.
    /// </summary>
    [Fact]
    public void Merge_KeepsOutsideEdits_AppliesPending()
    {
        var file = new List<KV> { new("1", "A"), new("2", "B"), new("3", "outside") };
        var add = new Dictionary<string, string> { ["2"] = "B2", ["4"] = "D" };
        var remove = new HashSet<string> { "1", "9" };
        Assert.Equal(new[] { new KV("2", "B2"), new KV("3", "outside"), new KV("4", "D") },
                     BanListRules.Merge(file, add, remove));
    }

    /// <summary>
    /// \r and \n each become a space, so the name keeps two spaces and parses back unchanged.
    /// </summary>
    [Fact]
    public void FormatLine_RoundTripsThroughParseLines()
    {
        var line = BanListRules.FormatLine(new KV("5", "a\tb\r\nc"));
        Assert.Equal("5\ta b  c", line);
        Assert.Equal(new[] { new KV("5", "a b  c") }, BanListRules.ParseLines(new[] { line }));
    }
}

public class ViewIdBudgetTests
{
    /// <summary>
    /// Owner n's IDs are n*1000+1 through n*1000+999; Free is 999 minus the distinct IDs used
    /// there.
    /// </summary>
    [Theory]
    [InlineData(0, 996)]  // 1, 2 (once) and 999; 0 and 1000 are not room IDs
    [InlineData(1, 997)]  // 1001 and 1999; 2000 is owner 2's sub-ID 0
    [InlineData(2, 998)]
    public void Free_CountsOnlyTheOwnersRange(int owner, int free)
    {
        var ids = new List<int> { 0, 1, 2, 2, 999, 1000, 1001, 1999, 2000, 2001 };
        Assert.Equal(free, ViewIdBudget.Free(ids, owner, 1000));
    }

    // The host keeps 333 of its 999 IDs for the game's own spawns.
    [Theory]
    [InlineData(3, 999, 3, false, 1, ViewIdBudget.Pool.Room)]
    [InlineData(10, 999, 3, true, 225, ViewIdBudget.Pool.Room)]
    [InlineData(2, 336, 3, true, 1, ViewIdBudget.Pool.Host)]
    [InlineData(2, 335, 3, true, 0, ViewIdBudget.Pool.None)]
    [InlineData(2, 999, 3, false, 0, ViewIdBudget.Pool.None)]
    [InlineData(-5, 100, 0, true, 0, ViewIdBudget.Pool.None)]
    public void CapacityAndChoice(int room, int host, int views, bool useHost, int capacity, ViewIdBudget.Pool pool)
    {
        // Capacity adds room/views and, when allowed, (host-333)/views, each rounded down: 3 + 222
        // = 225. Choose prefers the room pool, then the host pool, else None.
        Assert.Equal(capacity, ViewIdBudget.Capacity(room, host, views, useHost));
        Assert.Equal(pool, ViewIdBudget.Choose(room, host, views, useHost));
    }

    /// <summary>
    /// Overflow means the 4 IDs miss the room pool but fit the host's full count with the host pool
    /// allowed.
    /// </summary>
    [Theory]
    [InlineData(4, 999, true, false, true)]
    [InlineData(3, 4, true, true, false)]    // the game may spend the reserved third
    [InlineData(3, 999, false, false, false)]
    [InlineData(3, 3, true, false, false)]
    public void GameOverflow(int room, int host, bool useHost, bool overflow, bool roomFits)
    {
        Assert.Equal(overflow, ViewIdBudget.GameOverflow(room, host, 4, useHost, out var fits));
        Assert.Equal(roomFits, fits);
    }
}

public class SmallRulesTests
{
    /// <summary>
    /// Flying refuses a tumble, and blocked refuses it only while hosting.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, true, true, true)]   // ending a tumble
    [InlineData(true, true, true, true, true, true)]     // the player's own input
    [InlineData(true, false, true, false, false, false)] // flying, even on a guest
    [InlineData(true, false, false, true, true, false)]  // hosting and blocked
    [InlineData(true, false, false, false, true, true)]  // blocked counts only while hosting
    [InlineData(true, false, false, true, false, true)]
    public void TumbleAllow(bool tumbling, bool input, bool flying, bool host, bool blocked, bool allow) =>
        Assert.Equal(allow, TumbleRules.Allow(tumbling, input, flying, host, blocked));

    /// <summary>
    /// Slots fill a 6 by 6 grid at 0.6 spacing from -1.5 across, then stack up: slot 7 is column 1,
    /// row 1; slot 36 starts the next layer; negative slots act as 0.
    /// </summary>
    [Theory]
    [InlineData(0, -1.5, 0, 0)]
    [InlineData(7, -0.9, 0, 0.6)]
    [InlineData(35, 1.5, 0, 3.0)]
    [InlineData(36, -1.5, 0.6, 0)]
    [InlineData(-3, -1.5, 0, 0)]
    public void PileOffset(int slot, float across, float up, float back)
    {
        PileLayout.Offset(slot, out var a, out var u, out var b);
        Assert.Equal(across, a, 4);
        Assert.Equal(up, u, 4);
        Assert.Equal(back, b, 4);
    }

    /// <summary>
    /// Thin is the smallest size's axis and forward the largest's, ties to the lower index; a cube
    /// still gets forward 1, apart from thin.
    /// </summary>
    [Theory]
    [InlineData(1, 0.2f, 0.4f, 1, 0)]
    [InlineData(0.5f, 2, 0.1f, 2, 1)]
    [InlineData(1, 1, 1, 0, 1)]
    [InlineData(1, 0.5f, 0.5f, 1, 0)]
    public void CartFlatAxes(float x, float y, float z, int thin, int fwd)
    {
        CartLayout.FlatAxes(x, y, z, out var gotThin, out var gotFwd);
        Assert.Equal((thin, fwd), (gotThin, gotFwd));
    }

    /// <summary>
    /// Reach is 5.5, or 8.5 with three upgrades; negative upgrades count as none, and exactly 5.5
    /// is not too far.
    /// </summary>
    [Theory]
    [InlineData(5.5f, 0, false, 5.5f)]
    [InlineData(5.51f, 0, true, 5.5f)]
    [InlineData(8f, 3, false, 8.5f)]
    [InlineData(6f, -2, true, 5.5f)]
    public void Reach(float dist, int upgrades, bool tooFar, float allowed)
    {
        Assert.Equal(tooFar, ReachRules.TooFar(dist, upgrades));
        Assert.Equal(allowed, ReachRules.Allowed(upgrades), 4);
    }

    /// <summary>
    /// Frame time is raised to at least 1/120 s.
    /// </summary>
    [Theory]
    [InlineData(1f / 240, 1f / 120)]
    [InlineData(1f / 120, 1f / 120)]
    [InlineData(1f / 60, 1f / 60)]
    public void AimClamp(float dt, float expected) => Assert.Equal(expected, AimClampRules.ClampDt(dt));

    /// <summary>
    /// Loop level is capped at 4096.
    /// </summary>
    [Theory]
    [InlineData(1e7f, 4096f)]
    [InlineData(4096f, 4096f)]
    [InlineData(12f, 12f)]
    public void UpgradeLoopCap(float level, float expected) => Assert.Equal(expected, UpgradeLoopRules.CapLoopLevel(level));
}
