/*
 * Builds three sorted, de-duplicated lists (enemies, items, valuables) from the game's live
 * singletons, caching each list once it is non-empty and retrying missing ones at most once a
 * second through EnsureBuilt. Callers read the lists through the public properties and narrow them
 * with Filter. A separate lazily cached search finds the first valuable or item prefab that has a
 * ClownTrap in its hierarchy. Forget drops the three lists so they are rebuilt, but it leaves the
 * clown search result in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace LanviVan
{
    // Spawnable enemies, items and valuables, read from the live game data for the menu.
    internal static class SpawnCatalog
    {
        public struct Entry
        {
            public string Display;      // what the user types
            public string Arg;          // lower-case name used for searching
            /// <summary>
            /// ValueMin and ValueMax are only filled for valuables; enemy and item entries keep 0.
            /// </summary>
            public float ValueMin;
            public float ValueMax;
            public object Payload;      // EnemySetup / Item / PrefabRef
        }

        private static List<Entry> _enemies, _items, _valuables;
        /// <summary>
        /// Unscaled time, so the retry throttle still runs while the game's time scale is zero.
        /// </summary>
        private static float _nextAttempt;

        public static bool Built
        {
            get { return Ready(_enemies) && Ready(_items) && Ready(_valuables); }
        }

        // A failed attempt leaves a PARTIALLY built list behind. Such a list must never count as
        // ready, or the caching would keep the catalog empty for the rest of the run.
        private static bool Ready(List<Entry> list) { return list != null && list.Count > 0; }

        /// <summary>
        /// A missing list yields a fresh empty list each call, so anything added to it is lost.
        /// </summary>
        public static List<Entry> Enemies { get { return _enemies ?? new List<Entry>(); } }
        public static List<Entry> Items { get { return _items ?? new List<Entry>(); } }
        public static List<Entry> Valuables { get { return _valuables ?? new List<Entry>(); } }

        public static void EnsureBuilt()
        {
            if (Built) return;
            // All three singletons must exist before any list is attempted, even though each build
            // needs only one of them.
            if (EnemyDirector.instance == null || StatsManager.instance == null || RunManager.instance == null) return;
            if (Time.unscaledTime < _nextAttempt) return;   // throttled retry
            // Set before building, so a build that throws still waits a full second before the
            // next try.
            _nextAttempt = Time.unscaledTime + 1f;
            // Each build skips a list that is already ready, so a retry only redoes the missing or
            // empty ones.
            BuildEnemies(); BuildItems(); BuildValuables();
        }

        private static void BuildEnemies()
        {
            if (Ready(_enemies)) return;
            try
            {
                // Names are grouped after stripping a leading "Enemy " or "Enemy - ", so "Enemy -
                // Foo" and "Enemy Foo" become one entry "Foo" that keeps the first setup found
                // across the difficulty lists.
                _enemies = EnemyDirector.instance.enemiesDifficulty1
                    .Concat(EnemyDirector.instance.enemiesDifficulty2)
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
                _items = StatsManager.instance.itemDictionary.Values
                    .Where(x => x != null)
                    .GroupBy(x => Regex.Replace(x.name, "^Item ", ""))
                    .Select(g => new Entry { Display = g.Key, Arg = g.Key.ToLower(), Payload = g.First() })
                    .OrderBy(e => e.Display).ToList();
                Report("items", _items);
            }
            catch (Exception e) { Failed("items", e); _items = null; }
        }

        private static void BuildValuables()
        {
            if (Ready(_valuables)) return;
            try
            {
                // Every level's presets are flattened over all seven size pools, and a prefab
                // found in several pools or levels is kept once per stripped name.
                _valuables = RunManager.instance.levels
                    .SelectMany(l => l.ValuablePresets.SelectMany(p =>
                        p.tiny.Concat(p.small).Concat(p.medium).Concat(p.big).Concat(p.wide).Concat(p.tall).Concat(p.veryTall)))
                    .Where(x => x != null && x.IsValid())
                    .GroupBy(x => Regex.Replace(x.PrefabName, "^Valuable ", ""))
                    .Select(g => MakeValuableEntry(g.Key, g.First()))
                    .OrderByDescending(e => e.ValueMax).ThenBy(e => e.Display).ToList();
                Report("valuables", _valuables);
            }
            catch (Exception e) { Failed("valuables", e); _valuables = null; }
        }

        private static void Report(string what, List<Entry> list)
        {
            // Confirm a successful build, so an empty catalog can be told apart from a working one.
            if (Ready(list)) Plugin.Log.LogInfo("[LanviVan] Catalog: " + list.Count + " " + what + ".");
        }

        private static void Failed(string what, Exception e)
        {
            // Logged rather than swallowed, so a catalog that silently came up empty can be
            // diagnosed. Still retried (the lists keep their nulls), at most once a second.
            Plugin.Log.LogWarning("[LanviVan] Catalog " + what + " failed (will retry): " + e.Message);
        }

        public static void Forget()
        {
            // Clearing _nextAttempt lets the next EnsureBuilt rebuild at once instead of waiting
            // out the throttle.
            _enemies = null; _items = null; _valuables = null; _nextAttempt = 0f;
        }

        /// <summary>
        /// Cached result of the search for a prefab carrying a ClownTrap.
        /// </summary>
        private static GameObject _clownPrefab;
        private static string _clownPath;
        /// <summary>
        /// Once set, the cached result is returned even when it is null, so a failed or throwing
        /// search is never repeated.
        /// </summary>
        private static bool _clownSearched;

        public static GameObject TryGetClownPrefab(out string resourcePath)
        {
            if (_clownSearched) { resourcePath = _clownPath; return _clownPrefab; }
            resourcePath = null;
            // Returns before marking the search done, so calls made before a run exists can still
            // search later.
            if (RunManager.instance == null || StatsManager.instance == null) return null;
            _clownSearched = true;
            try
            {
                // Search the valuable pools first.
                foreach (var pf in RunManager.instance.levels
                    .SelectMany(l => l.ValuablePresets.SelectMany(p =>
                        p.tiny.Concat(p.small).Concat(p.medium).Concat(p.big).Concat(p.wide).Concat(p.tall).Concat(p.veryTall)))
                    .Where(x => x != null && x.IsValid()))
                {
                    // The true argument includes inactive children, and the first match in pool
                    // order wins, so valuables take priority over items.
                    if (pf.Prefab != null && pf.Prefab.GetComponentInChildren<ClownTrap>(true) != null)
                    { _clownPrefab = pf.Prefab; _clownPath = pf.ResourcePath; break; }
                }
                // Then the items' prefabs.
                if (_clownPrefab == null)
                {
                    foreach (var it in StatsManager.instance.itemDictionary.Values)
                    {
                        // An item with no prefab reference is skipped rather than throwing.
                        var pf = it == null ? null : it.prefab;
                        if (pf != null && pf.Prefab != null && pf.Prefab.GetComponentInChildren<ClownTrap>(true) != null)
                        { _clownPrefab = pf.Prefab; _clownPath = pf.ResourcePath; break; }
                    }
                }
                if (_clownPrefab != null) Plugin.Log.LogInfo("[LanviVan] Clown prefab found: " + _clownPrefab.name + " (" + _clownPath + ").");
                else Plugin.Log.LogWarning("[LanviVan] No prefab with a ClownTrap found in the valuable/item pools.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] Clown prefab search failed: " + e.Message); }
            resourcePath = _clownPath;
            return _clownPrefab;
        }

        // Read the prefab's own ValuableObject preset so the menu can show real value ranges.
        private static Entry MakeValuableEntry(string display, PrefabRef pf)
        {
            float min = 0f, max = 0f;
            try
            {
                // The root object is checked first, then its children including inactive ones.
                var vo = pf.Prefab != null ? pf.Prefab.GetComponent<ValuableObject>()
                                             ?? pf.Prefab.GetComponentInChildren<ValuableObject>(true) : null;
                if (vo != null && vo.valuePreset != null) { min = vo.valuePreset.valueMin; max = vo.valuePreset.valueMax; }
            }
            catch { }
            return new Entry { Display = display, Arg = display.ToLower(), ValueMin = min, ValueMax = max, Payload = pf };
        }

        public static IEnumerable<Entry> Filter(List<Entry> src, string search)
        {
            // A null or empty search returns the same list instance, not a copy.
            if (string.IsNullOrEmpty(search)) return src;
            var s = search.ToLower();
            // Matching is a lower-case substring test, so "bo" matches an entry displayed as "Big
            // Bomb"; the result is lazy and reads src when it is enumerated.
            return src.Where(e => e.Arg.Contains(s));
        }
    }
}
