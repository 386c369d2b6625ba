using System.Text.RegularExpressions;
using Xunit;
namespace LanviVan.Tests;

/// <summary>Host and guest, each a start with its own plug-in in one room: Access, moderators, the shared
/// ban list, moderator requests, Access mirroring and the events 194-197. The starts pace each other by log
/// lines (`until`) and by files (`@append` of an absolute path in one, `@wait` for it in the other).</summary>
public class HostGuestTests
{
    const string GuestId = "76561198000000003";
    const string Left3 = "\nuntil Guest (actor 3) left the room";
    // One ban on the host: a guest logs "Took 1 ban(s)" once the host has its session and has sent it its status.
    const string Ban9 = "76561198000000009\tEarly\n";

    static string Sig() => Path.Combine(Path.GetTempPath(), "lanvivan-" + Guid.NewGuid().ToString("N") + ".sig");

    /// <summary>A host (2 players) and guests at one free port; each guest starts once its file exists (null: at once).</summary>
    static StartRun[] Room(string host, string hostCfg, string hostBans, string guestCfg, params (string Script, string After)[] guests)
    {
        int port = StartRun.FreePort();
        var files = hostBans == null ? new (string, string)[0] : new[] { ("config/lanvivan_bans.txt", hostBans) };
        var h = Task.Run(() => StartRun.Go(host, "host --players 2 --port " + port, hostCfg, files));
        var g = guests.Select(x => Task.Run(() =>
        {
            for (var until = DateTime.UtcNow.AddSeconds(60); x.After != null && !File.Exists(x.After) && DateTime.UtcNow < until;) Thread.Sleep(20);
            return StartRun.Go(x.Script, "guest --port " + port, guestCfg);
        })).ToArray();
        var all = new[] { h.Result }.Concat(g.Select(t => t.Result)).ToArray();
        foreach (var r in all) Assert.DoesNotContain("until: no", r.Output);
        foreach (var r in all) Assert.DoesNotContain("tap: no", r.Output);
        return all;
    }

    /// <summary>The first menu listing printed after the first line holding `after`, or (with `before`) the last
    /// one before it; the last listing of all when neither is given.</summary>
    static string Menu(StartRun run, string after = null, string before = null)
    {
        string o = before == null ? run.Output : run.Output.Substring(0, run.Output.IndexOf(before, StringComparison.Ordinal));
        int at = after == null ? o.LastIndexOf("   0 Window", StringComparison.Ordinal)
            : o.IndexOf("   0 Window", o.IndexOf(after, StringComparison.Ordinal), StringComparison.Ordinal);
        return string.Join("\n", o.Substring(at).Split('\n').TakeWhile(l => Regex.IsMatch(l, @"^\s*\d+ [A-Z]")));
    }

    static string Tabs(string menu) => string.Join(",", menu.Split('\n').Skip(1).Select(l => l.Trim().Split("  ").Last())
        .TakeWhile(t => "Players Spawn Round Games Me Rules Settings".Split(' ').Contains(t)));

    [Fact]
    public void AccessOnTheCardAndNewGuestsBlockedSetTheGuestsMenu()
    {
        string joined = Sig(), listed = Sig();
        var r = Room($"key Backquote\nframes 30\ntap New guests: allowed\n@append {joined}|1\nuntil Secure session with Guest\n"
                + $"tap ▾ Guest > Access\n@wait {listed}\ntap ▾ Guest > Access" + Left3, null, null, null,
            ($"until The host has allowed\nkey Backquote\nframes 30\n@append {listed}|1\nuntil The host has blocked\nframes 2\nmenu", joined));
        var (host, guest) = (r[0], r[1]);
        // Joined while new guests were blocked: the first status changed nothing; the card allowed, then blocked.
        Assert.Equal(new[] { "allowed your LanviVan's shared features.", "blocked your LanviVan's shared features. Local visuals still work." },
            guest.Lines("[Info   :LanviVan] [LanviVan] The host has ").Select(l => l.Split("The host has ")[1]));
        Assert.Equal("Players,Spawn,Round,Games,Me,Rules,Settings", Tabs(Menu(guest, "The host has allowed")));
        Assert.Equal("Players,Me,Settings", Tabs(Menu(guest, "The host has blocked")));
        Assert.Contains("Guest: LanviVan shared features allowed.", host.Output);
        Assert.Contains("LockOtherPlayers = true", host.Cfg);
        Assert.Contains($"GuestAccess = {GuestId}:0", host.Cfg);
    }

    [Fact]
    public void ModOnTheCardGivesTheGuestModeratorButtonsAndRemoveAllTakesThem()
    {
        string listed = Sig();
        var r = Room($"until Secure session with Guest\nkey Backquote\nframes 30\ntap ▾ Guest > Mod\n@wait {listed}\ntap Remove all\nframes 2\nmenu" + Left3,
            "[Host]\nLockOtherPlayers = true\n", null, null,
            ($"until The host has made you a moderator\nkey Backquote\nframes 30\n@append {listed}|1\nuntil You are no longer a moderator\nframes 2\nmenu", null));
        var (host, guest) = (r[0], r[1]);
        string mod = Menu(guest, "The host has made you a moderator"), after = Menu(guest, "You are no longer a moderator");
        foreach (string b in new[] { "God on", "Heal", "Kick", "Ban", "Infinite sprint", "Kill loop" }) Assert.Contains("Button  " + b + "\n", mod);
        Assert.DoesNotContain("Button  Kick", after);
        Assert.Contains("The host can make you a moderator", after);
        Assert.Contains("[LanviVan] Moderators: Guest", host.Output);
        Assert.Contains("Button  Mod (was)", Menu(host));
    }

