using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanviVan
{
    // Map upgrades: splash upgrades into a level, like map valuables but for
    // the run's power-ups.
    //
    // The game has no "spawn an upgrade" call: real ones live in ItemUpgrade pickup
    // items. So we reuse them — find pickup items whose prefab carries an ItemUpgrade,
    // instantiate a random one at a random level point, and let the game's own pickup
    // interaction apply it.
    internal static class MapUpgrades
    {
        /// <summary>
        /// Null means not built yet. An empty list stays cached until ResetItemCache.
        /// </summary>
        private static List<Item> _upgradeItems;

        // Pickup items whose prefab carries a player ItemUpgrade, minus the upgrade names
        // listed in the MapUpgradesExclude config key.
        private static bool BuildItemList()
        {
            if (_upgradeItems != null) return _upgradeItems.Count > 0;
            // Not cached, so a later call tries again once the game's item dictionary exists.
            if (StatsManager.instance == null || StatsManager.instance.itemDictionary == null) return false;

            // Comma-separated and case-insensitive, with blanks dropped: "A, b ,," excludes A and
            // b.
            var excluded = new HashSet<string>(
                Plugin.MapUpgradesExclude.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
                System.StringComparer.OrdinalIgnoreCase);

            _upgradeItems = StatsManager.instance.itemDictionary.Values
                .Where(x => x != null && x.prefab != null && x.prefab.Prefab != null)
                .Where(x =>
                {
                    var upgrade = x.prefab.Prefab.GetComponentInChildren<ItemUpgrade>(true);
                    if (upgrade == null || !upgrade.isPlayerUpgrade) return false;
                    var name = SharedUpgrades.NameForObject(x.prefab.Prefab);
                    // Items whose upgrade name can't be resolved are kept.
                    return name == null || !excluded.Contains(name);
                })
                .ToList();

            Plugin.Log.LogInfo($"[LanviVan] Map upgrades: {_upgradeItems.Count} upgrade item types available " +
                               $"(excluded: {Plugin.MapUpgradesExclude.Value}).");
            return _upgradeItems.Count > 0;
        }

        // Spawns `count` random upgrade pickups at random level points.
        public static void SpawnForLevel(int count)
        {
            if (count <= 0 || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
            if (!BuildItemList()) { Plugin.Log.LogWarning("[LanviVan] Map upgrades: no upgrade items found to spawn."); return; }

            var points = SemiFunc.LevelPointsGetAll();
            if (points == null || points.Count == 0) { Plugin.Log.LogWarning("[LanviVan] Map upgrades: no level points to spawn at."); return; }

            // Int Random.Range leaves out its top value, so a count of 3 becomes 1, 2 or 3.
            if (Plugin.MapUpgradesRandom.Value) count = UnityEngine.Random.Range(1, count + 1);

            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // Rebuilt every pass, so types at their cap for everyone drop out.
                var candidates = _upgradeItems
                    .Where(x => !UpgradeCaps.IsAtCapForEveryone(SharedUpgrades.NameForObject(x.prefab.Prefab)))
                    .ToList();
                // Stops early once every type is at its cap for everyone.
                if (candidates.Count == 0) break;
                var item = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                var point = points[UnityEngine.Random.Range(0, points.Count)];
                // An empty point uses up one pass without spawning and isn't counted.
                if (point == null) continue;

                var pos = point.transform.position + Vector3.up;
                // Any mode other than 0 spawns a room object so all players see it. Single-player
                // spawns locally.
                if (GameManager.instance != null && GameManager.instance.gameMode != 0)
                    Photon.Pun.PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, pos, point.transform.rotation);
                else
                    Object.Instantiate(item.prefab.Prefab, pos, point.transform.rotation);
                spawned++;
            }
            Plugin.Log.LogInfo($"[LanviVan] Map upgrades: spawned {spawned} upgrade item(s) into the level.");
        }

        /// <summary>
        /// Forces the list to be rebuilt on the next spawn, picking up new exclusions or items.
        /// </summary>
        public static void ResetItemCache() => _upgradeItems = null;
    }
}
