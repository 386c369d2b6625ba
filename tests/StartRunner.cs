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

    /// <summary>The `world` dumps in order, each from just after its "Level: ".</summary>
    public string[] Worlds => Output.Split("\nLevel: ").Skip(1).ToArray();

    /// <summary>The control number of the first control in the last `menu` listing with this text.</summary>
    public int Control(string text)
    {
        string listing = Output.Substring(Output.LastIndexOf("   0 Window", StringComparison.Ordinal));
        string line = listing.Split('\n').First(l => l.Contains("  " + text));
        return int.Parse(line.Trim().Split(' ')[0]);
    }

    /// <summary>As Control(text), the first such control after the line holding `after` (e.g. "▾ Player 2", a card).</summary>
    public int Control(string text, string after)
    {
        var lines = Output.Substring(Output.LastIndexOf("   0 Window", StringComparison.Ordinal)).Split('\n');
        string line = lines.SkipWhile(l => !l.Contains(after)).First(l => l.Contains("  " + text));
        return int.Parse(line.Trim().Split(' ')[0]);
    }

    /// <summary>The number of the control captioned exactly `text` in a listing (the first after the one captioned `after`).</summary>
    public static int Num(IEnumerable<string> lines, string text, string after = null)
    {
        bool on = after == null;
        foreach (string l in lines)
        {
            var m = System.Text.RegularExpressions.Regex.Match(l, @"^\s*(\d+) \w+  (.*?)\s*$");
            if (!m.Success) continue;
            if (on && m.Groups[2].Value == text) return int.Parse(m.Groups[1].Value);
            on |= m.Groups[2].Value == after;
        }
        throw new InvalidOperationException("no control " + text);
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
    /// <param name="files">Files put in the sandbox before the start, by path inside it (a null text makes a folder).</param>
    public static StartRun Go(string script, string args = "host --players 3", string cfg = null, params (string Path, string Text)[] files)
    {
        if (!args.Contains("--port")) args += " --port " + FreePort();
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
        var seen = new List<string>();
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (seen) seen.Add(e.Data); };
        p.BeginOutputReadLine();
        int syncs = 0;
        foreach (string line in (script.Replace("\r", "") + "\nquit").Split('\n'))
        {
            bool tap = line.StartsWith("tap ");
            if (!tap && !line.StartsWith('@')) { p.StandardInput.WriteLine(line); continue; }
            // The start has run every line before once the marker comes back; for '@' the frame lets
            // a click before settle into the listing.
            string mark = $"unknown command 'sync#{++syncs}'";
            p.StandardInput.WriteLine((tap ? "menu" : "frames 1\nmenu\nworld") + "\nsync#" + syncs);
            p.StandardInput.Flush();
            string[] now;
            var until = DateTime.UtcNow.AddSeconds(60);
            do { Thread.Sleep(10); lock (seen) now = seen.ToArray(); }
            while (!now.Any(l => l.Contains(mark)) && !p.HasExited && DateTime.UtcNow < until);
            string input;
            try { input = tap ? Tap(now, line.Substring(4)) : run.At(line, now); }
            catch { p.Kill(); throw; }
            if (input != null) p.StandardInput.WriteLine(input);
        }
        p.StandardInput.Close();
        if (!p.WaitForExit(120_000)) p.Kill();
        p.WaitForExit();
        run.Output = string.Join("\n", seen) + "\n" + err.Result;
        return run;
    }

    /// <summary>
    /// A script line starting with '@', done by the runner once the start has run the lines before:
    /// `@click TEXT` clicks the first control captioned TEXT in the listing just made; `@type TEXT|VALUE`
    /// types VALUE into the first text field after it; `@append FILE|LINE` appends LINE ("\t" a tab)
    /// to a file in the sandbox, as another program would; `@wait FILE` waits (up to 60 s) until FILE exists,
    /// so that another start's `@append` of it (an absolute path) paces this one.
    /// </summary>
    string At(string line, string[] output)
    {
        string[] w = line.Substring(1).Split(' ', 2), arg = w[1].Split('|', 2);
        if (w[0] == "wait")
        {
            for (var until = DateTime.UtcNow.AddSeconds(60); !File.Exists(arg[0]) && DateTime.UtcNow < until;) Thread.Sleep(20);
            return null;
        }
        if (w[0] == "append")
        {
            File.AppendAllText(Path.Combine(Sandbox, arg[0]), arg[1].Replace("\\t", "\t") + "\n");
            return null;
        }
        int from = Array.FindLastIndex(output, l => l.StartsWith("   0 Window"));
        var menu = from < 0 ? new List<string>() : output.Skip(from).TakeWhile(l => !l.StartsWith("Level: ")).ToList();
        int at = menu.FindIndex(l => l.Length > 5 && l.Substring(5).Split("  ", 2).Last() == arg[0]);
        if (at < 0) throw new InvalidOperationException("no control '" + arg[0] + "' in the menu");
        if (w[0] == "type") at += menu.Skip(at).TakeWhile(l => !l.Contains(" TextField")).Count();
        return (w[0] == "type" ? "type " : "click ") + menu[at].Trim().Split(' ')[0] + (w[0] == "type" ? " " + arg[1] : "");
    }

    /// <summary>`tap A > B` in a script: clicks the first control whose text starts with B after the first that
    /// starts with A, in the menu as it stands then (numbers shift as the menu changes); `tap A > B := T` types T.</summary>
    static string Tap(string[] output, string path)
    {
        string text = string.Join("\n", output);
        var controls = text.Substring(Math.Max(0, text.LastIndexOf("   0 Window", StringComparison.Ordinal))).Split('\n')
            .Select(l => l.Trim().Split(' ', 3)).Where(w => w.Length == 3 && int.TryParse(w[0], out _)).ToList();
        int at = -1, eq = path.IndexOf(" := ", StringComparison.Ordinal);
        foreach (string part in (eq < 0 ? path : path.Substring(0, eq)).Split('>').Select(x => x.Trim()))
            if ((at = controls.FindIndex(at + 1, w => w[2].Trim().StartsWith(part, StringComparison.Ordinal))) < 0) break;
        return at < 0 ? $"tap: no control '{path}'" : eq < 0 ? "click " + controls[at][0] : $"type {controls[at][0]} {path.Substring(eq + 4)}";
    }
}
