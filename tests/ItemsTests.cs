using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace LanviVan.Tests;

/// <summary>The Items jobs: protection, moving items, the charging station, cart storage.</summary>
public class ItemsTests
{
    // Two probe runs, once: the Round tab's number and listing, the world before and after the
    // gnome is killed (for grab numbers), so the scripts below click and move by name. A line
    // "===" (an unknown command to the start) marks a point in the log.
    private static readonly Lazy<(int Round, string[] Menu, string World, string Killed)> P = new(() =>
    {
        int round = StartRun.Num(StartRun.Go("key Backquote\nmenu").Output.Split('\n'), "Round");
        var o = StartRun.Go($"key Backquote\nclick {round}\nmenu\nworld\n===\ngame EnemyHealth 0 Hurt 100 0,0,0\nframes 2\nworld").Output;
        int k = o.IndexOf("===", StringComparison.Ordinal);
        return (round, o.Substring(0, k).Split('\n'), o.Substring(0, k), o.Substring(k));
    });

    /// <summary>A control of the Round tab, by its text (the first after the heading `after`).</summary>
    private static int C(string text, string after = null) => StartRun.Num(P.Value.Menu, text, after);

    private static string Open => $"key Backquote\nclick {P.Value.Round}\n";

    /// <summary>The grab number (`game PhysGrabObject N`) of the nth world line starting with name.</summary>
    private static int G(string name, int nth = 0, string world = null) => int.Parse(Regex.Match(
        (world ?? P.Value.World).Split('\n').Where(l => l.TrimStart().StartsWith(name)).ElementAt(nth), @"grab #(\d+)").Groups[1].Value);

    /// <summary>The dollar value of grab N in the run's first world dump.</summary>
    private static int Value(string world, int grab) =>
        int.Parse(Regex.Match(world, @"\$(\d+)  at [^\n]*grab #" + grab + @"\b").Groups[1].Value);

    private static string Fall(int grab) => $"game PhysGrabObject {grab} Teleport 0,-60,{grab}\n";

    private const string Broke = "' fell out of the world and broke.";

    [Fact]
    public void Protection_ProtectedCategoryTakesNoBreakDamage()
    {
        int gem = G("Valuable Wizard Small Gem"), orb = G("Enemy Valuable", 0, P.Value.Killed);
        var run = StartRun.Go(Open + $"click {C("Valuables", "Can't be broken")}\ngame EnemyHealth 0 Hurt 100 0,0,0\n"
            + Fall(gem) + Fall(orb) + "frames 420\n===\n" + $"click {C("Invert")}\nframes 120");
        string[] halves = run.Output.Split("===");
        Assert.Contains("'Enemy Valuable Small(Clone)" + Broke, halves[0]);
        Assert.DoesNotContain("Wizard Small Gem" + Broke, halves[0]);
        Assert.Contains("'Valuable Wizard Small Gem" + Broke, halves[1]);   // Invert: valuables off
        Assert.Matches(@"\[Protection\][^\[]*\nValuables = false[^\[]*\nOrbs = true", run.Cfg);
    }

    [Theory]
    [InlineData("[Orbs]\nImmortal = true", false, true)]
    [InlineData("[Orbs]\nIndestructibleValuables = true", true, false)]
    [InlineData("[Protection]\nOrbs = true", false, true)]
    public void Protection_RulesHoldOnlyTheirCategory(string cfg, bool gemKept, bool orbKept)
    {
        int gem = G("Valuable Wizard Small Gem"), orb = G("Enemy Valuable", 0, P.Value.Killed);
        var run = StartRun.Go("game EnemyHealth 0 Hurt 100 0,0,0\n" + Fall(gem) + Fall(orb) + "frames 420", cfg: cfg);
        Assert.Equal(!gemKept, run.Output.Contains("Wizard Small Gem" + Broke));
        Assert.Equal(!orbKept, run.Output.Contains("Enemy Valuable Small(Clone)" + Broke));
    }

    [Fact]
    public void MoveItems_BatchesLaidOutAsAPileAndCancelStops()
    {
        var run = StartRun.Go(Open + $"click {C("Valuables", "Teleport a category")}\nclick {C("Me", "Send to:")}\nframes 80\n"
            + $"click {C("Scatter", "Send to:") + 1}\nframes 120\nworld", cfg: "[Items]\nTeleportBatch = 2\nTeleportInterval = 1");
        Assert.Contains("Teleporting 6 object(s)", run.Output);
        Assert.Contains("Teleport cancelled with 2 left.", run.Output);
        // Slots 0-3 of the pile in front of the host (at -1,0,-1): the second batch goes on.
        foreach (string x in new[] { "-2.50", "-1.90", "-1.30", "-0.70" })
            Assert.Contains($"at ({x}, 1.60, 1.50)", run.Output);
        Assert.Equal(2, Regex.Matches(run.Output, @"\$\d+  at \(-?\d\.00, 0\.50, 1[26]\.00\)").Count);
    }

