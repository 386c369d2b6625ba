using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Photon.Pun;
using LanviVan.Secure;
using UnityEngine;

namespace LanviVan;

/// <summary>What a client's values travel as.</summary>
internal static class ArgCodec
{
    /// <param name="t">The parameter's own type.</param>
    public static bool Supports(System.Type t) => t == typeof(bool) || t == typeof(int) || t == typeof(long) || t == typeof(float)
        || t == typeof(string) || t == typeof(string[]) || t.IsEnum || t == typeof(PlayerAvatar) || t == typeof(EnemyParent)
        || t == typeof(ExtractionPoint) || t == typeof(Level) || t == typeof(EnemySetup) || t == typeof(Item) || t == typeof(PrefabRef)
        || t == typeof(HashSet<ItemControl.Category>);

    public static void Write(MessageWriter w, System.Type t, object v)
    {
        // Null or any non-bool value is written as false.
        if (t == typeof(bool)) w.Bool(v is true);
        else if (t == typeof(int)) w.Int(v is int i ? i : 0);
        else if (t == typeof(long)) w.Long(v is long l ? l : 0);
        else if (t == typeof(float)) w.Float(v is float f ? f : 0f);
        else if (t == typeof(string)) w.Text(v as string);
        else if (t.IsEnum) w.Int(v is null ? 0 : System.Convert.ToInt32(v));

        else if (t == typeof(string[]))
        {
            // Capped at 64 to match the limit Read enforces. A longer list would otherwise fail on
            // the host.
            var list = (v as string[] ?? new string[0]).Take(64).ToArray();
            w.Int(list.Length);
            foreach (var s in list) w.Text(s);
        }
        else if (t == typeof(PlayerAvatar)) w.Int(v is PlayerAvatar a && a != null ? Moderation.ActorOf(a) : -1);
        else if (t == typeof(EnemyParent))
        {
            var pv = v is not EnemyParent e || e == null || e.photonView == null ? null : e.photonView;
            w.Int(pv != null ? pv.ViewID : -1);
        }
        else if (t == typeof(ExtractionPoint))
        {
            var x = v as ExtractionPoint;
            var p = x != null ? x.transform.position : Vector3.zero;
            w.Bool(x != null).Float(p.x).Float(p.y).Float(p.z);
        }
        else if (t == typeof(Level)) w.Text(v is Level lvl && lvl != null ? lvl.name : "");
        else if (t == typeof(EnemySetup) || t == typeof(Item) || t == typeof(PrefabRef)) w.Text(CatalogArg(v));
        else if (t == typeof(HashSet<ItemControl.Category>))
        {
            var set = v as HashSet<ItemControl.Category> ?? new HashSet<ItemControl.Category>();
            w.Int(set.Count);
            foreach (var c in set) w.Int((int)c);
        }
        else throw new System.NotSupportedException(t.Name);
    }

