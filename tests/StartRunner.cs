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

    public static StartRun Go(string script, string args = "host --players 3", string cfg = null)
    {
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
        var log = new System.Text.StringBuilder();
        p.OutputDataReceived += (_, e) => { lock (log) { if (e.Data != null) log.Append(e.Data).Append('\n'); Monitor.PulseAll(log); } };
        p.BeginOutputReadLine();
        int taps = 0;
        foreach (string line in (script.Replace("\r", "") + "\nquit").Split('\n'))
            p.StandardInput.WriteLine(line.StartsWith("tap ") ? Tap(p, log, line.Substring(4), ++taps) : line);
        p.StandardInput.Close();
        if (!p.WaitForExit(120_000)) p.Kill();
        p.WaitForExit();
        run.Output = log + err.Result;
        return run;
    }

    /// <summary>`tap A > B` in a script: clicks the first control whose text starts with B after the first that
    /// starts with A, in the menu as it stands then (numbers shift as the menu changes); `tap A > B := T` types T.</summary>
    static string Tap(Process p, System.Text.StringBuilder log, string path, int n)
    {
        string mark = $"unknown command 'tap#{n}'";
        int from;
        lock (log) from = log.Length;
        p.StandardInput.WriteLine("menu");
        p.StandardInput.WriteLine("tap#" + n);
        p.StandardInput.Flush();
        string text;
        lock (log) while (!(text = log.ToString()).Contains(mark) && Monitor.Wait(log, 60_000)) { }
        text = text.Substring(from, Math.Max(0, text.IndexOf(mark, from, StringComparison.Ordinal) - from));
        var controls = text.Substring(Math.Max(0, text.LastIndexOf("   0 Window", StringComparison.Ordinal))).Split('\n')
            .Select(l => l.Trim().Split(' ', 3)).Where(w => w.Length == 3 && int.TryParse(w[0], out _)).ToList();
        int at = -1, eq = path.IndexOf(" := ", StringComparison.Ordinal);
        foreach (string part in (eq < 0 ? path : path.Substring(0, eq)).Split('>').Select(x => x.Trim()))
            if ((at = controls.FindIndex(at + 1, w => w[2].Trim().StartsWith(part, StringComparison.Ordinal))) < 0) break;
        return at < 0 ? $"tap: no control '{path}'" : eq < 0 ? "click " + controls[at][0] : $"type {controls[at][0]} {path.Substring(eq + 4)}";
    }
}
