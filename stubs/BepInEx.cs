// Stand-in for BepInEx 5 (the plug-in loader): plug-in base class and metadata, the loaded-plug-in list,
// sandboxed paths, console logging, and the config system (bind, clamp, change events, and a plain
// `[Section]` / `Key = value` file that is read at construction and written by Save).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Metadata of a plug-in class: [BepInPlugin(GUID, Name, Version)].</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; set; }
        public string Name { get; set; }
        public Version Version { get; set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        /// <summary>Everything is ready before Awake, as with the real loader.</summary>
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            // A missing file is written here at once (saveOnInit true). BepInEx's own
            // BaseUnityPlugin constructs the plug-in's ConfigFile with saveOnInit false, so there
            // the file first appears when something saves.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), saveOnInit: true);
            Logger = new ManualLogSource(meta.Name);
            Info = new PluginInfo
            {
                Metadata = meta,
                Instance = this,
                Location = Path.Combine(Paths.PluginPath, GetType().Assembly.GetName().Name + ".dll"),
            };
            // Stands in for the chainloader's part: a constructed plug-in counts as loaded.
            Chainloader.PluginInfos[meta.GUID] = Info;
        }
    }

    /// <summary>Folders of the install; all inside one sandbox folder.</summary>
    public static class Paths
    {
        private static string _root, _config, _plugins;

        public static string BepInExRootPath { get { EnsureRoot(); return _root; } }
        public static string ConfigPath { get { EnsureRoot(); return _config; } }
        public static string PluginPath { get { EnsureRoot(); return _plugins; } }

        // stand-in only: the start points the install at its sandbox (creates config/ and plugins/).
        public static void SetRoot(string sandbox)
        {
            _root = Path.GetFullPath(sandbox);
            _config = Path.Combine(_root, "config");
            _plugins = Path.Combine(_root, "plugins");
            Directory.CreateDirectory(_config);
            Directory.CreateDirectory(_plugins);
        }

        // Without SetRoot: a per-process folder under the system temp dir.
        private static void EnsureRoot()
        {
            if (_root == null) SetRoot(Path.Combine(Path.GetTempPath(), "bepinex-standin", Environment.ProcessId.ToString()));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID (filled by the BaseUnityPlugin constructor).</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes to stdout in the console's style: `[Info   :Source] text`.</summary>
    public class ManualLogSource
    {
        private static readonly object Gate = new object();
        private readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            lock (Gate)
            {
                // Writes straight to standard output under one lock. BepInEx's ManualLogSource
                // instead raises a LogEvent, and registered listeners such as the console and the
                // disk log write it out.
                Console.Out.WriteLine($"[{level,-7}:{_source}] {data}");
                Console.Out.Flush();
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            if (section == null || key == null) throw new ArgumentNullException(section == null ? nameof(section) : nameof(key));
            if (section.IndexOfAny(new[] { '[', ']', '\n', '\r' }) >= 0 || key.IndexOfAny(new[] { '=', '\n', '\r' }) >= 0
                || key.Trim() != key || section.Trim() != section || key.Length == 0)
                throw new ArgumentException($"Invalid config section or key: [{section}] {key}");
            Section = section;
            Key = key;
        }

        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            // The tags are dropped. BepInEx keeps them in a Tags property, which this stub does
            // not have.
            AcceptableValues = acceptableValues;
        }
    }

    /// <summary>Limits what an entry may hold; the entry clamps every value through it.</summary>
    public abstract class AcceptableValueBase
    {
        internal Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        /// <summary>
        /// Only Clamp is declared, and as internal. BepInEx's AcceptableValueBase declares Clamp,
        /// IsValid and ToDescriptionString as public abstract members.
        /// </summary>
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null || minValue == null) throw new ArgumentNullException();
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            if (MinValue.CompareTo(v) > 0) return MinValue;
            if (MaxValue.CompareTo(v) < 0) return MaxValue;
            return v;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        /// <summary>A value not in the list becomes the first entry (Plugin.cs relies on this).</summary>
        internal override object Clamp(object value)
            => value is T v && AcceptableValues.Any(a => a.Equals(v)) ? v : AcceptableValues[0];
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal ConfigFile Owner { get; }

        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            Owner = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
            var av = Description.AcceptableValues;
            if (av != null && av.ValueType != settingType)
                throw new ArgumentException($"{definition}: acceptable values are for {av.ValueType.Name}, the setting is {settingType.Name}");
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Throws on text that doesn't convert; the callers catch and report it.</summary>
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);

        private protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        /// <summary>Clamped; a real change raises SettingChanged and saves the file when SaveOnConfigSet.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                // Only the entry's own event fires. BepInEx's ConfigFile also has a SettingChanged
                // event, raised for every entry change, which this ConfigFile lacks.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                Owner.OnEntryChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>One plug-in's settings, kept in memory and in a plain text file.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly object _lock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values from the file whose key hasn't been bound (yet); kept so Save doesn't drop them.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private bool _loading;

        // stand-in only: where the file lives (the real class has the same property).
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (System.IO.File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys { get { lock (_lock) return _entries.Keys.ToList(); } }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_lock) return _entries[key]; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description ?? ""));

        /// <summary>The same definition gives the same entry; a value read from the file is applied (clamped).</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            var def = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (_lock)
            {
                if (_entries.TryGetValue(def, out var existing))
                    return existing as ConfigEntry<T>
                        ?? throw new ArgumentException($"{def} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}.");
                entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                _entries.Add(def, entry);
                if (_orphans.TryGetValue(def, out var raw))
                {
                    _orphans.Remove(def);
                    ApplyFromFile(entry, raw);
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Writes every entry (and unbound values read earlier), sections sorted by name.</summary>
        public void Save()
        {
            lock (_lock)
            {
                var rows = _entries.Values.Select(e => (def: e.Definition, value: e.GetSerializedValue(), desc: e.Description.Description))
                    .Concat(_orphans.Select(o => (def: o.Key, value: o.Value, desc: (string)null)));
                var sb = new StringBuilder();
                foreach (var section in rows.GroupBy(r => r.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(section.Key).Append("]\n\n");
                    foreach (var r in section)
                    {
                        if (!string.IsNullOrEmpty(r.desc))
                            foreach (var line in r.desc.Replace("\r\n", "\n").Split('\n'))
                                sb.Append("## ").Append(line).Append('\n');
                        // Each row gets only its key, its value and its '## ' description lines.
                        // There is no file header, and none of the '# Setting type' or '# Default
                        // value' lines that BepInEx writes.
                        sb.Append(r.def.Key).Append(" = ").Append(r.value).Append("\n\n");
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        /// <summary>Re-reads the file: bound entries take its values (clamped, raising SettingChanged), others are kept aside.</summary>
        public void Reload()
        {
            // Nothing is raised after re-reading here, whereas BepInEx's ConfigFile raises its
            // ConfigReloaded event.
            lock (_lock)
            {
                string section = "";
                foreach (var rawLine in System.IO.File.ReadAllLines(ConfigFilePath))
                {
                    var line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    ConfigDefinition def;
                    try { def = new ConfigDefinition(section, line.Substring(0, eq).Trim()); }
                    catch (ArgumentException) { continue; }
                    var value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out var entry)) ApplyFromFile(entry, value);
                    else _orphans[def] = value;
                }
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copy;
            lock (_lock) copy = _entries.ToList();
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void OnEntryChanged()
        {
            if (SaveOnConfigSet && !_loading) Save();
        }

        /// <summary>A bad value in the file leaves the entry as it was and logs a warning.</summary>
        private void ApplyFromFile(ConfigEntryBase entry, string raw)
        {
            _loading = true;
            try { entry.SetSerializedValue(raw); }
            catch (Exception e) { Log.LogWarning($"Config value of {entry.Definition} in {Path.GetFileName(ConfigFilePath)} is invalid ({e.Message}); using {entry.GetSerializedValue()}"); }
            finally { _loading = false; }
        }
    }

    /// <summary>Text form of the setting types the plug-in binds (string, bool, int, float, enums); round-trips.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only string, bool, int, float and enums pass. BepInEx's converter also handles the other
        /// numeric types and Unity types such as Color and Vector3.
        /// </summary>
        internal static bool CanConvert(Type t)
            => t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(float) || t.IsEnum;

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (valueType.IsEnum) return Enum.Format(valueType, value, "G");
            throw new InvalidOperationException($"Cannot convert from type {valueType}");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType == typeof(int)) return int.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return float.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), ignoreCase: true);
            throw new InvalidOperationException($"Cannot convert to type {valueType}");
        }

        // Strings keep one line in the file: backslash, newlines and tabs are escaped.
        private static string Escape(string s)
            => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