    public static object Read(MessageReader r, System.Type t)
    {
        if (t == typeof(bool)) return r.Bool();
        if (t == typeof(int)) return r.Int();
        if (t == typeof(long)) return r.Long();
        if (t == typeof(float)) return r.Float();
        if (t == typeof(string)) return r.Text();
        if (t.IsEnum)
        {
            var raw = r.Int();
            // Values outside the enum are refused rather than cast through.
            if (!System.Enum.IsDefined(t, raw)) throw new System.IO.InvalidDataException($"{raw} is not a {t.Name}");
            return System.Enum.ToObject(t, raw);
        }
        if (t == typeof(string[]))
        {
            var count = r.Int();
            // A negative or huge count is rejected before any array is sized from it.
            if (count < 0 || count > 64) throw new System.IO.InvalidDataException("too many strings");
            var list = new string[count];
            for (int i = 0; i < count; i++) list[i] = r.Text();
            return list;
        }
        if (t == typeof(PlayerAvatar))
        {
            var who = r.Int();
            // A null avatar is written as -1, so any non-positive actor means "no player".
            if (who <= 0) return null;
            return Moderation.AvatarForActor(who) ?? throw new System.IO.InvalidDataException("that player has left");
        }
        if (t == typeof(EnemyParent))
        {
            var id = r.Int();
            // Non-positive ids mean "none" and never reach PhotonView.Find.
            var view = id > 0 ? PhotonView.Find(id) : null;
            var enemy = view != null ? view.GetComponent<EnemyParent>() : null;
            if (enemy == null) throw new System.IO.InvalidDataException("that monster is gone");
            return enemy;
        }
        if (t == typeof(ExtractionPoint))
        {
            var set = r.Bool();
            // All three floats are read even when the flag is false, because Write always sends
            // them; returning before reading them would leave the rest of the message out of step.
            var p = new Vector3(r.Float(), r.Float(), r.Float());
            if (!set) return null;
            // The extraction is named by where it is: the nearest one within three units.
            var near = DevActions.AllExtractions().OrderBy(e => (e.transform.position - p).sqrMagnitude).FirstOrDefault();
            // 9 is three units squared, compared against the squared distance.
            if (near == null || (near.transform.position - p).sqrMagnitude > 9f) throw new System.IO.InvalidDataException("no extraction there");
            return near;
        }
        if (t == typeof(Level))
        {
            var name = r.Text();
            return AllLevels().FirstOrDefault(l => l != null && l.name == name) ?? throw new System.IO.InvalidDataException($"no level '{name}'");
        }
        if (t == typeof(EnemySetup) || t == typeof(Item) || t == typeof(PrefabRef))
        {
            var arg = r.Text();
            // The catalog lists must be built before they are searched.
            SpawnCatalog.EnsureBuilt();
            var list = t == typeof(EnemySetup) ? SpawnCatalog.Enemies : t == typeof(Item) ? SpawnCatalog.Items : SpawnCatalog.Valuables;
            // The type check stops an entry from another list that shares the same Arg from being
            // returned as the wrong type.
            foreach (var e in list) if (e.Arg == arg && e.Payload != null && t.IsInstanceOfType(e.Payload)) return e.Payload;
            throw new System.IO.InvalidDataException($"the host has no '{arg}'");
        }
        if (t == typeof(HashSet<ItemControl.Category>))
        {
            var count = r.Int();
            if (count < 0 || count > 16) throw new System.IO.InvalidDataException("too many categories");
            var set = new HashSet<ItemControl.Category>();
            for (int i = 0; i < count; i++)
            {
                var raw = r.Int();
                if (!System.Enum.IsDefined(typeof(ItemControl.Category), raw)) throw new System.IO.InvalidDataException("unknown category");
                set.Add((ItemControl.Category)raw);
            }
            return set;
        }
        throw new System.NotSupportedException(t.Name);
    }

    /// <summary>
    /// An instance, named by finding exactly it in the list we gave out. No instance names,
    /// fields or members go over the wire, so there is no reflection to widen by sending one.
    /// </summary>
    private static string CatalogArg(object payload)
    {
        if (payload == null) return "";
        foreach (var list in new[] { SpawnCatalog.Enemies, SpawnCatalog.Items, SpawnCatalog.Valuables })
            foreach (var e in list)
                if (e.Payload == payload) return Relay.Clip(e.Arg);
        // Write refuses payloads not in the lists, so the host never receives a name it can't
        // resolve.
        throw new System.IO.InvalidDataException("that isn't in the spawn list");
    }

    private static IEnumerable<Level> AllLevels()
    {
        return MiniGames.Levels();
    }
}

/// <summary>Reads a setting from the host's file so the screen shows what the host actually has.</summary>
internal static class Hosted
{
    public static T Get<T>(ConfigEntry<T> entry)
    {
        if (Relay.TryHostSetting(entry, out var raw))
            try { return (T)TomlTypeConverter.ConvertToValue(raw, typeof(T)); } catch { }
        return entry.Value;
    }

    public static void Set<T>(ConfigEntry<T> entry, T value)
    {
        if (entry == null) return;
        string raw;
        // A value that can't be written as text is applied locally only.
        try { raw = TomlTypeConverter.ConvertToString(value, typeof(T)); }
        catch { entry.Value = value; return; }
        // On the host there's no channel to send through, and refusing would leave a
        // setting nobody can change.
        if (!Relay.SendSetting(entry, raw)) entry.Value = value;
    }
}

