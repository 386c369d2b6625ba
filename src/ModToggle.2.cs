using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;

namespace LanviVan
{
    /// <summary>
    /// In-game enable/disable for the mods in BepInEx/plugins.
    ///
    /// Toggling is a file rename (<c>Mod.dll</c> ⇄ <c>Mod.dll.disabled</c>) that takes effect on the next
    /// launch. Where the rename fails because the file is locked, the change is queued to a small text
    /// file and carried out later by <see cref="ApplyPending"/>.
    ///
    /// LanviVan refuses to disable itself from its own menu.
    /// </summary>
    internal static class ModToggle
    {
        /// <summary>
        /// The suffix goes after the full file name, so "Mod.dll" becomes "Mod.dll.disabled". The
        /// Substring calls strip exactly this many characters.
        /// </summary>
        const string DisabledSuffix = ".disabled";

        static string PluginsDir => Path.Combine(Paths.BepInExRootPath, "plugins");
        /// <summary>
        /// One line per dll file name: the name, a tab, then "enabled" or "disabled". The name
        /// never includes the .disabled suffix.
        /// </summary>
        static string PendingFile => Path.Combine(Paths.ConfigPath, "lanvivan_pending_mods.txt");

        internal sealed class ModEntry
        {
            public string FilePath;      // absolute, may end in .disabled
            public string Display;       // what the list shows
            public bool   Enabled;       // currently enabled
            public bool   Pending;       // a toggle is queued for the next launch
            public bool   IsSelf;        // our own dll — for refusing to disable it
        }

