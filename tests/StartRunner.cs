using System.Diagnostics;

namespace LanviVan.Tests;

/// <summary>
/// Runs the start (example/) as a user would: a fresh sandbox, an optional settings file written
/// before the plug-in loads, commands on stdin, and the log back.
/// </summary>
public sealed class StartRun
{
    public string Output = "";
    public string Sandbox = "";

    public string Cfg => File.ReadAllText(Path.Combine(Sandbox, "config", "com.solo.repo.lanvivan.cfg"));

    /// <summary>The lines of one kind of log line, e.g. Lines("[LanviVan/CART]").</summary>
    public string[] Lines(string marker) => Output.Split('\n').Where(l => l.Contains(marker)).ToArray();

    /// <summary>The control number of the first control in the last `menu` listing with this text.</summary>
    public int Control(string text)
    {
        string listing = Output.Substring(Output.LastIndexOf("   0 Window", StringComparison.Ordinal));
        string line = listing.Split('\n').First(l => l.Contains("  " + text));
        return int.Parse(line.Trim().Split(' ')[0]);
    }

    /// <summary>A TCP port free right now on 127.0.0.1 (for a start's --port).</summary>
    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Runs one start to its end. Without --port in args it gets a free one, so parallel
    /// hosts don't share the room server's port.</summary>
    public static StartRun Go(string script, string args = "host --players 3", string cfg = null)
    {
        if (!args.Contains("--port")) args += " --port " + FreePort();
        var run = new StartRun { Sandbox = Path.Combine(Path.GetTempPath(), "lanvivan-" + Guid.NewGuid().ToString("N")) };
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.Combine(run.Sandbox, "config"));
            File.WriteAllText(Path.Combine(run.Sandbox, "config", "com.solo.repo.lanvivan.cfg"), cfg);
        }
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = run.Sandbox.Length > 0 ? Path.GetTempPath() : null,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        foreach (string a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add("--sandbox");
        psi.ArgumentList.Add(run.Sandbox);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(script.Replace("\r", "") + "\nquit\n");
        p.StandardInput.Close();
        run.Output = p.StandardOutput.ReadToEnd() + err.Result;
        if (!p.WaitForExit(120_000)) p.Kill();
        return run;
    }
}