/// <summary>
/// Caches scene-wide object lookups for a few seconds, so repeated callers share one scan.
/// </summary>
internal static class SceneScan
{
    private sealed class Entry { public Object[] Items; public float Until; }
    private static readonly Dictionary<System.Type, Entry> _cache = new Dictionary<System.Type, Entry>();

    /// <summary>Every object of the type in the scene, from a scan no older than the given seconds.</summary>
    internal static T[] All<T>(float seconds = 3f) where T : Object
    {
        var type = typeof(T);
        if (_cache.TryGetValue(type, out var hit) && Time.unscaledTime < hit.Until
            && hit.Items is T[] cached && Alive(hit.Items)) return cached;
        var fresh = Object.FindObjectsOfType<T>();
        _cache[type] = new Entry { Items = fresh, Until = Time.unscaledTime + seconds };
        return fresh;
    }

    /// <summary>A scene swap destroys what the last scan found while the cache still had time on it.</summary>
    private static bool Alive(Object[] items) => items.Length == 0 || items[0] != null;

    /// <summary>Drops every cached scan.</summary>
    internal static void Clear() => _cache.Clear();
}

/// <summary>
/// Runs the heavier periodic work under a shared per-frame budget. Paced tasks run when they
/// come due, until the frame's budget is spent; whatever is left waits for a later frame.
/// Nothing is skipped, only deferred a frame.
/// </summary>
internal static class Scheduler
{
    internal enum When { Frame, Critical, Paced }

    /// <param name="interval">The task's cadence in seconds (0 for a per-frame task).</param>
    internal static void Add(string name, System.Action body, When kind, float interval = 0f, System.Func<bool> allowed = null)
    {
        // Stagger the first run by the task's place in the list, so the timed ones don't all come due in one frame right after load.
        var jitter = interval > 0f ? interval * (_tasks.Count % 8) / 8f : 0f;
        _tasks.Add(new Task { Name = name, Body = body, Allowed = allowed, Kind = kind, Interval = interval, NextDue = Time.unscaledTime + jitter });
    }

    private sealed class Task
    {
        public string Name; public System.Action Body; public System.Func<bool> Allowed;
        public When Kind; public float Interval; public float NextDue;
        public float WorstMs; public float LastMs; public int Runs; public int Deferrals;
        /// <summary>Milliseconds spent since the last <see cref="ResetTotals"/>.</summary>
        public double TotalMs;
    }

    private static readonly List<Task> _tasks = new List<Task>();
    private static readonly Stopwatch _watch = new Stopwatch();

    /// <summary>The per-frame budget for paced tasks, in milliseconds.</summary>
    private const float BudgetMs = 1.5f;

    /// <summary>Last frame's paced cost, so the overlay can show it.</summary>
    internal static float LastFrameMs { get; private set; }

    /// <summary>One distinct error per task is reported — a broken task in the list shouldn't bury the log under the same line thousands of times.</summary>
    private static readonly HashSet<string> _reported = new HashSet<string>();

    internal static void RunDue()
    {
        var now = Time.unscaledTime;
        float spent = 0f;
        for (int i = 0; i < _tasks.Count; i++)
        {
            var t = _tasks[i];
            // Frame and Critical tasks ignore NextDue and the budget, but their time still adds to
            // spent. Tasks earlier in the list therefore get the budget first.
            if (t.Kind != When.Frame && t.Kind != When.Critical && now < t.NextDue) continue;
            // A disallowed task is neither deferred nor rescheduled. It stays due and runs on the
            // first frame it is allowed.
            if (t.Allowed != null && !t.Allowed()) continue;
            // The budget is checked before a task runs, so one slow task can overrun it: 1.4ms
            // spent plus a 3ms task gives 4.4ms. A deferred task keeps its NextDue, so it is still
            // due next frame.
            if (t.Kind == When.Paced && spent >= BudgetMs) { t.Deferrals++; continue; }  // not now — next frame, none lost.
            // The next run is set from now, not from the old due time, so a late task doesn't
            // catch up in a burst. It is set before the body runs, so a task that throws still
            // waits its interval.
            if (t.Interval > 0f) t.NextDue = now + t.Interval;
            _watch.Restart();
            try { t.Body(); }
            catch (System.Exception e)
            {
                // Isolate the throw to this one task, report it once, keep the whole list running.
                if (_reported.Add(t.Name + "|" + (e.StackTrace ?? e.Message)))
                    Plugin.Log.LogError($"[LanviVan] {t.Name} threw {e.GetType().Name}: {e.Message} " +
                        $"(further repeats of this one stay quiet)\n{e}");
            }
            _watch.Stop();
            var ms = (float)_watch.Elapsed.TotalMilliseconds;
            // Runs that threw are timed and counted too.
            t.LastMs = ms; t.Runs++; if (ms > t.WorstMs) t.WorstMs = ms;
            t.TotalMs += ms;
            spent += ms;
        }
        // This covers every task that ran this frame, not only the paced ones.
        LastFrameMs = spent;
    }

