using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace LanviVan
{
    // F5-panel spawn lists, read from the same pools the game's director samples from.
    // Built lazily on the first panel open; those run caches are only reachable once
    // a run is loaded, and panel use before that simply retries next frame.
    internal static class SpawnCatalog
    {
        /// <summary>
        /// One row of a spawn list. Payload holds an EnemySetup for enemies, an Item for items and
        /// a PrefabRef for valuables.
        /// </summary>
        public struct Entry
        {
            public string Display;   // distinct label
            public string Arg;       // lowercase key for typed arguments
            public float ValueMin;   // > 0 only for entries with a valuable value range
            public float ValueMax;
            public object Payload;   // EnemySetup / Item / PrefabRef
        }

        /// <summary>
        /// Null means not built yet, or dropped after a failed build. Each list is built and kept
        /// on its own, so a failure in one leaves the others intact.
        /// </summary>
        private static List<Entry> _enemies, _items, _valuables;
        /// <summary>
        /// Stamped in unscaled time so the throttle still advances while Time.timeScale is 0.
        /// </summary>
        private static float _nextAttempt;

        // Built means all three lists exist and are non-empty. A non-empty result is kept;
        // an empty or failed build is retried; Forget() drops whatever was cached.
        public static bool Built { get { return Ready(_enemies) && Ready(_items) && Ready(_valuables); } }

        private static bool Ready(List<Entry> list) { return list != null && list.Count > 0; }

        /// <summary>
        /// An unbuilt list reads as a fresh empty list on every call, so anything added to it is
        /// not cached.
        /// </summary>
        public static List<Entry> Enemies    { get { return _enemies    ?? new List<Entry>(); } }
        public static List<Entry> Items      { get { return _items      ?? new List<Entry>(); } }
        public static List<Entry> Valuables  { get { return _valuables  ?? new List<Entry>(); } }

        // Cheap to call every frame the panel is open; retries no sooner than 1s apart.
        public static void EnsureBuilt()
        {
            if (Built) return;
            // Every source must exist before anything is built.
            if (EnemyDirector.instance == null || StatsManager.instance == null || RunManager.instance == null) return;
            if (Time.unscaledTime < _nextAttempt) return;
            // Stamped before building, so a build that comes back empty also waits a full second
            // before the next try.
            _nextAttempt = Time.unscaledTime + 1f;
            // Each builder returns early when its list is already non-empty, so a retry only
            // rebuilds the lists still missing.
            BuildEnemies();
            BuildItems();
            BuildValuables();
        }

        private static void BuildEnemies()
        {
            if (Ready(_enemies)) return;
            try
            {
                // A setup can appear in more than one difficulty tier. Grouping by the name minus
                // "Enemy " or "Enemy - " (e.g. "Enemy - Foo" becomes "Foo") keeps one entry per
                // name, the first in tier order.
                _enemies = EnemyDirector.instance.enemiesDifficulty1.Concat(EnemyDirector.instance.enemiesDifficulty2)
                    .Concat(EnemyDirector.instance.enemiesDifficulty3)
                    .Where(x => x != null)
                    .GroupBy(x => Regex.Replace(x.name, "^Enemy (- )?", ""))
                    .Select(g => new Entry { Display = g.Key, Arg = g.Key.ToLower(), Payload = g.First() })
                    .OrderBy(e => e.Display).ToList();
                Report("enemies", _enemies);
            }
            catch (Exception e) { Failed("enemies", e); _enemies = null; }
        }

        private static void BuildItems()
        {
            if (Ready(_items)) return;
            try
            {
                // Grouped by the name without its "Item " prefix; the first item in dictionary
                // order wins.
                _items = StatsManager.instance.itemDictionary.Values
                    .Where(x => x != null)
                    .GroupBy(x => Regex.Replace(x.name, "^Item ", ""))
                    .Select(g => new Entry { Display = g.Key, Arg = g.Key.ToLower(), Payload = g.First() })
                    .OrderBy(e => e.Display).ToList();
                Report("items", _items);
            }
            catch (Exception e) { Failed("items", e); _items = null; }
        }

        /// <summary>
        /// The same prefab recurs across levels and size classes; grouping keeps the first
        /// PrefabRef seen for each name.
        /// </summary>
        private static void BuildValuables()
        {
            if (Ready(_valuables)) return;
            try
            {
                // Every valuable preset the campaign can roll, deduplicated by name.
                _valuables = RunManager.instance.levels
                    .SelectMany(l => l.ValuablePresets
                        .SelectMany(p => p.tiny.Concat(p.small).Concat(p.medium).Concat(p.big).Concat(p.wide).Concat(p.tall).Concat(p.veryTall)))
                    .Where(x => x != null && x.IsValid())
                    .GroupBy(x => Regex.Replace(x.PrefabName, "^Valuable ", ""))
                    .Select(g => MakeValuableEntry(g.Key, g.First()))
                    .OrderByDescending(e => e.ValueMax)   // most valuable first
                    .ThenBy(e => e.Display).ToList();
                Report("valuables", _valuables);
            }
            catch (Exception e) { Failed("valuables", e); _valuables = null; }
        }

        /// <summary>
        /// Only non-empty lists are logged; an empty list stays not ready and is rebuilt on a later
        /// attempt.
        /// </summary>
        private static void Report(string what, List<Entry> list)
        {
            if (Ready(list)) Plugin.Log.LogInfo($"[LanviVan] Catalog: {list.Count} {what}.");
        }

        private static void Failed(string what, Exception e)
        {
            Plugin.Log.LogWarning($"[LanviVan] Catalog {what} failed (will retry): {e.Message}");
        }

        // Drops the cached lists so the next build reads fresh sources.
        public static void Forget()
        {
            _enemies = null; _items = null; _valuables = null;
            // Zeroing the stamp lets the next EnsureBuilt rebuild at once instead of waiting out
            // the throttle. The clown prefab search result is not cleared here.
            _nextAttempt = 0f;
        }

        // A prefab carrying a ClownTrap: searched in the valuable pools first, then in the items.
        private static GameObject _clownPrefab;
        private static string _clownPath;
        private static bool _clownSearched;

        /// <summary>
        /// The outcome of the first search is cached, including "not found" and a search that
        /// threw; later calls return it unchanged. resourcePath is null whenever no prefab was
        /// found.
        /// </summary>
        public static GameObject TryGetClownPrefab(out string resourcePath)
        {
            if (_clownSearched) { resourcePath = _clownPath; return _clownPrefab; }
            resourcePath = null;
            if (RunManager.instance == null || StatsManager.instance == null) return null;
            // Marked before searching so a throwing search is not repeated. It is still set after
            // the null checks, so early calls do not lock in an empty result.
            _clownSearched = true;   // only once the caches are reachable
            try
            {
                foreach (PrefabRef pf in RunManager.instance.levels
                         .SelectMany(l => l.ValuablePresets
                             .SelectMany(p => p.tiny.Concat(p.small).Concat(p.medium).Concat(p.big).Concat(p.wide).Concat(p.tall).Concat(p.veryTall)))
                         .Where(x => x != null && x.IsValid()))
                {
                    // includeInactive is true, so a ClownTrap on a disabled child still counts.
                    if (pf.Prefab != null && pf.Prefab.GetComponentInChildren<ClownTrap>(true) != null)
                    { _clownPrefab = pf.Prefab; _clownPath = pf.ResourcePath; break; }
                }
                // Items are searched only when no valuable carried the trap.
                if (_clownPrefab == null)
                    foreach (Item it in StatsManager.instance.itemDictionary.Values)
                    {
                        PrefabRef pf = it?.prefab;
                        if (pf != null && pf.Prefab != null && pf.Prefab.GetComponentInChildren<ClownTrap>(true) != null)
                        { _clownPrefab = pf.Prefab; _clownPath = pf.ResourcePath; break; }
                    }
                if (_clownPrefab != null)
                    Plugin.Log.LogInfo($"[LanviVan] Clown prefab found: {_clownPrefab.name} ({_clownPath}).");
                else
                    Plugin.Log.LogWarning("[LanviVan] No prefab with a ClownTrap found in the valuable/item pools.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[LanviVan] Clown prefab search failed: {e.Message}"); }
            resourcePath = _clownPath;
            return _clownPrefab;
        }

        /// <summary>
        /// ValueMin and ValueMax stay 0 when the prefab has no ValuableObject or value preset, or
        /// the lookup throws. Such entries sort last under the descending ValueMax order.
        /// </summary>
        private static Entry MakeValuableEntry(string display, PrefabRef pf)
        {
            float min = 0f, max = 0f;
            try
            {
                // Checks the root first, then children including inactive ones.
                var vo = pf.Prefab != null ? (pf.Prefab.GetComponent<ValuableObject>() ?? pf.Prefab.GetComponentInChildren<ValuableObject>(true)) : null;
                if (vo != null && vo.valuePreset != null) { min = vo.valuePreset.valueMin; max = vo.valuePreset.valueMax; }
            }
            catch (Exception e) { Faults.Note(e); }
            return new Entry { Display = display, Arg = display.ToLower(), ValueMin = min, ValueMax = max, Payload = pf };
        }

        /// <summary>
        /// A null or empty search returns the source list itself. Otherwise the result is a lazy
        /// substring match against the lowercased Arg.
        /// </summary>
        public static IEnumerable<Entry> Filter(List<Entry> src, string search)
        {
            if (string.IsNullOrEmpty(search)) return src;
            string s = search.ToLower();
            return src.Where(e => e.Arg.Contains(s));
        }
    }
}