    [Fact]
    public void BanListReachesTheGuestOnHandshakeOnEachBanAndOnSend()
    {
        // Each step gives the guest another count of new bans, so it can wait for each.
        string took2 = Sig(), took1 = Sig();
        var r = Room($"until Secure session with Guest\nkey Backquote\nframes 30\n@wait {took2}\ntap ▾ Player 2 > Kick > Ban\n@wait {took1}\n"
                + "@append config/lanvivan_bans.txt|76561198000000007\\tOut A\n@append config/lanvivan_bans.txt|76561198000000006\\tOut B\n"
                + "@append config/lanvivan_bans.txt|76561198000000005\\tOut C\nframes 240\ntap Send ban list to moderators" + Left3, null,
            "76561198000000009\tEarly A\n76561198000000008\tEarly B\n", null,
            ($"until Took 2 ban(s)\n@append {took2}|1\nuntil Took 1 ban(s)\n@append {took1}|1\nuntil Took 3 ban(s)", null));
        string bans = File.ReadAllText(Path.Combine(r[1].Sandbox, "config", "lanvivan_bans.txt"));
        foreach (string id in new[] { "09\tEarly A", "08\tEarly B", "02\tPlayer 2", "07\tOut A", "06\tOut B", "05\tOut C" })
            Assert.Contains("765611980000000" + id, bans);
    }

    [Fact]
    public void ModeratorRequestsAreDoneWithinTheHostsRules()
    {
        // Guest A (actor 3) asks; guest B (actor 4), also a moderator, joins once A is one.
        string aMod = Sig(), bIn = Sig(), bMod = Sig(), done = Sig();
        var r = Room($"game PlayerHealth 0 Hurt 40 false\nuntil Secure session with Guest\nkey Backquote\nframes 30\ntap ▾ Guest > Mod\n"
                + $"@wait {bIn}\ntap ▾ Guest > Mod\n@append {bMod}|1" + Left3 + "\nuntil Guest (actor 4) left the room\nworld",
            "[Host]\nLockOtherPlayers = true\n", Ban9, null,
            ($"until The host has made you a moderator\n@append {aMod}|1\nkey Backquote\nframes 30\n@wait {bMod}\ntap Host > Heal\ntap Host > Kick\n"
                + $"tap Host > God off\ntap Guest > Kick\ntap Player 2 > Fly\nuntil Done: Fly on Player 2\n@append {done}|1", null),
            // B is ready once the host's ban list (sent after its session) has come.
            ($"until Took 1 ban(s)\n@append {bIn}|1\n@wait {done}", aMod));
        var (host, a) = (r[0], r[1]);
        Assert.Equal(new[] { "Done: Heal on Host.", "Nobody can remove the host.", "You can't take the host's godmode away.",
                "Moderators can't remove other moderators.", "Done: Fly on Player 2, now ON." },
            a.Lines("[Info   :LanviVan] [LanviVan] ").Select(l => l.Split("] [LanviVan] ")[1])
                .SkipWhile(l => !l.StartsWith("Asked the host")).Where(l => !l.StartsWith("Asked the host")).ToArray());
        Assert.Contains("[LanviVan] Guest tried to remove the host — refused.", host.Output);
        Assert.Contains("[LanviVan] Guest tried to remove another moderator — refused.", host.Output);
        Assert.Contains("Player 2: fly=True, noclip=False", host.Output);
        Assert.Matches(@"Host  actor 1 .* hp 100/100", host.Output.Substring(host.Output.LastIndexOf("Players (", StringComparison.Ordinal)));
    }

    [Theory]
    [InlineData(true, "x|:1| 76561198000000003 : 1 ", true)]           // an entry beats the default; bad pairs are skipped
    [InlineData(false, "76561198000000003:yes|76561198000000004:1", false)]   // anything but 1 blocks
    public void SavedAccessListDecidesTheGuestsAccess(bool locked, string list, bool allowed)
    {
        var r = Room("until Secure session with Guest" + Left3, $"[Host]\nLockOtherPlayers = {(locked ? "true" : "false")}\nGuestAccess = {list}\n", Ban9, null,
            ("until Took 1 ban(s)", null));
        Assert.Equal(allowed, r[1].Output.Contains("The host has allowed your LanviVan's shared features."));
    }

