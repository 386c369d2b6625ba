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

    /// <param name="files">Files put in the sandbox before the start, by path inside it (a null text makes a folder).</param>
    public static StartRun Go(string script, string args = "host --players 3", string cfg = null, params (string Path, string Text)[] files)
    {
        var run = new StartRun { Sandbox = Path.Combine(Path.GetTempPath(), "lanvivan-" + Guid.NewGuid().ToString("N")) };
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.Combine(run.Sandbox, "config"));
            File.WriteAllText(Path.Combine(run.Sandbox, "config", "com.solo.repo.lanvivan.cfg"), cfg);
        }
        foreach (var (path, text) in files)
        {
            string full = Path.Combine(run.Sandbox, path);
            Directory.CreateDirectory(text == null ? full : Path.GetDirectoryName(full)!);
            if (text != null) File.WriteAllText(full, text);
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