    /// <summary>Runs each body once, reporting a failure the same way as <see cref="RunDue"/>.</summary>
    internal static void RunOnce((string, System.Action)[] items)
    {
        foreach (var (name, body) in items)
            try { body(); }
            catch (System.Exception e)
            {
                if (_reported.Add(name + "|" + (e.StackTrace ?? e.Message)))
                    Plugin.Log.LogError($"[LanviVan] {name} threw {e.GetType().Name}: {e.Message} " +
                        $"(further repeats of this one stay quiet)\n{e}");
            }
    }

    /// <summary>The slowest tasks by worst-case time: what to look at when a frame gets
    /// expensive, without a profiler attached.</summary>
    internal static string Worst(int count)
    {
        // Sorting a copy keeps _tasks in its own order, which decides who gets the budget first.
        var ordered = new List<Task>(_tasks);
        ordered.Sort((a, b) => b.WorstMs.CompareTo(a.WorstMs));
        var sb = new StringBuilder();
        for (int i = 0; i < count && i < ordered.Count; i++)
        {
            // The list is sorted worst-first, so once one task is this cheap, all the rest are
            // too.
            if (ordered[i].WorstMs <= 0.05f) break;
            if (sb.Length > 0) sb.Append("   ");
            sb.Append($"{Short(ordered[i].Name)} {ordered[i].WorstMs:0.0}ms");
        }
        return sb.Length == 0 ? "nothing measurable" : sb.ToString();
    }

    /// <summary>How many paced tasks were pushed to a later frame, across the session — the visible sign the budget is doing its job.</summary>
    internal static int Deferrals { get { int n = 0; foreach (var t in _tasks) n += t.Deferrals; return n; } }

    /// <summary>Clears the worst-case, run and deferral counters.</summary>
    internal static void ResetStats() { foreach (var t in _tasks) { t.WorstMs = 0f; t.Runs = 0; t.Deferrals = 0; } }

    /// <summary>Each task's time since <see cref="ResetTotals"/> in microseconds per frame, dearest first,
    /// after their sum: "us/f=12.3 AntiCheat.Poll=4.1 Relay.Tick=2.0". Tasks under 0.05 are left out.</summary>
    internal static string TotalsPerFrame(int frames)
    {
        if (frames <= 0) frames = 1;
        var ordered = new List<Task>(_tasks);
        ordered.Sort((a, b) => b.TotalMs.CompareTo(a.TotalMs));
        double sum = 0;
        foreach (var t in ordered) sum += t.TotalMs;
        var sb = new StringBuilder();
        sb.Append("us/f=").Append((sum * 1000.0 / frames).ToString("0.0"));
        foreach (var t in ordered)
        {
            double us = t.TotalMs * 1000.0 / frames;
            if (us < 0.05) break;
            sb.Append(' ').Append(t.Name).Append('=').Append(us.ToString("0.0"));
        }
        return sb.ToString();
    }

    /// <summary>Starts a new window for <see cref="TotalsPerFrame"/>.</summary>
    internal static void ResetTotals() { foreach (var t in _tasks) t.TotalMs = 0; }

    private static string Short(string name)
    {
        // Keeps the owner: "ToggleMenu.<Start>b__..." → "ToggleMenu".
        var dot = name.IndexOf('.');
        // A name with no dot, or one starting with a dot, is kept whole.
        return dot > 0 ? name.Substring(0, dot) : name;
    }
}
