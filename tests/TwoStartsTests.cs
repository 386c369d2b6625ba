using System.Text.RegularExpressions;
using Xunit;
namespace LanviVan.Tests;

/// <summary>Two starts in one room: a host and a guest process, each with its own plug-in, over
/// the room server stand-in on 127.0.0.1.</summary>
public class TwoStartsTests
{
    [Fact]
    public void GuestJoinsHandshakesSealedAndLeaves()
    {
        int port = StartRun.FreePort();
        var host = Task.Run(() => StartRun.Go(
            "until Guest (actor 3) joined the room\nuntil Secure session with Guest\nuntil Guest (actor 3) left the room\nworld",
            "host --players 2 --port " + port));
        // The guest waits for the host's welcome itself; it quits once the host's sealed status came.
        var guest = StartRun.Go("until The host has allowed your LanviVan's shared features", "guest --port " + port);
        var h = host.Result;

        Assert.Contains($"Joined room 'LanviVan' on 127.0.0.1:{port} as actor 3; in the room: Host (actor 1, master), Player 2 (actor 2).", guest.Output);
        Assert.Single(h.Lines("[Game] Guest (actor 3) joined the room."));
        // 191 host hello -> 192 guest hello: one session, the same fingerprint on both sides.
        string mine = Regex.Match(guest.Output, @"Secure channel to the host \(fingerprint ([0-9A-F-]+)\)").Groups[1].Value;
        Assert.NotEqual("", mine);
        Assert.Single(h.Lines($"Secure session with Guest (fingerprint {mine})."));
        // 193: the host's sealed status opened by the guest.
        Assert.Contains("[Info   :LanviVan] [LanviVan] The host has allowed your LanviVan's shared features.", guest.Output);
        // The guest's quit: out of the host's room, its avatar gone.
        Assert.Single(h.Lines("[Game] Guest (actor 3) left the room."));
        string world = h.Output.Substring(h.Output.LastIndexOf("Room: LanviVan", StringComparison.Ordinal));
        Assert.Contains("players: 2/", world);
        Assert.DoesNotContain("Guest  actor 3", world);
        Assert.DoesNotContain("until: no", h.Output + guest.Output);
        Assert.DoesNotContain("Exception", h.Output + guest.Output);
    }
}
