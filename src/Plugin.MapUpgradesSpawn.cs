/*
 * Spawns random player-upgrade items at level points in the current level, on the host or in
 * singleplayer. BuildItemList caches the items in StatsManager whose prefab carries a player
 * ItemUpgrade and whose upgrade name is not in the exclude setting. ResetItemCache drops that
 * cache so the next spawn rebuilds it. For each crate, SpawnForLevel picks a random upgrade not
 * capped for everyone and a random level point. It spawns the item as a Photon room object when
 * gameMode is non-zero, and instantiates it locally otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    internal static class MapUpgrades
    {
        /// <summary>
        /// Null means not built; an empty list means built with nothing eligible, which is reported
        /// as false without rebuilding.
        /// </summary>
        private static List<Item> _upgradeItems;

        /// <summary>
        /// The items whose prefab carries a player upgrade, minus those named
        /// in the exclude setting.
        /// </summary>
        private static bool BuildItemList()
        {
            if (_upgradeItems != null)
                return _upgradeItems.Count > 0;
            // Returns without caching, so a later call retries once StatsManager is ready.
            if (StatsManager.instance == null || StatsManager.instance.itemDictionary == null)
                return false;

            // The setting is split on commas, trimmed and blanks dropped, compared
            // case-insensitively: " a, ,B" gives {a, B}.
            var excluded = new HashSet<string>(
                Plugin.MapUpgradesExclude.Value
                    .Split(',')
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);

            _upgradeItems = StatsManager.instance.itemDictionary.Values
                .Where(x => x != null && x.prefab != null && x.prefab.Prefab != null)
                .Where(x =>
                {
                    var up = x.prefab.Prefab.GetComponentInChildren<ItemUpgrade>(true);
                    if (up == null || !up.isPlayerUpgrade)
                        return false;
                    var name = SharedUpgrades.NameForObject(x.prefab.Prefab);
                    // Items whose upgrade name cannot be resolved are kept.
                    return name == null || !excluded.Contains(name);
                })
                .ToList();
            Plugin.Log.LogInfo($"[LanviVan] Map upgrades: {_upgradeItems.Count} upgrade item types available " +
                               $"(excluded: {Plugin.MapUpgradesExclude.Value}).");
            return _upgradeItems.Count > 0;
        }

        /// <summary>Drop up to <paramref name="count"/> upgrade crates at
        /// random level points, skipping upgrades that are already at cap for
        /// everyone.</summary>
        public static void SpawnForLevel(int count)
        {
            if (count <= 0 || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
                return;
            if (!BuildItemList())
            {
                Plugin.Log.LogWarning("[LanviVan] Map upgrades: no upgrade items found to spawn.");
                return;
            }
            var points = SemiFunc.LevelPointsGetAll();
            if (points == null || points.Count == 0)
            {
                Plugin.Log.LogWarning("[LanviVan] Map upgrades: no level points to spawn at.");
                return;
            }
            // The integer Range has an exclusive upper bound, so a count of 3 becomes 1, 2 or 3.
            if (Plugin.MapUpgradesRandom.Value)
                count = UnityEngine.Random.Range(1, count + 1);

            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // Availability is checked again for each crate, and picks are with replacement, so
                // the same upgrade can drop more than once.
                var available = _upgradeItems
                    .Where(x => !UpgradeCaps.IsAtCapForEveryone(SharedUpgrades.NameForObject(x.prefab.Prefab)))
                    .ToList();
                if (available.Count == 0)
                    break; // everything's at cap — further crates grant nothing
                var item = available[UnityEngine.Random.Range(0, available.Count)];
                var point = points[UnityEngine.Random.Range(0, points.Count)];
                // A null point uses up that crate's turn, so fewer than count items may spawn.
                if (point == null)
                {
                    continue;
                }
                var pos = point.transform.position + Vector3.up * 1f;
                if (GameManager.instance != null && GameManager.instance.gameMode != 0)
                {
                    // A room object is spawned by resource path so it belongs to the room rather
                    // than to this client.
                    PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, pos,
                        point.transform.rotation, 0);
                }
                else
                {
                    UnityEngine.Object.Instantiate(item.prefab.Prefab, pos, point.transform.rotation);
                }
                spawned++;
            }
            Plugin.Log.LogInfo($"[LanviVan] Map upgrades: spawned {spawned} upgrade item(s) into the level.");
        }

        public static void ResetItemCache() => _upgradeItems = null;
    }
}
