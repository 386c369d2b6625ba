using Xunit;
namespace LanviVan.Tests;

public class StartTests
{
    [Fact]
    public void PluginLoadsWithSettingsPatchesAndRelay()
    {
        var run = StartRun.Go("frames 2");
        Assert.Contains("LanviVan v1.3.0 loaded; Harmony applied", run.Output);
        Assert.DoesNotContain("ZERO patches", run.Output);
        Assert.DoesNotContain("Exception", run.Output);
        Assert.Contains("Relay ready", run.Output);
        // A patch of each kind: a prefix by nameof, a by-name list (UpgradeShare), a transpiler,
        // a TargetMethod on Photon, and Relay's own patches of the plug-in's methods.
        foreach (string target in new[] { "PlayerHealth.Hurt", "PunManager.UpgradePlayerHealth", "CameraAim.Update",
                     "PhotonNetwork.NetworkInstantiate", "DevActions.HealEveryone" })
            Assert.Contains("patched: " + target, run.Output);
        Assert.Contains("[Menu]", run.Cfg);
        Assert.Contains("MenuKey = Backquote", run.Cfg);
    }
}
