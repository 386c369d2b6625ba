using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine.Localization.Settings;

namespace SoloShared
{
    /// <summary>
    /// The mod's own translations. English is the key: a line with no translation, or any text
    /// before Init, is shown as it is.
    ///
    /// A language is one file, lang/&lt;code&gt;.txt beside the plug-in's DLL (de.txt, pt-BR.txt),
    /// UTF-8, one line each: <c>English text = translated text</c>. The first " = " splits the
    /// line; inside either side \n is a line break, \= an equals sign and \\ a backslash. Lines
    /// starting with # and lines without " = " are skipped. Format items such as {0} or {2:0.00}
    /// must survive into the translation; a line whose items are broken falls back to English.
    /// lang/_english.txt (WriteTranslationList) is written in the same form.
    /// </summary>
    public static class Loc
    {
        // The choice is shared with the author's other mods, so it lives in BepInEx's config folder.
        private const string ChoiceFile = "SoloShared.language.txt";

        private static string _mod = "";
        private static string _langDir;
        private static Action<string> _info, _warn;
        private static bool _ready;

        private static string _choice = "";
        private static DateTime _choiceStamp;
        private static string _language;
        /// <summary>English → translation for the language in effect. Empty means English.</summary>
        private static Dictionary<string, string> _table = new Dictionary<string, string>();
        private static HashSet<string> _translations = new HashSet<string>();
        private static readonly HashSet<string> _brokenWarned = new HashSet<string>();

        // WriteTranslationList: every English line seen, in the order first seen.
        private static bool _dump;
        private static readonly List<string> _seen = new List<string>();
        private static readonly HashSet<string> _seenSet = new HashSet<string>();
        // F's results come back through T (Ui translates what it is given); they are not keys.
        private static readonly HashSet<string> _formatted = new HashSet<string>();
        private static bool _dirty;
        private static float _nextWrite;

        public static void Init(string mod, string dllPath, Action<string> info, Action<string> warn, bool writeEnglishList)
        {
            _mod = mod ?? "";
            _info = info;
            _warn = warn;
            _langDir = Path.Combine(Path.GetDirectoryName(dllPath ?? "") ?? "", "lang");
            _dump = writeEnglishList;
            // The list grows across sessions: lines written last time are kept.
            if (_dump)
                foreach (var pair in ReadFile(Path.Combine(_langDir, "_english.txt")))
                    if (_seenSet.Add(pair.Key)) _seen.Add(pair.Key);
            _ready = true;
            ReadChoice();
            Refresh();
        }

        /// <summary>The translation, or the English unchanged.</summary>
        public static string T(string english)
        {
            if (string.IsNullOrEmpty(english)) return english;
            if (_dump) Collect(english);
            return _table.TryGetValue(english, out var shown) ? shown : english;
        }

        /// <summary>string.Format on the translated template, on the English one if the translation's
        /// format items don't fit the arguments.</summary>
        public static string F(string english, params object[] args)
        {
            if (english == null) return null;
            args = args ?? new object[0];
            string text = null;
            var template = T(english);
            if (!ReferenceEquals(template, english))
            {
                try { text = string.Format(template, args); }
                catch (FormatException)
                {
                    if (_brokenWarned.Add(english)) _warn?.Invoke($"[{_mod}] The {_language} line for \"{english}\" has broken {{}} items; English is shown instead.");
                }
            }
            if (text == null)
                try { text = string.Format(english, args); }
                catch (FormatException) { text = english; }
            if (_dump) _formatted.Add(text);
            return text;
        }

        /// <summary>Marks a line as translatable where it is declared; the text is unchanged and is
        /// translated where it is shown.</summary>
        public static string N(string english) => english;

        /// <summary>Formatted, never translated, with invariant numbers: for the log and for notices
        /// that the receiving side formats again in its own language.</summary>
        public static string English(string english, params object[] args)
        {
            if (english == null) return null;
            try { return string.Format(CultureInfo.InvariantCulture, english, args ?? new object[0]); }
            catch (FormatException) { return english; }
        }

        /// <summary>"game" (or empty) follows the game's language, "windows" the system's, anything else is a code.</summary>
        public static string Choice => _choice;

        public static void SetChoice(string choice)
        {
            _choice = (choice ?? "").Trim();
            if (!_ready) return;
            try
            {
                var path = ChoicePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, _choice + Environment.NewLine);
                _choiceStamp = File.GetLastWriteTimeUtc(path);
            }
            catch (Exception e) { _warn?.Invoke($"[{_mod}] Couldn't save the language choice: {e.Message}"); }
            Refresh();
        }

        /// <summary>The language code in effect, whether or not there is a file for it.</summary>
        public static string Language => _language ?? "en";

