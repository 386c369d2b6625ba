/*
 * Connects to the SoloSeek mod entirely through reflection: types are found by name among the
 * loaded assemblies, and their methods, properties and static config fields are cached in static
 * handles. Resolve runs once and fills the core handles. The other groups (mode switch,
 * enforcement hooks, seeker count, convert flag, maps, hunter picking and named settings) each
 * have their own Resolve method, which runs Resolve first and then fills only its own handles.
 * Every public member resolves first, calls through whatever handle exists and catches all
 * exceptions. When a handle is missing or a call throws, the member returns a fallback value or
 * does nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LanviVan;

/// <summary>
/// Talks to SoloSeek — but only if it's actually there. Everything here is by
/// reflection, so LanviVan has no compile or runtime dependency on it: without
/// SoloSeek installed these members quietly do nothing and <see cref="Present"/> is false.
/// That's the whole point — the two mods work together, separately.
/// </summary>
internal static class SeekBridge
{
    /// <summary>
    /// One-shot flag for Resolve. It is set even when the lookup fails, so a failed search is never
    /// repeated.
    /// </summary>
    private static bool _looked;
    private static Type? _hideAndSeek;
    private static Type? _modes;
    private static PropertyInfo? _running;
    private static MethodInfo? _tally;
    /// <summary>
    /// Both come from the modes type when it exists and from HideAndSeek otherwise.
    /// </summary>
    private static PropertyInfo? _phase, _headline;
    /// <summary>
    /// _start and _stop follow the same source choice as _phase, but _next always comes from
    /// HideAndSeek.
    /// </summary>
    private static MethodInfo? _start, _stop, _next;
    private static object? _enabledEntry;
    private static PropertyInfo? _enabledValue;
    private static object? _modeEntry;
    private static PropertyInfo? _modeValue;
    /// <summary>
    /// One-shot flag for ResolveMode. The count, convert, maps and picking groups instead use their
    /// own handle as the guard and search again while it is null.
    /// </summary>
    private static bool _modeLooked;
    private static Type? _enforcement;
    private static MethodInfo? _allowKill, _roleOfId;
    private static object? _countEntry, _convertEntry;
    private static PropertyInfo? _countValue, _convertValue;
    private static FieldInfo? _chosenMap;
    private static MethodInfo? _mapNames, _isPre, _togglePre, _clearPre;

    /// <summary>True once SoloSeek is noticed in the game.</summary>
    public static bool Present { get { Resolve(); return _hideAndSeek != null; } }

    private static void Resolve()
    {
        if (_looked) return;
        // The flag is set before the try, so an exception inside does not cause a retry on later
        // calls. Assemblies loaded after the first call are never seen.
        _looked = true;
        try
        {
            Type? plugin = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // This is reassigned on every pass, so it ends null when no assembly has the type.
                // Plugin is then looked up only in the assembly that had it.
                _hideAndSeek = asm.GetType("SoloSeek.HideAndSeek");
                if (_hideAndSeek == null) continue;
                plugin = asm.GetType("SoloSeek.Plugin");
                break;
            }
            // Returning here leaves every other handle null, which sends each public member to its
            // fallback.
            if (_hideAndSeek == null) { Plugin.Log.LogInfo("[LanviVan] SoloSeek not installed — hide and seek panel hidden."); return; }

            // The modes engine, when present, is a type of its own. Reach it by type name
            // (no hard reference) and prefer it.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // This search covers all assemblies again, not only the one that held HideAndSeek.
                _modes = asm.GetType("SoloSeek.Modes");
                if (_modes != null) break;
            }
            // The chosen type supplies the phase, headline, start and stop members below.
            var src = _modes ?? _hideAndSeek;
            const BindingFlags stat = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            // The modes engine names the live phase `Phase`; the baseline names it `Current`.
            _phase = src.GetProperty(_modes != null ? "Phase" : "Current", stat);
            _headline = src.GetProperty("Headline", stat);
            _start = src.GetMethod("StartRound", stat);
            _stop = src.GetMethod("StopRound", stat);
            _next = _hideAndSeek.GetMethod("NextLevel", stat);
            // _running and _tally exist only with the modes engine. Without them, RoundRunning
            // falls back to the phase name and Tally returns "".
            _running = _modes?.GetProperty("RoundRunning", stat);
            _tally = _modes?.GetMethod("Tally", stat);

            // The mode switch is a BepInEx config entry. Reflection reads its current value and
            // writes a new one.
            var enabledField = plugin?.GetField("Enabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // GetValue(null) reads the static field, which holds the config entry object. Its
            // Value property is then read and written on that instance.
            _enabledEntry = enabledField?.GetValue(null);
            if (_enabledEntry != null) _enabledValue = _enabledEntry.GetType().GetProperty("Value");

            Plugin.Log.LogInfo("[LanviVan] SoloSeek found — hide and seek panel available.");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] Couldn't reach SoloSeek: " + e.Message); _hideAndSeek = null; }
    }

    /// <summary>Whether the SoloSeek game mode is switched on. Live — read it again to see it's flipped.</summary>
    public static bool Enabled
    {
        // If the entry's Value is not a bool, the cast throws and the getter returns false.
        get { Resolve(); try { return _enabledValue != null && (bool)_enabledValue.GetValue(_enabledEntry)!; } catch (Exception ex) { Faults.Note(ex, "Enabled"); return false; } }
        // This silently does nothing when the entry was not found.
        set { Resolve(); try { _enabledValue?.SetValue(_enabledEntry, value); } catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] SoloSeek toggle failed: " + e.Message); } }
    }

    /// <summary>
    /// ToString turns the phase (an enum or any object) into its name. "Off" covers a missing
    /// property, a null value or a throw.
    /// </summary>
    public static string Phase { get { Resolve(); try { return _phase?.GetValue(null)?.ToString() ?? "Off"; } catch (Exception e) { Faults.Note(e, "Phase"); return "Off"; } } }

    public static string Headline { get { Resolve(); try { return _headline?.GetValue(null) as string ?? ""; } catch (Exception e) { Faults.Note(e, "Headline"); return ""; } } }

    /// <summary>
    /// Whether a round is actually running. Falls back to the phase
    /// when the modes engine isn't there.
    /// </summary>
    public static bool RoundRunning
    {
        get
        {
            Resolve();
            // A missing RoundRunning property, or a throw while reading it, falls through to the
            // phase check below.
            try { if (_running != null) return (bool)_running.GetValue(null)!; } catch (Exception e) { Faults.Note(e, "RoundRunning"); }
            string ph = Phase;
            // Exact, case-sensitive name match. For example, phase "Seeking" gives true, while
            // "Off" or "seeking" gives false.
            return ph == "Hiding" || ph == "Seeking" || ph == "Headstart" || ph == "Running";
        }
    }

    /// <summary>The run's score, ready to show. Empty when SoloSeek can't tell us.</summary>
    public static string Tally { get { Resolve(); try { return _tally?.Invoke(null, null) as string ?? ""; } catch (Exception e) { Faults.Note(e, "Tally"); return ""; } } }

    private static void ResolveMode()
    {
        Resolve();
        // If SoloSeek is absent, _modeLooked stays false, but Resolve is one-shot, so later calls
        // end here without searching again.
        if (_hideAndSeek == null || _modeLooked) return;
        _modeLooked = true;
        try
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var plugin = asm.GetType("SoloSeek.Plugin");
                if (plugin == null) continue;
                const BindingFlags stat = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                _modeEntry = plugin.GetField("Mode", stat)?.GetValue(null);
                // The loop breaks even when the Mode field is missing, so only the first assembly
                // holding Plugin is consulted and HasModes reads false.
                if (_modeEntry == null) break;
                _modeValue = _modeEntry.GetType().GetProperty("Value");
                break;
            }
        }
        catch (Exception e) { Faults.Note(e, "ResolveMode"); _modeValue = null; }
    }

    /// <summary>Whether the running SoloSeek has a mode switch at all.</summary>
    public static bool HasModes { get { ResolveMode(); return _modeValue != null; } }

    /// <summary>The active mode's name. Whatever SoloSeek says,
    /// so a mode added later works without any change here.</summary>
    public static string Mode { get { ResolveMode(); try { return _modeValue?.GetValue(_modeEntry)?.ToString() ?? "HideAndSeek"; } catch (Exception e) { Faults.Note(e, "Mode"); return "HideAndSeek"; } } }

    /// <summary>Steps to the next mode.</summary>
    public static void CycleMode()
    {
        ResolveMode();
        if (_modeValue == null) return;
        try
        {
            // The Value property's declared type is the enum, so the mode names come from that
            // type.
            var enumType = _modeValue.PropertyType;
            string[] names = Enum.GetNames(enumType);
            // An unknown current name gives -1, which steps to index 0. For example, with names
            // [A, B, C] and current C, i = 2 and (2+1)%3 = 0 gives A. With an unknown name,
            // (-1+1)%3 = 0 also gives A.
            int i  = Array.IndexOf(names, Mode);
            _modeValue.SetValue(_modeEntry, Enum.Parse(enumType, names[(i + 1) % names.Length]));
        }
        catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] Mode switch failed: " + e.Message); }
    }

    private static void ResolveEnforcement()
    {
        Resolve();
        // Because the guard is _enforcement itself, the assembly scan runs again on every call
        // while the Enforcement type is not found.
        if (_hideAndSeek == null || _enforcement != null) return;
        try
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                _enforcement = asm.GetType("SoloSeek.Enforcement");
                if (_enforcement == null) continue;
                const BindingFlags stat = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                // The exact (string, float) signature selects that overload, and the lookup
                // returns null if no such overload exists.
                _allowKill = _enforcement.GetMethod("AllowKill", stat, null,
                    new[] { typeof(string), typeof(float) }, null);
                break;
            }
            // RoleNameOf is looked up even when Enforcement was not found. It is searched only in
            // HideAndSeek's own assembly, and Modes is preferred over HideAndSeek.
            var modes = _hideAndSeek.Assembly.GetType("SoloSeek.Modes");
            const BindingFlags sFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            _roleOfId = modes?.GetMethod("RoleNameOf", sFlags) ?? _hideAndSeek.GetMethod("RoleNameOf", sFlags);
        }
        catch (Exception e) { _allowKill = null; Plugin.Log.LogWarning("[LanviVan] SeekBridge: couldn't find SoloSeek's role and kill hooks: " + e.Message); }
    }

    /// <summary>
    /// Opens one player's kill in SoloSeek's enforcement for a few seconds.
    /// It does not kill anyone.
    /// </summary>
    public static void AllowKill(string steamId, float seconds = 5f)
    {
        // Reading Present runs Resolve. Without SoloSeek, the enforcement lookup is skipped
        // entirely.
        if (!Present) return;
        ResolveEnforcement();
        // seconds is boxed as a float, so it matches the float parameter of the selected overload.
        try { _allowKill?.Invoke(null, new object[] { steamId, seconds }); }
        catch (Exception ex) { Faults.Note(ex, "AllowKill"); }
    }

    /// <summary>
    /// The role name SoloSeek gives a player, or "" when it has none or can't tell us.
    /// </summary>
    public static string RoleOf(string steamId)
    {
        if (!Present) return "";
        ResolveEnforcement();
        // A result that is not a string, including null, becomes "".
        try { return _roleOfId?.Invoke(null, new object[] { steamId }) as string ?? ""; }
        catch (Exception e) { Faults.Note(e, "RoleOf"); return ""; }
    }

    // ── Config ─────────────────────────────────────────────────────────────────
    // One reader for every setting: find the plugin's static ConfigEntry, cache the Value
    // property, then read or write it. Adding a setting is one line — no new plumbing.

    private static readonly Dictionary<string, object?> _entries = new();
    /// <summary>
    /// A null PropertyInfo is cached as well. A missing setting is therefore searched for, and
    /// logged, only once per field name.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo?> _values = new();

    private static bool ResolveSetting(string field, out object? entry, out PropertyInfo? value)
    {
        // Out parameters must be assigned before the early returns.
        entry = null; value = null;
        Resolve();
        if (_hideAndSeek == null) return false;
        // Cache hit: the entry is read from the paired dictionary, and true is returned only when
        // both entry and Value property are present.
        if (_values.TryGetValue(field, out value)) { _entries.TryGetValue(field, out entry); return value != null && entry != null; }
        try
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var plugin = asm.GetType("SoloSeek.Plugin");
                if (plugin == null) continue;
                const BindingFlags stat = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                entry = plugin.GetField(field, stat)?.GetValue(null);
                // A missing field ends the loop, leaving entry and value null, and that null
                // result is cached below.
                if (entry == null) break;
                value = entry.GetType().GetProperty("Value");
                break;
            }
        }
        catch (Exception e) { Faults.Note(e, "ResolveSetting"); entry = null; value = null; }
        // The cache is written on success, on a missing field and after an exception, so a failure
        // is not retried.
        _entries[field] = entry; _values[field] = value;
        if (value == null) Plugin.Log.LogInfo("[LanviVan] SoloSeek has no setting called '" + field + "' — hidden.");
        return value != null && entry != null;
    }

    /// <summary>
    /// The discarded outputs make this a presence test that also fills the cache.
    /// </summary>
    public static bool Has(string field) => ResolveSetting(field, out _, out _);

    public static bool GetBool(string field, bool fallback = false)
    {
        if (!ResolveSetting(field, out var entry, out var value)) return fallback;
        // value! is sound because ResolveSetting returned true only when both entry and value are
        // non-null. A non-bool Value throws on the cast and yields the fallback.
        try { return (bool)value!.GetValue(entry)!; } catch (Exception e) { Faults.Note(e, "GetBool"); return fallback; }
    }

    public static void SetBool(string field, bool on)
    {
        if (!ResolveSetting(field, out var entry, out var value)) return;
        try { value!.SetValue(entry, on); } catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] Couldn't set " + field + ": " + e.Message); }
    }

    public static string GetString(string field, string fallback = "")
    {
        if (!ResolveSetting(field, out var entry, out var value)) return fallback;
        // A Value that is not a string yields the fallback through `as`.
        try { return value!.GetValue(entry) as string ?? fallback; } catch (Exception e) { Faults.Note(e, "GetString"); return fallback; }
    }

    public static void SetString(string field, string text)
    {
        if (!ResolveSetting(field, out var entry, out var value)) return;
        try { value!.SetValue(entry, text); } catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] Couldn't set " + field + ": " + e.Message); }
    }

    /// <summary>Steps a choice setting to its next option. No-op if the entry is absent.</summary>
    public static void CycleString(string field, string[] choices)
    {
        // This guard keeps choices[0] and the modulo below from failing on an empty array.
        if (choices == null || choices.Length == 0) return;
        string now = GetString(field, choices[0]);
        // The match ignores case, and a value matching no choice gives -1.
        int i = Array.FindIndex(choices, x => x.Equals(now, StringComparison.OrdinalIgnoreCase));
        // For example, with choices [a, b, c] and current "B", i = 1 and (1+1+3)%3 = 2 selects
        // "c". With an unmatched value, i = -1 and (0+3)%3 = 0 selects "a".
        SetString(field, choices[(i + 1 + choices.Length) % choices.Length]);
    }

    private static void ResolveCount()
    {
        Resolve();
        // Guarded on _countValue, so when the field is missing the scan repeats on every access.
        if (_hideAndSeek == null || _countValue != null) return;
        try
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var plugin = asm.GetType("SoloSeek.Plugin");
                if (plugin == null) continue;
                const BindingFlags stat = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                // SeekerCount is the name of the static config field inside the SoloSeek plugin.
                _countEntry = plugin.GetField("SeekerCount", stat)?.GetValue(null);
                if (_countEntry == null) break;
                _countValue = _countEntry.GetType().GetProperty("Value");
                break;
            }
        }
        catch (Exception e) { Faults.Note(e, "ResolveCount"); _countValue = null; }
    }

    /// <summary>How many hunters a new game picks.</summary>
    public static int SeekerCount
    {
        // Defaults to 1 when unavailable. The cast requires the entry's Value to be an int,
        // otherwise the getter returns 1 through the catch.
        get { ResolveCount(); try { return _countValue != null ? (int)_countValue.GetValue(_countEntry)! : 1; } catch (Exception ex) { Faults.Note(ex, "SeekerCount"); return 1; } }
        set { ResolveCount(); try { _countValue?.SetValue(_countEntry, value); } catch (Exception ex) { Faults.Note(ex, "SeekerCount"); } }
    }

    /// <summary>Turns caught players into hunters in the same round.</summary>
    public static bool ConvertCaught
    {
        // False when the entry is missing or its value is not a bool.
        get { ResolveConvert(); try { return _convertValue != null && (bool)_convertValue.GetValue(_convertEntry)!; } catch (Exception ex) { Faults.Note(ex, "ConvertCaught"); return false; } }
        set { ResolveConvert(); try { _convertValue?.SetValue(_convertEntry, value); } catch (Exception ex) { Faults.Note(ex, "ConvertCaught"); } }
    }

    private static void ResolveConvert()
    {
        Resolve();
        // Like ResolveCount, the scan repeats while the handle stays null.
        if (_hideAndSeek == null || _convertValue != null) return;
        try
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var plugin = asm.GetType("SoloSeek.Plugin");
                if (plugin == null) continue;
                const BindingFlags stat = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                // The setting is read from the TaggedBecomeSeekers field, which this bridge
                // exposes as ConvertCaught.
                _convertEntry = plugin.GetField("TaggedBecomeSeekers", stat)?.GetValue(null);
                if (_convertEntry == null) break;
                _convertValue = _convertEntry.GetType().GetProperty("Value");
                break;
            }
        }
        catch (Exception e) { Faults.Note(e, "ResolveConvert"); _convertValue = null; }
    }

    // ── Map control + hunter picking ───────────────────────────────────────────

    private static void ResolveMaps()
    {
        Resolve();
        // Guarded on _chosenMap alone, so a missing field causes both lookups to run again on the
        // next access.
        if (_hideAndSeek == null || _chosenMap != null) return;
        const BindingFlags stat = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        // ChosenMap is a static field, not a property, so it is read and written with GetValue and
        // SetValue on null.
        _chosenMap = _hideAndSeek.GetField("ChosenMap", stat);
        _mapNames  = _hideAndSeek.GetMethod("MapNames", stat);
    }

    /// <summary>The map the next round builds, or "" for a random one.</summary>
    public static string ChosenMap
    {
        get { ResolveMaps(); try { return _chosenMap?.GetValue(null) as string ?? ""; } catch (Exception e) { Faults.Note(e, "ChosenMap"); return ""; } }
        // Null is written as "", so this setter never stores null in the field.
        set { ResolveMaps(); try { _chosenMap?.SetValue(null, value ?? ""); } catch (Exception e) { Faults.Note(e, "ChosenMap"); } }
    }

    /// <summary>Every loadable map, named.</summary>
    public static string[] MapNames()
    {
        ResolveMaps();
        // A result that is not a string array, or a missing method, gives an empty array rather
        // than null.
        try { return _mapNames?.Invoke(null, null) as string[] ?? Array.Empty<string>(); }
        catch (Exception e) { Faults.Note(e, "MapNames"); return Array.Empty<string>(); }
    }

    private static void ResolvePicking()
    {
        Resolve();
        // Only _isPre is checked, so this group is considered resolved once IsPreselected is
        // found.
        if (_hideAndSeek == null || _isPre != null) return;
        const BindingFlags stat = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        _isPre      = _hideAndSeek.GetMethod("IsPreselected", stat);
        _togglePre  = _hideAndSeek.GetMethod("TogglePreselected", stat);
        _clearPre   = _hideAndSeek.GetMethod("ClearPreselected", stat);
    }

    public static bool IsHunterPicked(string steamId)
    {
        ResolvePicking();
        // Returns false when the method is missing. A non-bool result throws on the cast and also
        // returns false.
        try { return _isPre != null && (bool)_isPre.Invoke(null, new object[] { steamId })!; }
        catch (Exception e) { Faults.Note(e, "IsHunterPicked"); return false; }
    }

    public static void ToggleHunter(string steamId)
    {
        ResolvePicking();
        // Does nothing when TogglePreselected was not found.
        try { _togglePre?.Invoke(null, new object[] { steamId }); }
        catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] SoloSeek pick failed: " + e.Message); }
    }

    public static void ClearHunters()
    {
        ResolvePicking();
        // ClearPreselected is called with no arguments.
        try { _clearPre?.Invoke(null, null); }
        catch (Exception e) { Faults.Note(e, "ClearHunters"); }
    }

    /// <summary>Starts a round through SoloSeek.</summary>
    public static void StartRound() => Invoke(_start);

    /// <summary>Advances to the next level through SoloSeek.</summary>
    public static void NextLevel() => Invoke(_next);

    public static void StopRound()
    {
        Resolve();
        // StopRound is called with one string argument, the stop message.
        try { _stop?.Invoke(null, new object[] { "Round stopped from the menu." }); }
        catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] SoloSeek call failed: " + e.Message); }
    }

    /// <summary>
    /// Shared by the parameterless round calls. Failures are logged as warnings rather than passed
    /// to Faults.Note.
    /// </summary>
    private static void Invoke(MethodInfo? m)
    {
        Resolve();
        try { m?.Invoke(null, null); }
        catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] SoloSeek call failed: " + e.Message); }
    }
}