    [Fact]
    public void GuestWithShareBanListOffKeepsItsOwnList()
    {
        var r = Room("until Secure session with Guest\nkey Backquote\nframes 30\ntap ▾ Guest > Mod" + Left3, null, Ban9,
            "[Moderation]\nShareBanList = false\n", ("until The host has made you a moderator", null));
        Assert.DoesNotContain("Took", r[1].Output);
        Assert.False(File.Exists(Path.Combine(r[1].Sandbox, "config", "lanvivan_bans.txt")));
    }

    [Fact]
    public void AccessGuestMayAskForAHealButOnlyModeratorsKick()
    {
        var r = Room("until Guest: Heal on Player 2" + Left3, null, null, null,
            ("until The host has allowed\nkey Backquote\nframes 30\ntap ▾ Player 2 > Kick\ntap ▾ Player 2 > Heal\nuntil Done: Heal on Player 2.", null));
        Assert.Contains("[LanviVan] Only moderators can kick or ban.", r[1].Output);
        Assert.DoesNotContain("Kicked", r[0].Output);
    }

    [Fact]
    public void AccessGuestsActionsAndSettingsRunOnTheHostAndItsReadoutsShowOnTheGuest()
    {
        string burst = Sig(), locked = Sig();
        var r = Room("until Guest (Access): BringAllToMe\nworld\nuntil Guest (Access): Revive\n"
                // The guest asked for its read-outs before Revive; the appointment goes out after the mirror.
                + "frames 60\nkey Backquote\nframes 30\ntap ▾ Guest > Mod\n"
                + $"@wait {burst}\ntap New guests: allowed\n@append {locked}|1" + Left3,
            "[Gun]\nGunDisplayName = HOSTGUN\n", null, null,
            ("until The host has allowed\nkey Backquote\nframes 30\ntap Bring all\ntap Rules\ntap Grenade chain reactions\ntap Players\n"
                + "tap ▾ Player 2 > Banish\ntap ▾ Host > Banish\nframes 60\ntap Revive all\nuntil The host has made you a moderator\nframes 2\nmenu\ntap Me\nframes 2\nmenu\n"
                + string.Concat(Enumerable.Repeat("key F10\n", 12)) + $"until Slow down\n@append {burst}|1\n@wait {locked}\ntap Heal all\n"
                + "until The host hasn't given you Access.", null));
        var (host, guest) = (r[0], r[1]);
        // Bring all ran as the guest: two brought, the host to 2 m in front of the guest.
        Assert.Contains("Brought 2 player(s) to you.", guest.Output);
        string world = host.Output.Substring(host.Output.IndexOf("Players (3):", StringComparison.Ordinal));
        Assert.Matches(@"Host  actor 1 .* at \(-1\.00, 0\.30, 3\.00\)", world);
        Assert.Matches(@"Guest  actor 3 .* at \(-1\.00, 0\.00, 1\.00\)", world);
        Assert.Contains("[LanviVan] Guest (Access) set Grenades/ChainReaction = true.", host.Output);
        Assert.Contains("ChainReaction = true", host.Cfg);
        Assert.Contains("ChainReaction = false", File.ReadAllText(Path.Combine(guest.Sandbox, "config", "com.solo.repo.lanvivan.cfg")));
        // Read-out and lobby setting from the host: its banished count, its gun's name.
        Assert.Contains("Button  Release 1 banished", Menu(guest, "The host has made you a moderator"));
        Assert.Contains("Button  Spawn one-shot gun (HOSTGUN)", Menu(guest, before: "One-shot: ON"));
        int done = host.Lines("Guest (Access): ToggleOneShot.").Length, held = guest.Lines("[Info   :LanviVan] [LanviVan] Slow down").Length;
        Assert.Equal(12, done + held);
        Assert.InRange(held, 1, 4);
        Assert.Empty(host.Lines("Guest (Access): HealEveryone"));
        // The host is no target for a guest's Banish.
        Assert.Contains("[LanviVan] Refused Guest's ToggleBanish aimed at the host.", host.Output);
        Assert.Contains("You can't do that to the host.", guest.Output);
    }

    [Fact]
    public void HostEventsTakeEffectOnTheGuestsOwnPlayer()
    {
        string ready = Sig();
        var r = Room($"until Secure session with Guest\n@wait {ready}\nkey Backquote\nframes 30\ntap ▾ Guest > God\nframes 30\ntap ▾ Guest > Infinite battery\n"
                + "tap ▾ Guest > Force crouch\ntap ▾ Guest > Fly\ntap ▾ Guest > Noclip" + Left3, null, null, null,
            // The guest holds its handgun, which drains while held; it is ready once its plug-in has hooked the events.
            ($"game PhysGrabObject 15 GrabStartedRPC 3001\nuntil Secure channel to the host\nframes 120\n@append {ready}|1\nuntil Host set your fly=True, noclip=True.\nframes 120\nworld", null));
        string world = r[1].Output.Substring(r[1].Output.LastIndexOf("Players (", StringComparison.Ordinal));
        Assert.Matches(@"Guest  actor 3 .* alive  crouching  god  \(local\)", world);
        Assert.Matches(@"self: gravity off 0  colliders off [1-9]", world);
        Assert.Contains("Item Gun Handgun  battery 100  ", world);
        Assert.Contains("grab #15 held", world);
    }
}