        /// <summary>The codes that have a file in lang/, sorted.</summary>
        public static List<string> Available()
        {
            var list = new List<string>();
            try
            {
                if (_langDir != null && Directory.Exists(_langDir))
                    foreach (var file in Directory.GetFiles(_langDir, "*.txt"))
                    {
                        var code = Path.GetFileNameWithoutExtension(file);
                        // _english.txt and any other _file are not languages.
                        if (code.Length > 0 && code[0] != '_') list.Add(code);
                    }
            }
            catch (Exception e) { _warn?.Invoke($"[{_mod}] Couldn't list {_langDir}: {e.Message}"); }
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>The language's name in itself, capitalised ("Deutsch"); the code if unknown.</summary>
        public static string NativeName(string code)
        {
            if (string.IsNullOrEmpty(code)) return code;
            try
            {
                var culture = new CultureInfo(code);
                var name = culture.NativeName;
                if (!string.IsNullOrEmpty(name)) return char.ToUpper(name[0], culture) + name.Substring(1);
            }
            catch (Exception) { }
            return code;
        }

        /// <summary>Picks up a choice another mod saved and a change of the game's or system's
        /// language, and writes out new lines for WriteTranslationList.</summary>
        public static void Tick(float now)
        {
            if (!_ready) return;
            try
            {
                var stamp = File.GetLastWriteTimeUtc(ChoicePath());
                if (stamp != _choiceStamp) ReadChoice();
            }
            catch (Exception) { }
            // The game's and the system's language can change under the same choice.
            if (!string.Equals(Resolve(), _language, StringComparison.OrdinalIgnoreCase)) Refresh();
            // F's results only matter while they are on screen; dropping them keeps the set small.
            _formatted.Clear();
            // A burst of new lines (opening a tab) is written once, at most every 5 s.
            if (_dirty && now >= _nextWrite) { _nextWrite = now + 5f; WriteEnglishList(); }
        }

        private static void Collect(string english)
        {
            // Already translated text (a caller may translate before Ui does) is not a key either.
            if (_seenSet.Contains(english) || _formatted.Contains(english) || _translations.Contains(english)) return;
            _seenSet.Add(english);
            _seen.Add(english);
            _dirty = true;
        }

        private static string ChoicePath()
        {
            string dir = null;
            try { dir = BepInEx.Paths.ConfigPath; } catch (Exception) { }
            return Path.Combine(string.IsNullOrEmpty(dir) ? _langDir : dir, ChoiceFile);
        }

        private static void ReadChoice()
        {
            try
            {
                var path = ChoicePath();
                // A missing file reads as "" (follow the game) and has a fixed stamp, so Tick doesn't re-read it.
                _choiceStamp = File.GetLastWriteTimeUtc(path);
                _choice = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            }
            catch (Exception e) { _warn?.Invoke($"[{_mod}] Couldn't read the language choice: {e.Message}"); }
        }

        /// <summary>The code the choice stands for right now.</summary>
        private static string Resolve()
        {
            string code = null;
            if (string.Equals(_choice, "windows", StringComparison.OrdinalIgnoreCase))
                code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            else if (_choice.Length == 0 || string.Equals(_choice, "game", StringComparison.OrdinalIgnoreCase))
            {
                // The game's localisation may not be up yet, or may throw while it loads.
                try { code = LocalizationSettings.SelectedLocale?.Identifier.Code; }
                catch (Exception) { }
            }
            else code = _choice;
            // "iv" is the invariant culture's code: no real system language.
            return string.IsNullOrEmpty(code) || code == "iv" ? "en" : code;
        }

        /// <summary>Loads the table for the language in effect: lang/de-AT.txt, else lang/de.txt, else English.</summary>
        private static void Refresh()
        {
            _language = Resolve();
            var table = new Dictionary<string, string>();
            var code = _language;
            var path = Path.Combine(_langDir, code + ".txt");
            if (!File.Exists(path) && code.IndexOf('-') > 0) path = Path.Combine(_langDir, code.Substring(0, code.IndexOf('-')) + ".txt");
            if (File.Exists(path))
                foreach (var pair in ReadFile(path))
                    if (pair.Value.Length > 0) table[pair.Key] = pair.Value;
            _table = table;
            _translations = new HashSet<string>(table.Values);
            _brokenWarned.Clear();
            _info?.Invoke(table.Count > 0
                ? $"[{_mod}] Language {_language}: {table.Count} line(s) from {Path.GetFileName(path)}."
                : $"[{_mod}] Language {_language}: no translation, English is shown.");
        }

        private static IEnumerable<KeyValuePair<string, string>> ReadFile(string path)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            string[] lines;
            try { if (!File.Exists(path)) return pairs; lines = File.ReadAllLines(path, Encoding.UTF8); }
            catch (Exception e) { _warn?.Invoke($"[{_mod}] Couldn't read {path}: {e.Message}"); return pairs; }
            foreach (var line in lines)
            {
                if (line.Length == 0 || line[0] == '#') continue;
                // An escaped \= is never preceded by a space, so it can't be taken for the split.
                int split = line.IndexOf(" = ", StringComparison.Ordinal);
                if (split <= 0) continue;
                pairs.Add(new KeyValuePair<string, string>(Unescape(line.Substring(0, split)), Unescape(line.Substring(split + 3))));
            }
            return pairs;
        }

        /// <summary>Every line seen, as "English = English", ready to have its right side translated.</summary>
        private static void WriteEnglishList()
        {
            _dirty = false;
            try
            {
                Directory.CreateDirectory(_langDir);
                var sb = new StringBuilder();
                sb.Append("# Every line ").Append(_mod).Append(" has shown. Copy to <code>.txt and translate the right side of each \" = \".").Append('\n');
                foreach (var english in _seen)
                {
                    var e = Escape(english);
                    sb.Append(e).Append(" = ").Append(e).Append('\n');
                }
                File.WriteAllText(Path.Combine(_langDir, "_english.txt"), sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception e) { _warn?.Invoke($"[{_mod}] Couldn't write lang/_english.txt: {e.Message}"); }
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n").Replace(" = ", " \\= ");

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char next = s[++i];
                    sb.Append(next == 'n' ? '\n' : next);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
