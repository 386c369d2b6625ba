using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace LanviVan;

/// <summary>
/// Host only: when an upgrade item is used, give the same upgrade to every other
/// player through PunManager.TesterUpgradeCommandRPC.
/// </summary>
internal static class SharedUpgrades
{
    /// <summary>
    /// This stays false until the first poll has recorded who was present.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// The Time.time of the next allowed poll.
    /// </summary>
    private static float _nextPoll;

    /// <summary>
    /// Called by the ItemUpgrade.UsePrefabRPC patch, which runs on every client.
    /// Skipped while a SoloSeek round is running.
    /// </summary>
    public static void OnUpgradeUsed(ItemUpgrade iu)
    {
        // This is checked first so that nothing is granted during a hide and seek round.
        if (SeekBridge.Present && SeekBridge.RoundRunning) return;
        if (!Plugin.Ready || !Plugin.SharedUpgradesEnabled.Value || iu == null) return;
        // The patch fires on every client, so only the host of a multiplayer game sends grants.
        // Singleplayer has no one to share with.
        if (!SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClientOrSingleplayer()) return; // host only, every client's callback filtered

        string kind = NameFor(iu);
        // Items that carry none of the known upgrade components are not shared.
        if (kind == null) return;

        var toggle = iu.GetComponent<ItemToggle>();
        var user = toggle != null ? SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID) : null;
        // The user is skipped below, because they already got the upgrade from the item itself.
        string? userId = user != null ? SemiFunc.PlayerGetSteamID(user) : null;   // the game uses steamID as the dictionary key

        PunManager pm = PunManager.instance;
        if (pm == null || pm.photonView == null) return;

