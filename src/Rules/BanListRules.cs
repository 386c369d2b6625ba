using System;
using System.Collections.Generic;

namespace LanviVan.Rules;

/// <summary>
/// The ban list's file format and its rules — pure, no Unity types, so it is testable
/// without a game. The file holds one <c>id&lt;TAB&gt;name</c> per line, keyed by Steam ID so a
/// renamed player still can't get back in.
/// </summary>
public static class BanListRules
{
    /// <summary>Why a pasted Steam ID was refused; <see cref="None"/> means it was accepted.</summary>
    public enum IdError
    {
        /// <summary>A valid 64-bit Steam ID.</summary>
        None,
        /// <summary>Nothing was pasted.</summary>
        Empty,
        /// <summary>A steamcommunity.com/id/ link: a custom name, which has no number in it.</summary>
        CustomName,
        /// <summary>Anything else that is not a 17-digit number starting with 7656119.</summary>
        NotAnId,
    }

    private const string IdPrefix = "7656119";
    private const int IdLength = 17;

    /// <summary>
    /// The name as it is stored: trimmed, with tabs and line breaks turned into spaces so it can't
    /// split a line of the file. A missing or blank name falls back to the ID.
    /// </summary>
    public static string CleanName(string name, string id)
    {
        if (name != null)
        {
            var chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (char.IsControl(chars[i])) chars[i] = ' ';
            name = new string(chars).Trim();
        }
        return string.IsNullOrEmpty(name) ? id : name;
    }

    /// <summary>
    /// Reads a pasted Steam ID: a bare number, or a steamcommunity.com/profiles/ link (with or
    /// without scheme, trailing slash or query). <paramref name="id"/> is set only on success.
    /// </summary>
    public static IdError ParseSteamId(string input, out string id)
    {
        id = null;
        var s = input?.Trim();
        if (string.IsNullOrEmpty(s)) return IdError.Empty;

        int at = s.IndexOf("/profiles/", StringComparison.OrdinalIgnoreCase);
        if (at >= 0)
        {
            s = s.Substring(at + "/profiles/".Length);
            int end = s.IndexOfAny(new[] { '/', '?', '#' });
            if (end >= 0) s = s.Substring(0, end);
        }
        else if (s.IndexOf("/id/", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return IdError.CustomName;
        }

        if (!IsSteamId(s)) return IdError.NotAnId;
        id = s;
        return IdError.None;
    }

    private static bool IsSteamId(string s)
    {
        if (s.Length != IdLength || !s.StartsWith(IdPrefix, StringComparison.Ordinal)) return false;
        foreach (var c in s)
            if (c < '0' || c > '9') return false;
        return true;
    }

    /// <summary>
    /// The entries of the file in order. Blank lines and lines with no ID are skipped; a missing
    /// name falls back to the ID and fields after the second tab are dropped. A repeated ID keeps
    /// its first place but takes the last line's name.
    /// </summary>
    public static List<KeyValuePair<string, string>> ParseLines(string[] lines)
    {
        var result = new List<KeyValuePair<string, string>>();
        if (lines == null) return result;
        var index = new Dictionary<string, int>();
        foreach (var line in lines)
        {
            if (line == null) continue;
            var parts = line.Split('\t');
            var id = parts[0].Trim();
            if (id.Length == 0) continue;
            Put(result, index, id, CleanName(parts.Length > 1 ? parts[1] : null, id));
        }
        return result;
    }

    /// <summary>
    /// The file's entries with our un-saved changes layered on top: pending removes are taken out,
    /// pending adds replace or append. Everything else in <paramref name="baseline"/> — edits made
    /// outside the game — is kept as it is.
    /// </summary>
    public static List<KeyValuePair<string, string>> Merge(List<KeyValuePair<string, string>> baseline,
                                                           Dictionary<string, string> pendingAdd,
                                                           HashSet<string> pendingRemove)
    {
        var result = new List<KeyValuePair<string, string>>();
        var index = new Dictionary<string, int>();
        if (baseline != null)
            foreach (var e in baseline)
                if (pendingRemove == null || !pendingRemove.Contains(e.Key))
                    Put(result, index, e.Key, e.Value);
        if (pendingAdd != null)
            foreach (var e in pendingAdd)
                Put(result, index, e.Key, e.Value);
        return result;
    }

    /// <summary>One line of the file, in the form <see cref="ParseLines"/> reads back.</summary>
    public static string FormatLine(KeyValuePair<string, string> entry) =>
        entry.Key + "\t" + CleanName(entry.Value, entry.Key);

    private static void Put(List<KeyValuePair<string, string>> list, Dictionary<string, int> index,
                            string id, string name)
    {
        var entry = new KeyValuePair<string, string>(id, name);
        if (index.TryGetValue(id, out int i)) list[i] = entry;
        else { index[id] = list.Count; list.Add(entry); }
    }
}