    [Theory]
    [InlineData(true, "Cart", "", "at (1.50, 1.00, 2.00)")]          // the cart's bed
    [InlineData(true, "Extraction", "", "at (18.50, 0.80, 0.00)")]  // no current one: the first
    [InlineData(true, "Me", "[Items]\nTeleportBatch = 1\nTeleportInterval = 0.1", "Teleported 6 object(s).")]  // 6 batches in 1 s
    [InlineData(false, "Me", "", "Nothing matched those categories.")]
    [InlineData(false, null, "", "Teleported 10 item(s) to you.")]  // "Teleport all items to me": loot and items
    public void MoveItems_Destinations(bool valuables, string sendTo, string cfg, string expected)
    {
        string pick = valuables ? $"click {C("Valuables", "Teleport a category")}\n" : "";
        int button = sendTo == null ? C("Teleport all items to me") : C(sendTo, "Send to:");
        var run = StartRun.Go(Open + pick + $"click {button}\nframes 60\nworld", cfg: cfg);
        Assert.Contains(expected, run.Output);
    }

    [Fact]
    public void ChargingStation_StaysFullAndHealsPlayersNearIt()
    {
        // The host holds a gun at the station: each frame's drain takes a charge. Then it walks off.
        var run = StartRun.Go($"game PlayerAvatar 0 SpawnRPC 2,0,-3.5\ngame PhysGrabObject {G("Item Gun")} GrabStartedRPC 1001\nframes 30\nworld\n"
            + "game PlayerAvatar 0 SpawnRPC -1,0,-10\ngame PlayerHealth 1 Hurt 40 false\ngame PlayerHealth 2 Hurt 40 false\n"
            + Open + $"click {C("Infinite charge")}\nclick {C("Heals 5 HP/s")}\nframes 130\nworld");
        Assert.Contains("Charging station: 0/10", run.Output);
        string last = run.Output.Substring(run.Output.LastIndexOf("Players (", StringComparison.Ordinal));
        Assert.Contains("Charging station: 10/10", last);
        int near = int.Parse(Regex.Match(last, @"Player 2 .*? hp (\d+)/").Groups[1].Value);
        Assert.InRange(near, 65, 75);                       // 1.41 m away: 5 HP a second
        Assert.Contains("hp 60/100", Regex.Match(last, "Player 3 .*").Value);  // 4.2 m: out of reach
    }

    [Fact]
    public void CartStorage_AbsorbsShowsFollowsAndPaysOut()
    {
        int a = G("Valuable Wizard Goblin Head"), b = G("Valuable Wizard Goblin Head", 1);
        var run = StartRun.Go($"frames 40\nworld\ngame PhysGrabObject {a} Teleport 3,0.7,2\ngame PhysGrabObject {b} Teleport 3.3,0.7,2\nframes 40\n"
            + Open + "menu\ngame PhysGrabObject " + G("Cart: Item Cart") + " Teleport 20,0.1,0\nframes 2\nworld\ngame ExtractionPoint 0 OnClick\nframes 200",
            cfg: "[Cart]\nAbsorbValuables = true");
        int sum = Value(run.Output, a) + Value(run.Output, b);
        Assert.Contains("[LanviVan/CART] Cart contents will ride in 'Valuable Wizard Small Gem'.", run.Output);  // this level's prop
        Assert.Equal(2, run.Lines("[LanviVan/CART] Absorbed $").Count(l => l.Contains("from 'Valuable Wizard Goblin Head'")));
        Assert.Contains($"Cart storage (banked ${sum})", run.Output);
        Assert.Contains($"Cart Contents  ${sum}  at (20.00, ", run.Output);    // follows the cart
        Assert.Contains($"screen ${sum}  at (20.00, 0.10, 0.00)", run.Output);
        Assert.Contains($"Extracted ${sum} at 'Extraction Point A'.", run.Output);
    }

    [Fact]
    public void CartStorage_LeavesItemsAndWorthlessLootInTheCart()
    {
        int gem = G("Valuable Wizard Small Gem");
        var run = StartRun.Go($"frames 40\ngame ValuableObject 0 DollarValueSetRPC 0\ngame PhysGrabObject {gem} Teleport 3,0.7,2\n"
            + $"game PhysGrabObject {G("Item Gun")} Teleport 2.7,0.7,2\nframes 60\nworld", cfg: "[Cart]\nAbsorbValuables = true");
        Assert.Contains("Created contents valuable", run.Output);
        Assert.Empty(run.Lines("Absorbed"));
        Assert.Contains("items 2  screen $0", run.Output);
    }

    [Fact]
    public void CartStorage_GuestReadsHiddenTaggedContentsNearTheCart()
    {
        // One process: the guest's readout over objects laid out as the host's vault reaches a guest.
        var cart = new GameObject("Guest Cart").AddComponent<PhysGrabCart>();
        cart.transform.position = new Vector3(900f, 0f, 900f);
        GameObject Contents(float value, bool tagged, Vector3 at)
        {
            var go = new GameObject("Contents");
            go.transform.position = at;
            go.AddComponent<Photon.Pun.PhotonView>().InstantiationData = tagged ? new object[] { CartDimension.ContentsTag } : null;
            go.AddComponent<ValuableObject>().dollarValueCurrent = value;
            go.AddComponent<BoxCollider>().enabled = false;
            return go;
        }
        var held = Contents(700f, true, new Vector3(900f, 0.3f, 900f));
        Contents(50f, false, new Vector3(900f, 0.3f, 900.5f));      // not cart contents
        Contents(20f, true, new Vector3(902f, 0f, 900f));           // 2 m from the cart
        SceneScan.Clear();
        Assert.Equal(700f, CartDimension.GuestBankedFor(cart));
        held.GetComponent<BoxCollider>().enabled = true;             // shown and solid: loose again
        Assert.Equal(0f, CartDimension.GuestBankedFor(cart));
    }
}