        foreach (var p in SemiFunc.PlayerGetAll())
        {
            if (p == null) continue;
            string? sid = SemiFunc.PlayerGetSteamID(p);
            if (string.IsNullOrEmpty(sid) || sid == userId) continue;
            // This grant elevates them on every client — exempt them from enforcement first.
            AntiCheat.Excuse(sid, 5f);
            // Each use grants one level. RpcTarget.All runs it on every client, the host included.
            pm.photonView.RPC("TesterUpgradeCommandRPC", RpcTarget.All, sid, kind, 1);
        }
        Plugin.Log.LogInfo("[LanviVan] Shared upgrade '" + kind + "' to all other players.");
    }

    // ── LATE JOIN CATCH-UP ─────────────────────────────────────────────
    // A player who joins mid-run starts without the others' upgrades. Twice a second this takes
    // a snapshot of who is connected; a new arrival waits a few seconds until its avatar can take
    // upgrades, then each upgrade is raised to the highest count any other player has, through
    // the game's own TesterUpgradeCommandRPC.

    /// <summary>
    /// Catches late joiners up to the other players' upgrades.
    /// Off while a SoloSeek round is running.
    /// </summary>
    public static void PollLateJoiners()
    {
        if (!Plugin.Ready || !Plugin.SharedUpgradesEnabled.Value) return;
        if (SeekBridge.Present && SeekBridge.RoundRunning) return;
        if (!SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        // Passes are throttled to one every half second.
        if (Time.time < _nextPoll) return;
        _nextPoll = Time.time + 0.5f;

        // Who is connected right now.
        HashSet<string> live = new();
        foreach (var p in SemiFunc.PlayerGetAll())
        {
            if (p == null) continue;
            string? sid = SemiFunc.PlayerGetSteamID(p);
            if (!string.IsNullOrEmpty(sid)) live.Add(sid);
        }

        // The first pass only records who is there, so players present when tracking starts are
        // never caught up.
        if (!_initialized) { foreach (string sid in live) _known.Add(sid); _initialized = true; }
        // Arrived: in the snapshot but not the last one. A player who leaves and comes straight
        // back between two polls would not register.
        else foreach (string sid in live) if (!_known.Contains(sid) && !_pending.ContainsKey(sid)) _pending[sid] = Time.time + 3f;
        // _known becomes this snapshot whether or not anyone arrived.
        _known.Clear();
        foreach (string sid in live) _known.Add(sid);

        if (_pending.Count == 0) return;
        // ToList copies the keys, because entries are removed and rewritten inside the loop.
        foreach (string sid in _pending.Keys.ToList())
        {
            if (Time.time < _pending[sid]) continue;
            // A player who left before their wait ended is dropped.
            if (!live.Contains(sid)) { _pending.Remove(sid); continue; }
            // If the avatar can't take upgrades yet, the player is checked again in two seconds
            // rather than dropped.
            if (!DevActions.IsUpgradeReady(SemiFunc.PlayerAvatarGetFromSteamID(sid))) { _pending[sid] = Time.time + 2f; continue; }
            _pending.Remove(sid);
            CatchUp(sid);
        }
    }

    private static void CatchUp(string joinerId)
    {
        StatsManager sm = StatsManager.instance;
        PunManager pm = PunManager.instance;
        if (sm == null || sm.dictionaryOfDictionaries == null || pm == null || pm.photonView == null) return;

        // Copy the other players' ids first.
        List<string> others = SemiFunc.PlayerGetAll().Where(p => p != null).Select(SemiFunc.PlayerGetSteamID).Where(id => !string.IsNullOrEmpty(id) && id != joinerId).ToList();
        if (others.Count == 0) return;                            // first player in: nothing to catch up to

        int synced = 0;
        foreach (string kind in UpgradeNames)
        {
            // Counts live in StatsManager under "playerUpgrade" plus the kind name. A kind with no
            // dictionary is skipped.
            if (!sm.dictionaryOfDictionaries.TryGetValue("playerUpgrade" + kind, out var dict) || dict == null) continue;
            // The joiner is raised to the best other player, not to an average. Example: with
            // others at 2 and 4 and the joiner at 1, want is 4 and delta is 3. Others is non-empty
            // here, so Max always has a value.
            int want = others.Max(id => dict.TryGetValue(id, out int v) ? v : 0);
            int have = dict.TryGetValue(joinerId, out int h) ? h : 0;
            int delta = want - have;
            // A joiner already at or above the best is left alone, so counts are never lowered.
            if (delta <= 0) continue;
            AntiCheat.Excuse(joinerId, 15f);          // 15 s, per kind
            // This is marked before the RPC, for the same reason as the exemption above.
            UpgradeShare.MarkEcho(joinerId, kind, 10f);
            // One RPC per kind carries the whole difference.
            pm.photonView.RPC("TesterUpgradeCommandRPC", RpcTarget.All, joinerId, kind, delta);
            synced++;
        }
        Plugin.Log.LogInfo(string.Format("[LanviVan] Late-join catch-up for {0}: synced {1} upgrade type(s).", joinerId, synced));
    }

    /// <summary>Forgets who was seen and who is waiting, so the next poll starts a fresh snapshot.</summary>
    public static void ResetLateJoinTracking() { _known.Clear(); _pending.Clear(); _initialized = false; }

    private static string? NameFor(ItemUpgrade iu) => NameForObject(iu != null ? iu.gameObject : null);

    /// <summary>
    /// The upgrade kind carried by a spawned item, or null. Shared with UpgradeShare.
    /// Each kind has its own component type on the prefab.
    /// </summary>
    internal static string? NameForObject(GameObject? go)
    {
        if (go == null) return null;
        // The first match wins, so the order decides the result when a prefab carries more than
        // one component. Passing true includes inactive children.
        if (go.GetComponentInChildren<ItemUpgradePlayerHealth>(true))       return "Health";
        if (go.GetComponentInChildren<ItemUpgradePlayerEnergy>(true))       return "Stamina";
        if (go.GetComponentInChildren<ItemUpgradePlayerExtraJump>(true))    return "ExtraJump";
        if (go.GetComponentInChildren<ItemUpgradePlayerTumbleLaunch>(true)) return "Launch";
        if (go.GetComponentInChildren<ItemUpgradePlayerTumbleClimb>(true))  return "TumbleClimb";
        if (go.GetComponentInChildren<ItemUpgradePlayerTumbleWings>(true))  return "TumbleWings";
        if (go.GetComponentInChildren<ItemUpgradePlayerSprintSpeed>(true))  return "Speed";
        if (go.GetComponentInChildren<ItemUpgradePlayerCrouchRest>(true))   return "CrouchRest";
        if (go.GetComponentInChildren<ItemUpgradePlayerGrabStrength>(true)) return "Strength";
        if (go.GetComponentInChildren<ItemUpgradePlayerGrabThrow>(true))    return "Throw";
        if (go.GetComponentInChildren<ItemUpgradePlayerGrabRange>(true))    return "Range";
        if (go.GetComponentInChildren<ItemUpgradeMapPlayerCount>(true))     return "MapPlayerCount";
        if (go.GetComponentInChildren<ItemUpgradeDeathHeadBattery>(true))    return "DeathHeadBattery";
        return null;
    }

    /// <summary>
    /// This must list the same names NameForObject returns, because CatchUp builds each
    /// StatsManager key from them.
    /// </summary>
    internal static readonly string[] UpgradeNames = { "Health", "Stamina", "ExtraJump", "Launch", "TumbleClimb", "TumbleWings", "Speed", "CrouchRest", "Strength", "Throw", "Range", "MapPlayerCount", "DeathHeadBattery" };

    // Steam ids seen at the last poll, and new arrivals with the time they are next checked.
    private static readonly HashSet<string> _known = new();
    /// <summary>
    /// Each value is the Time.time at which that arrival is next checked.
    /// </summary>
    private static readonly Dictionary<string, float> _pending = new();
}
