/*
 * Scan lists .dll and .dll.disabled files under the plugins folder and marks those with a queued
 * change. Toggle renames one entry's file and updates that entry in place. When the rename throws
 * IOException, Toggle writes the wanted state to a queue file instead. The queue is a
 * tab-separated text file in the config folder. LoadPending reads it whole and SavePending
 * rewrites it whole on every change, and an empty queue deletes the file. ApplyPending replays the
 * queue and keeps only the changes that hit IOException again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanviVan
{
    /// <summary>
    /// Enable and disable installed mods for the next launch. Disabling renames the plugin file
    /// to *.disabled, which BepInEx skips. A file that's locked (its mod is currently loaded) can't
    /// be renamed while the game runs, so that change is queued in a file and applied later.
    /// </summary>
    internal static class ModToggle
    {
        /// <summary>
        /// The suffix is appended to the full file name, so X.dll becomes X.dll.disabled.
        /// </summary>
        private const string DisabledSuffix = ".disabled";

        private static string PluginsDir => Path.Combine(BepInEx.Paths.BepInExRootPath, "plugins");
        private static string PendingFile => Path.Combine(BepInEx.Paths.ConfigPath, "lanvivan_pending_mods.txt");

        /// <summary>
        /// FilePath is the current path on disk, suffix included, and is updated after a rename.
        /// Display is the file name without .dll or the suffix.
        /// </summary>
        internal sealed class ModEntry
        {
            public string FilePath;
            public string Display;
            public bool Enabled;
            public bool Pending;
            public bool IsSelf;
        }

        public static List<ModEntry> Scan()
        {
            var list = new List<ModEntry>();
            try
            {
                var pending = LoadPending();
                // The "*.dll*" pattern also matches names like X.dll.bak. The next check drops
                // everything that doesn't end in .dll or .disabled.
                foreach (var path in Directory.GetFiles(PluginsDir, "*.dll*", SearchOption.AllDirectories))
                {
                    bool disabled = path.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase);
                    if (!disabled && !path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
                    string dllName = Path.GetFileName(path);
                    // The suffix is stripped so that enabled and disabled files share a queue key
                    // such as X.dll.
                    if (disabled) dllName = dllName.Substring(0, dllName.Length - DisabledSuffix.Length);
                    list.Add(new ModEntry
                    {
                        FilePath = path,
                        Display = Path.GetFileNameWithoutExtension(dllName),
                        Enabled = !disabled,
                        Pending = pending.ContainsKey(dllName),
                        IsSelf = dllName.Equals("LanviVan.dll", StringComparison.OrdinalIgnoreCase)
                    });
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[LanviVan] Mod scan failed: " + ex.Message); }
            // When the scan fails partway, the entries found so far are still returned, sorted by
            // display name.
            return list.OrderBy(m => m.Display).ToList();
        }

        public static void Toggle(ModEntry mod)
        {
            if (mod == null) return;
            // A disabled self entry can still be enabled. Only turning the menu's own DLL off is
            // refused.
            if (mod.IsSelf && mod.Enabled)
            {
                DevActions.Notify("Not disabling LanviVan from inside LanviVan: you'd lose this menu. Disable it from your mod manager, or rename the file with the game closed.");
                return;
            }
            // For C:\p\X.dll.disabled, basePath is C:\p\X.dll. The destination is basePath when
            // enabling and C:\p\X.dll.disabled when disabling.
            string basePath = mod.Enabled ? mod.FilePath : mod.FilePath.Substring(0, mod.FilePath.Length - DisabledSuffix.Length);
            string disabledPath = basePath + DisabledSuffix;
            string dest = mod.Enabled ? disabledPath : basePath;
            try
            {
                // An existing file at the destination is deleted first, because File.Move throws
                // when the target already exists.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(mod.FilePath, dest);
                mod.FilePath = dest;
                mod.Enabled = !mod.Enabled;
                mod.Pending = false;
                // A direct rename replaces any queued change for the same file.
                RemovePending(Path.GetFileName(basePath));
                DevActions.NotifyF(mod.Enabled ? "{0} enabled. Takes effect when you restart the game."
                                             : "{0} disabled. Takes effect when you restart the game.", mod.Display);
            }
            catch (IOException)
            {
                // It's loaded right now, so the file is locked. Queue it and do it at the next launch.
                QueuePending(Path.GetFileName(basePath), !mod.Enabled);
                // The queue stores the target state, !mod.Enabled. Enabled itself isn't flipped,
                // because the file hasn't moved.
                mod.Pending = true;
                DevActions.NotifyF(mod.Enabled
                    ? "{0} is loaded and locked. Queued to be disabled. It applies on a later launch, or rename the file yourself with the game closed."
                    : "{0} is loaded and locked. Queued to be enabled. It applies on a later launch, or rename the file yourself with the game closed.", mod.Display);
            }
            catch (Exception ex) { DevActions.NotifyF("Couldn't toggle {0}: {1}", mod.Display, ex.Message); }
        }

        /// <summary>
        /// Keys ignore case. Lines that don't split into exactly two tab-separated parts are
        /// skipped. Any value other than "enabled" means disabled. When reading fails, whatever was
        /// parsed before the failure is returned.
        /// </summary>
        private static Dictionary<string, bool> LoadPending()
        {
            // name -> enabled state to apply at next launch
            var d = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(PendingFile)) return d;
                foreach (var line in File.ReadAllLines(PendingFile))
                {
                    var parts = line.Split('\t');
                    if (parts.Length == 2) d[parts[0].Trim()] = parts[1].Trim().Equals("enabled", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex) { Faults.Note(ex, "LoadPending"); }
            return d;
        }

        private static void SavePending(Dictionary<string, bool> d)
        {
            try
            {
                // An empty queue deletes the file rather than leaving an empty one.
                if (d.Count == 0) { if (File.Exists(PendingFile)) File.Delete(PendingFile); return; }
                File.WriteAllLines(PendingFile, d.Select(kv => kv.Key + "\t" + (kv.Value ? "enabled" : "disabled")).ToArray());
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[LanviVan] Pending save failed: " + ex.Message); }
        }

        private static void QueuePending(string dllName, bool enable)
        {
            var d = LoadPending();
            d[dllName] = enable;   // last decision wins
            SavePending(d);
        }

        private static void RemovePending(string dllName)
        {
            var d = LoadPending();
            // The file is rewritten only when an entry was actually removed.
            if (d.Remove(dllName)) SavePending(d);
        }

        /// <summary>
        /// Each read of this property parses the file again.
        /// </summary>
        public static int PendingCount => LoadPending().Count;

        public static void ClearPending()
        {
            SavePending(new Dictionary<string, bool>());
            DevActions.Notify("Cleared queued mod changes.");
        }

        /// <summary>
        /// Renames the files whose changes were queued because they were locked. Changes that
        /// still can't be applied stay queued.
        /// </summary>
        public static void ApplyPending()
        {
            var d = LoadPending();
            if (d.Count == 0) return;
            var leftover = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in d)
            {
                try
                {
                    // The file-name pattern can match unrelated names, so only files ending in the
                    // key or in key.disabled are taken. The first match in any subfolder is used.
                    string found = Directory.GetFiles(PluginsDir, kv.Key + "*", SearchOption.AllDirectories)
                        .FirstOrDefault(f => f.EndsWith(kv.Key, StringComparison.OrdinalIgnoreCase)
                                          || f.EndsWith(kv.Key + DisabledSuffix, StringComparison.OrdinalIgnoreCase));
                    if (found == null) continue;
                    bool isEnabled = !found.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase);
                    // Changes whose file is missing or already in the wanted state are dropped,
                    // not carried over.
                    if (isEnabled == kv.Value) continue;
                    string basePath = isEnabled ? found : found.Substring(0, found.Length - DisabledSuffix.Length);
                    string target = kv.Value ? basePath : basePath + DisabledSuffix;
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(found, target);
                    Plugin.Log.LogInfo("[LanviVan] Applied queued change: " + kv.Key + " -> " + (kv.Value ? "enabled" : "disabled"));
                }
                catch (IOException) { leftover[kv.Key] = kv.Value; }   // still locked, try again next launch
                catch (Exception ex) { Plugin.Log.LogWarning("[LanviVan] Queued change failed for " + kv.Key + ": " + ex.Message); }
            }
            // Only IOException failures stay queued. Other failures are logged and dropped.
            SavePending(leftover);
        }
    }
}
