/*
 * Draws the Spawn tab: a kind picker with search and count controls, then a clickable grid of
 * catalog entries, or fixed cosmetic-crate buttons. _spawnKind chooses the view, and it also forms
 * SpawnKey, so each kind scrolls on its own. The body caches the filtered list in _cache under a
 * kind|search key, so SpawnCatalog.Filter reruns only when either part changes. Every click spawns
 * through DevActions, chosen by the entry's payload type.
 */
using System;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;

namespace LanviVan
{
    // -----------------------------------------------------------------------------
    //  THE MENU — SPAWN (SpawnKey .. DrawCrates)
    // -----------------------------------------------------------------------------
    internal partial class LanviVanRuntime
    {
        /// <summary>
        /// Appended to "Spawn", this gives one scroll position per kind, such as "Spawn/1" for
        /// enemies.
        /// </summary>
        string SpawnKey => "/" + _spawnKind;

        void DrawSpawnHeader()
        {
            _spawnKind = Ui.Choice(_spawnKind, SpawnKinds);
            // The crates view, and a catalog that is not built yet, need no search or count, so
            // only the kind picker is drawn.
            if (_spawnKind == KindCrates || !SpawnCatalog.Built) return;

            Ui.BeginRow();
            Ui.Text("Search");
            _search = Ui.Field(_search, 200f);
            if (_search.Length > 0 && Ui.Button("✕", null, 0f)) _search = "";
            Ui.Break();

            Ui.HostStepper("How many", Plugin.SpawnCount, 1, 100, 1);
            foreach (int n in new[] { 1, 5, 10, 25 })
                if (Ui.Toggle(n.ToString(), Hosted.Get(Plugin.SpawnCount) == n, 22f)) Hosted.Set(Plugin.SpawnCount, n);
            // The enemies-stay switch shows only for the kinds that can spawn enemies.
            if (_spawnKind == KindAll || _spawnKind == KindEnemies)
                Ui.HostToggle("Enemies stay", Plugin.SpawnEnemiesPermanent);
            Ui.EndRow();
        }

        void DrawSpawnBody()
        {
            if (_spawnKind == KindCrates) { DrawCrates(); return; }
            if (!SpawnCatalog.Built) { Ui.Hint("The list fills in once you are in a level."); return; }

            // The All pool is enemies, then items, then valuables. Enemies is copied with ToList
            // before use.
            var pool = _spawnKind == KindEnemies ? SpawnCatalog.Enemies.ToList()
                     : _spawnKind == KindItems   ? SpawnCatalog.Items
                     : _spawnKind == KindValuables ? SpawnCatalog.Valuables
                     : SpawnCatalog.Enemies.Concat(SpawnCatalog.Items).Concat(SpawnCatalog.Valuables).ToList();

            string cacheKey = _spawnKind + "|" + _search;
            // Filtering runs only when the kind or the search text changes. _cacheKey starts as
            // null, so the first pass always fills _cache.
            if (cacheKey != _cacheKey)
            {
                _cacheKey = cacheKey;
                _cache = SpawnCatalog.Filter(pool, _search).ToList();
            }

            // The number shown is at least 50, so a SpawnListMax of 20 still shows 50.
            int cap = Mathf.Max(50, Plugin.SpawnListMax.Value);
            Ui.Hint(_cache.Count > cap
                ? string.Format("<color=#fc6>{0} matches — showing the first {1}. Search to narrow it.</color>", _cache.Count, cap)
                : string.Format("{0} match(es). Click one to spawn it at your feet.", _cache.Count) +
                  (_spawnKind == KindAll ? " Enemies are in red." : ""));

            // A grid rather than one row each — the names are short.
            Ui.BeginRow();
            foreach (var entry in _cache.Take(cap))
            {
                // Enemies are marked only in the All view, where they are mixed in with everything
                // else.
                string label = entry.Payload is EnemySetup && _spawnKind == KindAll
                    ? "<color=#f99>" + entry.Display + "</color>"
                    : entry.Display;
                // A value range is added to the label for valuables that have one.
                if (entry.Payload is PrefabRef && entry.ValueMax > 0f)
                    label += string.Format("  <color=#8f8>${0:0}–{1:0}</color>", entry.ValueMin, entry.ValueMax);
                if (Ui.Button(label, MenuSkin.ListButton, 0f))
                {
                    // The payload's type decides which spawn call runs. Anything that is neither
                    // EnemySetup nor Item is passed on through as PrefabRef, which gives null for
                    // any other type.
                    if (entry.Payload is EnemySetup es) DevActions.SpawnEnemy(es);
                    else if (entry.Payload is Item it) DevActions.SpawnItem(it);
                    else DevActions.SpawnValuable(entry.Payload as PrefabRef);
                }
            }
            Ui.EndRow();
        }

        static void DrawCrates()
        {
            Ui.Heading("Cosmetic crates");
            Ui.BeginRow();
            // The number passed is the rarity index, in the order of the buttons, 0 to 3.
            if (Ui.Button("Common", null, 0f)) DevActions.SpawnCosmeticCrate(0);
            if (Ui.Button("Uncommon", null, 0f)) DevActions.SpawnCosmeticCrate(1);
            if (Ui.Button("Rare", null, 0f)) DevActions.SpawnCosmeticCrate(2);
            if (Ui.Button("Ultra rare", null, 0f)) DevActions.SpawnCosmeticCrate(3);
            Ui.EndRow();
            Ui.Hint("Spawned at your feet. To have crates poured into the extraction with the money, use Round → Fill the extraction.");
        }
    }
}