        /// <summary>Every mod dll in the plugins folder, enabled or not.</summary>
        public static List<ModEntry> Scan()
        {
            var list  = new List<ModEntry>();
            var mods  = LoadPending();
            try
            {
                // "*.dll*" matches both "Mod.dll" and "Mod.dll.disabled", and also names like
                // "Mod.dll.bak", which the next check drops.
                foreach (var path in Directory.GetFiles(PluginsDir, "*.dll*", SearchOption.AllDirectories))
                {
                    bool disabled = path.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase);
                    if (!disabled && !path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;

                    string baseName = Path.GetFileName(path);
                    // For example, "Foo.dll.disabled" becomes "Foo.dll". This suffix-free name is
                    // the key for the pending file and for the self check.
                    if (disabled) baseName = baseName.Substring(0, baseName.Length - DisabledSuffix.Length);

                    list.Add(new ModEntry
                    {
                        FilePath = path,
                        Display  = Path.GetFileNameWithoutExtension(baseName),
                        Enabled  = !disabled,
                        Pending  = mods.ContainsKey(baseName),  // mods is case-insensitive
                        IsSelf   = baseName.Equals("LanviVan.dll", StringComparison.OrdinalIgnoreCase),
                    });
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[LanviVan] Mod scan failed: " + ex.Message); }

            // If the scan fails partway, the entries found before the failure are still returned,
            // sorted by display name.
            return list.OrderBy(m => m.Display).ToList();
        }

        /// <summary>Flip one mod. Renames the file, or queues the rename when the file is locked.</summary>
        public static void Toggle(ModEntry mod)
        {
            if (mod == null) return;
            // Only disabling LanviVan is refused. A disabled LanviVan can still be enabled from
            // here.
            if (mod.IsSelf && mod.Enabled)
            {
                DevActions.Notify("Not disabling LanviVan from inside LanviVan — you'd lose this menu. Disable it from your mod manager, or rename the file with the game closed.");
                return;
            }

            // An enabled entry's path has no suffix. A disabled one's path is that plus
            // ".disabled", so both states reduce to the same base path.
            string basePath = mod.Enabled                      // the path without the suffix
                ? mod.FilePath
                : mod.FilePath.Substring(0, mod.FilePath.Length - DisabledSuffix.Length);
            string disabledPath = basePath + DisabledSuffix;
            string to   = mod.Enabled ? disabledPath : basePath;

            try
            {
                // File.Move throws if the target exists, so when both "Mod.dll" and
                // "Mod.dll.disabled" are present, the one at the target name is deleted first.
                if (File.Exists(to)) File.Delete(to);
                File.Move(mod.FilePath, to);
                mod.FilePath = to;
                mod.Enabled  = !mod.Enabled;
                mod.Pending  = false;
                // A successful direct rename cancels any queued change for the same dll.
                RemovePending(Path.GetFileName(basePath));
                DevActions.Notify(mod.Display + " " + (mod.Enabled ? "enabled" : "disabled")
                                  + " — takes effect when you restart the game.");
            }
            catch (IOException)
            {
                // Locked — queue it for a later launch.
                QueuePending(Path.GetFileName(basePath), enable: !mod.Enabled);
                // Enabled keeps its old value because the file did not move. Pending alone records
                // that the opposite state is queued.
                mod.Pending = true;
                DevActions.Notify(mod.Display + " is loaded and locked. Queued to be "
                                  + (mod.Enabled ? "disabled" : "enabled")
                                  + " — it applies on a later launch, or rename the file yourself with the game closed.");
            }
            catch (Exception ex)
            {
                DevActions.Notify("Couldn't toggle " + mod.Display + ": " + ex.Message);
            }
        }

        // ---- pending changes ----

        static Dictionary<string, bool> LoadPending()
        {
            // Case-insensitive, so "Mod.dll" and "mod.DLL" share one entry, as they do on a
            // Windows file system.
            var d = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(PendingFile)) return d;
                foreach (string line in File.ReadAllLines(PendingFile))
                {
                    string[] p = line.Split('\t');
                    // A line without exactly one tab is skipped. Any value other than "enabled"
                    // means disable, and a later line for the same name overrides an earlier one.
                    // An unreadable file gives an empty queue.
                    if (p.Length == 2) d[p[0].Trim()] = p[1].Trim().Equals("enabled", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
            return d;
        }

        static void SavePending(Dictionary<string, bool> d)
        {
            try
            {
                // An empty queue deletes the file rather than leaving an empty one behind.
                if (d.Count == 0) { if (File.Exists(PendingFile)) File.Delete(PendingFile); return; }
                File.WriteAllLines(PendingFile, d.Select(kv => kv.Key + "\t" + (kv.Value ? "enabled" : "disabled")).ToArray());
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[LanviVan] Pending save failed: " + ex.Message); }
        }

        static void QueuePending(string dllName, bool enable)
        {
            var d = LoadPending();
            d[dllName] = enable;            // last toggle wins — enable then disable before the game restarts means disable
            SavePending(d);
        }

        static void RemovePending(string dllName)
        {
            var d = LoadPending();
            if (d.Remove(dllName)) SavePending(d);
        }

        /// <summary>
        /// Reads the file again on every access.
        /// </summary>
        public static int PendingCount => LoadPending().Count;

        /// <summary>Throw away every queued change.</summary>
        public static void ClearPending()
        {
            SavePending(new Dictionary<string, bool>());
            DevActions.Notify("Cleared queued mod changes.");
        }

        /// <summary>
        /// Carries out the queued renames. Anything still locked stays queued.
        /// </summary>
        public static void ApplyPending()
        {
            var pending = LoadPending();
            if (pending.Count == 0) return;

            var stillLocked = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in pending)
            {
                try
                {
                    // The mod may be in a subfolder, and the user may have added/removed .disabled themselves.
                    string live = Directory.GetFiles(PluginsDir, kv.Key + "*", SearchOption.AllDirectories)
                                           .FirstOrDefault(f => f.EndsWith(kv.Key, StringComparison.OrdinalIgnoreCase)
                                                             || f.EndsWith(kv.Key + DisabledSuffix, StringComparison.OrdinalIgnoreCase));
                    // Only locked files go into stillLocked. Entries that are gone, already in
                    // place, applied, or failed for a non-IO reason all leave the queue.
                    if (live == null) continue;   // mod is gone — nothing to do

                    bool nowEnabled = !live.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase);
                    if (nowEnabled == kv.Value) continue;   // already where the user wanted it

                    string basePath = nowEnabled ? live : live.Substring(0, live.Length - DisabledSuffix.Length);
                    // For example, key "Mod.dll" wanted disabled with live ".../sub/Mod.dll" gives
                    // target ".../sub/Mod.dll.disabled", in the same subfolder.
                    string target   = kv.Value ? basePath : basePath + DisabledSuffix;
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(live, target);
                    Plugin.Log.LogInfo("[LanviVan] Applied queued change: " + kv.Key + " -> " + (kv.Value ? "enabled" : "disabled"));
                }
                catch (IOException) { stillLocked[kv.Key] = kv.Value; }   // still locked — keep it queued
                catch (Exception ex) { Plugin.Log.LogWarning("[LanviVan] Queued change failed for " + kv.Key + ": " + ex.Message); }
            }
            // Rewrites the queue with only the locked entries, or deletes the file when none are
            // left.
            SavePending(stillLocked);
        }
    }
}
