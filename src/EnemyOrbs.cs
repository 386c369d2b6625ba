using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LanviVan;

/// <summary>
/// TRIGGERS — defeating an enemy leaves an orb, and which tier it leaves is
/// the enemy's own difficulty, not yours. So picking the tier is how you make a
/// beefy enemy worth killing and keep a stream of bugs cheap.
///
/// Overrides come from the config as "name = tier" pairs, matched against the
/// enemy's object name; anything unmatched keeps the game's difficulty.
/// </summary>
internal static class EnemyOrbs
{
    private static string _cachedRaw;
    private static List<KeyValuePair<string, EnemyParent.Difficulty>> _cached;

    private static EnemyParent.Difficulty TierToDifficulty(string tier)
    {
        // Any tier that isn't recognised, or is empty, falls back to Small. A misspelt "meduim"
        // therefore quietly gives the smallest orb rather than failing.
        switch (tier.Trim().ToLowerInvariant())
        {
            case "medium":   return EnemyParent.Difficulty.Medium;
            case "big":
            case "large":    return EnemyParent.Difficulty.Big;
            default:         return EnemyParent.Difficulty.Small;
        }
    }

    /// <summary>
    /// Which difficulty an enemy counts as. Overrides first (your file is
    /// authoritative), then the game's own EnemyParent.difficulty.
    /// </summary>
    public static EnemyParent.Difficulty OrbTierFor(EnemyParent parent)
    {
        if (parent == null)
            return EnemyParent.Difficulty.Small;

        string lower = parent.name.ToLowerInvariant();
        // Keys are tried in config order and matched as substrings, so the first hit wins. With
        // "roll = big, roller = medium", an enemy named "roller" gets Big.
        foreach (var entry in ParsedOverrides())
            if (lower.Contains(entry.Key))
                return entry.Value;

        return parent.difficulty;
    }

    /// <summary>"roller = medium, bigspectate = big" → parsed, cached against
    /// the raw string so the hot kill path doesn't re-split it every time.</summary>
    private static List<KeyValuePair<string, EnemyParent.Difficulty>> ParsedOverrides()
    {
        string raw = Plugin.OrbSizeOverrides.Value ?? "";
        // The cache is keyed on the raw string, so editing the config value at runtime rebuilds
        // the list on the next kill.
        if (_cached != null && raw == _cachedRaw)
            return _cached;

        _cachedRaw = raw;
        _cached = new List<KeyValuePair<string, EnemyParent.Difficulty>>();

        foreach (string part in raw.Split(','))
        {
            int eq = part.IndexOf('=');
            // Parts with no '=' or a leading '=' are skipped. This includes the empty piece left
            // by a trailing comma.
            if (eq <= 0) continue;

            string key = part.Substring(0, eq).Trim().ToLowerInvariant();
            // A key made only of spaces trims to nothing and is dropped, so it can't act as an
            // empty substring that matches every enemy.
            if (key.Length == 0) continue;

            _cached.Add(new KeyValuePair<string, EnemyParent.Difficulty>(key, TierToDifficulty(part.Substring(eq + 1))));
        }

        return _cached;
    }

    /// <summary>
    /// Spawns the matching valuable orb where the enemy was defeated.
    /// </summary>
    public static void SpawnOrbAt(Vector3 position, EnemyParent.Difficulty tier)
    {
        AssetManager assets = AssetManager.instance;
        if (assets == null)
            return;

        GameObject prefab =
            tier == EnemyParent.Difficulty.Big    ? assets.enemyValuableBig :
            tier == EnemyParent.Difficulty.Medium ? assets.enemyValuableMedium :
                                                    assets.enemyValuableSmall;

        if (prefab == null)
            return;

        // Offline a plain instantiate is enough; online valuables must be
        // InstantiateRoomObject or nobody else sees (or collects) them.
        if (!SemiFunc.IsMultiplayer())
            Object.Instantiate(prefab, position, Quaternion.identity);
        else
            PhotonNetwork.InstantiateRoomObject("Valuables/" + prefab.name, position, Quaternion.identity);
    }
}
