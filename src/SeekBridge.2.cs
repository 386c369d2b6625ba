/*
 * Finds an optional hide-and-seek assembly at runtime by type name and reads or drives it only
 * through reflection, so nothing here links against it. Resolve runs once and sets _hideAndSeek,
 * which Present and each section resolver test first. The section resolvers (mode, enforcement,
 * settings, seeker count, conversion, maps, hunter picks) then look up their own members lazily on
 * first use and keep them in static fields. When a member is missing or a call throws, getters
 * return fixed defaults such as "Off", "", false, 1 or "HideAndSeek", and setters and actions do
 * nothing or log a warning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LanviVan
{
    /// <summary>
    /// The SoloSeek bridge — LanviVan reads and drives SoloSeek without a
    /// hard dependency.
    ///
    /// SoloSeek is a separate DLL, so LanviVan never references it; it
    /// finds SoloSeek's HideAndSeek class at runtime and calls it through
    /// reflection. Everything degrades to safe defaults (Present == false)
    /// when SoloSeek isn't installed, and every lookup is cached — these
    /// get called many times per second by the UI.
    /// </summary>
    internal static class SeekBridge
    {
        // ── Resolution ──
        private static bool _looked;
        /// <summary>
        /// Non-null only when the type was found and the rest of Resolve did not throw, because the
        /// catch block resets it to null.
        /// </summary>
        private static Type _hideAndSeek;
        /// <summary>
        /// Null on builds without the Modes type; the phase, headline, start and stop members then
        /// come from HideAndSeek, and _running and _tally stay null.
        /// </summary>
        private static Type _modes;
        private static PropertyInfo _running;
        private static MethodInfo _tally;
        private static PropertyInfo _phase, _headline;
        private static MethodInfo _start, _stop, _next;
        /// <summary>
        /// Instance held by the plugin's static Enabled field; _enabledValue is its Value property
        /// and is always read and written against this object.
        /// </summary>
        private static object _enabledEntry;
        private static PropertyInfo _enabledValue;
        /// <summary>
        /// Both maps are keyed by field name and filled by ResolveSetting; a stored null means the
        /// field was looked up and not found, so the assembly scan is not repeated.
        /// </summary>
        private static readonly Dictionary<string, object> _entries = new Dictionary<string, object>();
        private static readonly Dictionary<string, PropertyInfo> _values = new Dictionary<string, PropertyInfo>();

        /// <summary>True when SoloSeek is loaded and its panel should show.</summary>
        public static bool Present { get { Resolve(); return _hideAndSeek != null; } }

        /// <summary>
        /// Scans every loaded assembly for the HideAndSeek type, then a second time for Modes, and
        /// caches all round members from whichever type hosts them.
        /// </summary>
        private static void Resolve()
        {
            if (_looked) return;
            // Set before the try, so an absent or failed lookup is never retried, and an assembly
            // loaded after the first call is never seen.
            _looked = true;
            try
            {
                Type plugin = null;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Overwritten on each pass, so it ends null when no assembly has the type;
                    // Plugin is taken from the same assembly that matched.
                    _hideAndSeek = a.GetType("SoloSeek.HideAndSeek");
                    if (_hideAndSeek != null) { plugin = a.GetType("SoloSeek.Plugin"); break; }
                }
                if (_hideAndSeek == null)
                {
                    Plugin.Log.LogInfo("[LanviVan] SoloSeek not installed — hide and seek panel hidden.");
                    return;
                }

                // Modes hold the game-mode state machine.
                // Older SoloSeek has no Modes class — fall back to the round's
                // own Current/StartRound/StopRound members.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Modes is searched across all assemblies, not just the one holding
                    // HideAndSeek.
                    _modes = a.GetType("SoloSeek.Modes");
                    if (_modes != null) break;
                }
                // For example, with Modes present, Phase reads Modes.Phase; without it, Phase
                // reads HideAndSeek.Current and StartRound comes from HideAndSeek.
                Type host = _modes ?? _hideAndSeek;
                _phase    = host.GetProperty(_modes != null ? "Phase" : "Current",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _headline = host.GetProperty("Headline",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _start    = host.GetMethod("StartRound", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _stop     = host.GetMethod("StopRound", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // NextLevel is always taken from HideAndSeek, whether or not Modes exists.
                _next     = _hideAndSeek.GetMethod("NextLevel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // The null-conditional leaves these null on older builds, which makes RoundRunning
                // fall back to phase names and Tally return "".
                _running  = _modes?.GetProperty("RoundRunning", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _tally    = _modes?.GetMethod("Tally", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                // plugin is null when HideAndSeek's assembly has no Plugin type, and the enabled
                // toggle then stays unavailable.
                FieldInfo enabled = plugin != null ? plugin.GetField("Enabled",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) : null;
                _enabledEntry = enabled != null ? enabled.GetValue(null) : null;
                // Value is looked up on the entry's runtime type, so the bool cast happens only
                // when Enabled is read.
                if (_enabledEntry != null) _enabledValue = _enabledEntry.GetType().GetProperty("Value");
                Plugin.Log.LogInfo("[LanviVan] SoloSeek found — hide and seek panel available.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[LanviVan] Couldn't reach SoloSeek: " + e.Message);
                // Clearing this makes Present false, even if some members were already cached
                // before the exception.
                _hideAndSeek = null;
            }
        }

        public static bool Enabled
        {
            // A missing entry, a failed read or a non-bool value all read as false.
            get { Resolve(); try { return _enabledValue != null && (bool)_enabledValue.GetValue(_enabledEntry); } catch { return false; } }
            // With no entry the null-conditional makes the assignment a silent no-op.
            set { Resolve(); try { _enabledValue?.SetValue(_enabledEntry, value); } catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] SoloSeek toggle failed: " + e.Message); } }
        }

        /// <summary>
        /// ToString gives the enum member name, which RoundRunning compares against literal names.
        /// </summary>
        public static string Phase      { get { Resolve(); try { return _phase?.GetValue(null)?.ToString()    ?? "Off"; } catch { return "Off"; } } }
        public static string Headline   { get { Resolve(); try { return _headline?.GetValue(null) as string   ?? ""; }    catch { return ""; } } }
        public static bool   RoundRunning
        {
            get
            {
                Resolve();
                // The empty catch lets a failed read fall through to the phase-name test below.
                try { if (_running != null) return (bool)_running.GetValue(null); } catch { }
                string p = Phase;
                // Example: phase "Seeking" gives true, while "Off", the default when nothing is
                // reachable, gives false.
                return p == "Hiding" || p == "Seeking" || p == "Headstart" || p == "Running";
            }
        }
        public static string Tally
        {
            get
            {
                Resolve();
                // A result that is not a string becomes "".
                try { return _tally?.Invoke(null, null) as string ?? ""; }
                catch { return ""; }
            }
        }

        // ── Game mode ──
        private static object _modeEntry;
        private static PropertyInfo _modeValue;
        /// <summary>
        /// Needed because _modeValue stays null on builds without Mode, so it cannot mark the
        /// lookup as done by itself.
        /// </summary>
        private static bool _modeLooked;

        private static void ResolveMode()
        {
            Resolve();
            // When the assembly is absent the flag is never set, but Resolve never finds it later
            // anyway.
            if (_hideAndSeek == null || _modeLooked) return;
            _modeLooked = true;
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type plugin = a.GetType("SoloSeek.Plugin");
                    if (plugin == null) continue;
                    _modeEntry = plugin.GetField("Mode",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                    // The scan stops at the first Plugin type found, whether or not it has Mode.
                    if (_modeEntry == null) break;   // old SoloSeek — no Mode switch
                    _modeValue = _modeEntry.GetType().GetProperty("Value");
                    break;
                }
            }
            catch { _modeValue = null; }
        }

        /// <summary>True when this SoloSeek build can switch game modes.</summary>
        public static bool HasModes { get { ResolveMode(); return _modeValue != null; } }

        public static string Mode
        {
            // A missing or unreadable mode reads as "HideAndSeek".
            get { ResolveMode(); try { return _modeValue?.GetValue(_modeEntry)?.ToString() ?? "HideAndSeek"; } catch { return "HideAndSeek"; } }
        }

        /// <summary>Switch to the next game mode (the config enum's ring).</summary>
        public static void CycleMode()
        {
            ResolveMode();
            if (_modeValue == null) return;
            try
            {
                // The enum type comes from the Value property itself, so the ring follows whatever
                // members that enum declares, in declaration order.
                Type enumType = _modeValue.PropertyType;
                string[] names = Enum.GetNames(enumType);
                // A name not in the list gives -1. Example: names [A, B, C] with C current gives
                // (2+1)%3 = 0, so A; with an unknown name it gives (−1+1)%3 = 0, so A as well.
                int i = System.Array.IndexOf(names, Mode);
                string next = names[(i + 1) % names.Length];
                // Enum.Parse turns the name back into a boxed enum value that SetValue accepts.
                _modeValue.SetValue(_modeEntry, Enum.Parse(enumType, next));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[LanviVan] Mode switch failed: " + e.Message);
            }
        }

        // ── Kill enforcement ──
        private static Type _enforcement;
        /// <summary>
        /// Resolved against the (string, float) overload exactly, so other overloads are not picked
        /// up.
        /// </summary>
        private static MethodInfo _allowKill;
        private static MethodInfo _roleOfId;

        private static void ResolveEnforcement()
        {
            Resolve();
            // The guard tests _enforcement, so a build without the Enforcement type repeats the
            // assembly scan on every call.
            if (_hideAndSeek == null || _enforcement != null) return;
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    _enforcement = a.GetType("SoloSeek.Enforcement");
                    if (_enforcement != null) break;
                }
                // The four-argument GetMethod matches by parameter types; no match leaves
                // _allowKill null and AllowKill does nothing.
                _allowKill = _enforcement?.GetMethod("AllowKill",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(string), typeof(float) }, null);
                // RoleNameOf is looked up on HideAndSeek even when Enforcement is absent.
                _roleOfId = _hideAndSeek.GetMethod("RoleNameOf",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            }
            catch { _allowKill = null; }
        }

        /// <summary>Mark a player as a legitimate kill for the next few seconds.</summary>
        public static void AllowKill(string steamId, float seconds = 5f)
        {
            if (!Present) return;
            ResolveEnforcement();
            // Failures are swallowed without logging.
            try { _allowKill?.Invoke(null, new object[] { steamId, seconds }); } catch { }
        }

        /// <summary>The player's role name in the round, or "" when unknown.</summary>
        public static string RoleOf(string steamId)
        {
            if (!Present) return "";
            ResolveEnforcement();
            // An unknown method, a non-string result or an exception all give "".
            try { return _roleOfId?.Invoke(null, new object[] { steamId }) as string ?? ""; }
            catch { return ""; }
        }

        // ── Generic Plugin-field accessors ──
        // Settings live on SoloSeek's Plugin, not HideAndSeek, so they get
        // their own resolver; the entries cache so each call is just a
        // PropertyInfo read.
        private static bool ResolveSetting(string field, out object entry, out PropertyInfo value)
        {
            // The outs are cleared first so every early return hands back nulls.
            entry = null; value = null;
            Resolve();
            if (_hideAndSeek == null) return false;
            // Cache hit: a cached null returns false without scanning or logging again.
            if (_values.TryGetValue(field, out value)) { _entries.TryGetValue(field, out entry); return value != null && entry != null; }
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type plugin = a.GetType("SoloSeek.Plugin");
                    if (plugin == null) continue;
                    FieldInfo f = plugin.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    entry = f?.GetValue(null);
                    // Only the first Plugin type found is consulted, even if it lacks the field.
                    if (entry == null) break;   // an older SoloSeek without this setting
                    value = entry.GetType().GetProperty("Value");
                    break;
                }
            }
            catch { entry = null; value = null; }
            // Results are cached even on failure, so the "no setting" log below appears at most
            // once per field name.
            _entries[field] = entry;
            _values[field] = value;
            if (value == null) Plugin.Log.LogInfo($"[LanviVan] SoloSeek has no setting called '{field}' — hidden.");
            return value != null && entry != null;
        }

        /// <summary>True when this SoloSeek build has the named setting.</summary>
        public static bool Has(string field) { return ResolveSetting(field, out _, out _); }

        public static bool GetBool(string field, bool fallback = false)
        {
            if (!ResolveSetting(field, out object entry, out PropertyInfo value)) return fallback;
            // A setting that is not a bool fails the cast and returns the fallback.
            try { return (bool)value.GetValue(entry); } catch { return fallback; }
        }

        public static void SetBool(string field, bool on)
        {
            if (!ResolveSetting(field, out object entry, out PropertyInfo value)) return;
            // SetValue with a bool on a differently typed setting throws and is logged.
            try { value.SetValue(entry, on); }
            catch (Exception e) { Plugin.Log.LogWarning($"[LanviVan] Couldn't set {field}: " + e.Message); }
        }

        /// <summary>Current value of a string setting, or fallback when missing.</summary>
        public static string GetString(string field, string fallback = "")
        {
            if (!ResolveSetting(field, out object entry, out PropertyInfo value)) return fallback;
            // A null or non-string value returns the fallback.
            try { return value.GetValue(entry) as string ?? fallback; } catch { return fallback; }
        }

        public static void SetString(string field, string text)
        {
            if (!ResolveSetting(field, out object entry, out PropertyInfo value)) return;
            try { value.SetValue(entry, text); }
            catch (Exception e) { Plugin.Log.LogWarning($"[LanviVan] Couldn't set {field}: " + e.Message); }
        }

        /// <summary>Step a string setting through a fixed ring (wraps around).</summary>
        public static void CycleString(string field, string[] choices)
        {
            // With no choices there is nothing to step through, so the setting is left unchanged.
            if (choices == null || choices.Length == 0) return;
            string now = GetString(field, choices[0]);
            // Matching ignores case. Example: choices ["Small","Large"] with "large" stored gives
            // i = 1, so (1+1+2)%2 = 0 and "Small" is written; no match gives i = -1, so (−1+1+2)%2
            // = 0 and the first choice.
            int i = Array.FindIndex(choices, x => x.Equals(now, StringComparison.OrdinalIgnoreCase));
            // Adding choices.Length keeps the dividend non-negative when i is -1.
            SetString(field, choices[(i + 1 + choices.Length) % choices.Length]);
        }

        // ── SeekerCount / TaggedBecomeSeekers / ChosenMap ──
        private static object _countEntry;
        private static PropertyInfo _countValue;
        private static object _convertEntry;
        private static PropertyInfo _convertValue;
        /// <summary>
        /// A static field on HideAndSeek rather than a plugin setting, read and written with a null
        /// target.
        /// </summary>
        private static FieldInfo _chosenMap;
        private static MethodInfo _mapNames;

        private static void ResolveCount()
        {
            Resolve();
            // Guarded on _countValue, so a build without SeekerCount rescans the assemblies on
            // each call.
            if (_hideAndSeek == null || _countValue != null) return;
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type plugin = a.GetType("SoloSeek.Plugin");
                    if (plugin == null) continue;
                    _countEntry = plugin.GetField("SeekerCount",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                    if (_countEntry == null) break;   // older SoloSeek — no SeekerCount
                    _countValue = _countEntry.GetType().GetProperty("Value");
                    break;
                }
            }
            catch { _countValue = null; }
        }

        /// <summary>How many seekers a round starts with.</summary>
        public static int SeekerCount
        {
            // Older SoloSeek has no SeekerCount: entry is null, Has() is
            // false, and this getter reads it as 1 (one seeker) — so nothing
            // there should ever write through this setter.
            get { ResolveCount(); try { return _countValue != null ? (int)_countValue.GetValue(_countEntry) : 1; } catch { return 1; } }
            // Failures and missing entries are swallowed without a log.
            set { ResolveCount(); try { _countValue?.SetValue(_countEntry, value); } catch { } }
        }

        /// <summary>Whether tagged players become seekers (SoloSeek's
        /// TaggedBecomeSeekers setting).</summary>
        public static bool ConvertCaught
        {
            // A missing setting reads as false, so conversion counts as off.
            get { ResolveConvert(); try { return _convertValue != null && (bool)_convertValue.GetValue(_convertEntry); } catch { return false; } }
            set { ResolveConvert(); try { _convertValue?.SetValue(_convertEntry, value); } catch { } }
        }

        private static void ResolveConvert()
        {
            Resolve();
            // Same lazy pattern as ResolveCount; a missing setting rescans on every call.
            if (_hideAndSeek == null || _convertValue != null) return;
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type plugin = a.GetType("SoloSeek.Plugin");
                    if (plugin == null) continue;
                    _convertEntry = plugin.GetField("TaggedBecomeSeekers",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                    // The entry stays null and the getter reports false.
                    if (_convertEntry == null) break;   // older SoloSeek — OFF
                    _convertValue = _convertEntry.GetType().GetProperty("Value");
                    break;
                }
            }
            catch { _convertValue = null; }
        }

        private static void ResolveMaps()
        {
            Resolve();
            // A missing ChosenMap field keeps the guard open, so both lookups repeat on each call.
            if (_hideAndSeek == null || _chosenMap != null) return;
            _chosenMap = _hideAndSeek.GetField("ChosenMap", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            _mapNames  = _hideAndSeek.GetMethod("MapNames", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        }

        /// <summary>The specific level for the next round ("" = random).</summary>
        public static string ChosenMap
        {
            // A null or non-string value reads as "", which the summary treats as a random map.
            get { ResolveMaps(); try { return _chosenMap?.GetValue(null) as string ?? ""; } catch { return ""; } }
            // Null is stored as "", so clearing the choice always means random.
            set { ResolveMaps(); try { _chosenMap?.SetValue(null, value ?? ""); } catch { } }
        }

        /// <summary>The level names SoloSeek offers for ChosenMap.</summary>
        public static string[] MapNames()
        {
            ResolveMaps();
            // A missing method or a result that is not a string[] gives an empty array, never
            // null.
            try { return _mapNames?.Invoke(null, null) as string[] ?? new string[0]; }
            catch { return new string[0]; }
        }

        // ── Preselected hunters ──
        private static MethodInfo _isPre, _togglePre, _clearPre;

        private static void ResolvePicking()
        {
            Resolve();
            // The guard checks only _isPre, so a build without IsPreselected repeats all three
            // lookups each time.
            if (_hideAndSeek == null || _isPre != null) return;
            _isPre       = _hideAndSeek.GetMethod("IsPreselected", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            _togglePre   = _hideAndSeek.GetMethod("TogglePreselected", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            _clearPre    = _hideAndSeek.GetMethod("ClearPreselected", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        }

        public static bool IsHunterPicked(string steamId)
        {
            ResolvePicking();
            // Missing method or a failed call reads as "not picked".
            try { return _isPre != null && (bool)_isPre.Invoke(null, new object[] { steamId }); }
            catch { return false; }
        }

        public static void ToggleHunter(string steamId)
        {
            ResolvePicking();
            // Each call passes the id straight through; whether it adds or removes is left to the
            // target method.
            try { _togglePre?.Invoke(null, new object[] { steamId }); }
            catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] SoloSeek pick failed: " + e.Message); }
        }

        public static void ClearHunters()
        {
            ResolvePicking();
            // Failures here are dropped silently, unlike ToggleHunter, which logs them.
            try { _clearPre?.Invoke(null, null); }
            catch { }
        }

        // ── Round control ──
        public static void StartRound() { Invoke(_start); }
        /// <summary>
        /// StartRound and NextLevel take no arguments and share the Invoke helper below.
        /// </summary>
        public static void NextLevel() { Invoke(_next); }
        public static void StopRound()
        {
            Resolve();
            // The target is called with one string argument, the reason; a method with a different
            // signature throws and is logged.
            try { _stop?.Invoke(null, new object[] { "Round stopped from the menu." }); }
            catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] SoloSeek call failed: " + e.Message); }
        }
        /// <summary>
        /// A null method is skipped by the null-conditional, and any exception from the call is
        /// logged rather than rethrown.
        /// </summary>
        private static void Invoke(MethodInfo m)
        {
            Resolve();
            try { m?.Invoke(null, null); }
            catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] SoloSeek call failed: " + e.Message); }
        }
    }
}
