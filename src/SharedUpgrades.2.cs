using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    // Upgrades shared between players: one player's pickup is given to
    // everyone else, and late joiners are topped up to the others' level.
    internal static class SharedUpgrades
    {
        // ── UPGRADES ──
        // Every other player gets the same upgrade, excused first so the
        // anti-cheat doesn't flag the jump.
        public static void OnUpgradeUsed(ItemUpgrade iu)
        {
            // During a SoloSeek round, pickups stay with whoever used them.
            if (SeekBridge.Present && SeekBridge.RoundRunning) return;   // the round owns upgrades now
            if (!Plugin.Ready || !Plugin.SharedUpgradesEnabled.Value || iu == null) return;
            // Only the master client of a multiplayer game shares upgrades. Single player returns
            // here.
            if (!SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            string upgrade = NameFor(iu);
            if (upgrade == null) return;

            // Skip whoever used it.
            ItemToggle toggle = iu.GetComponent<ItemToggle>();
            // If the user can't be resolved, userId stays null and no player is skipped.
            PlayerAvatar user = toggle != null ? SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID) : null;
            string userId = user != null ? SemiFunc.PlayerGetSteamID(user) : null;

            PunManager pm = PunManager.instance;
            if (pm == null || pm.photonView == null) return;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                string id = SemiFunc.PlayerGetSteamID(p);
                if (string.IsNullOrEmpty(id) || id == userId) continue;
                // The excuse is issued before the RPC so it is already in place when the level
                // jumps.
                AntiCheat.Excuse(id, 5f);
                // Each other player gets exactly one level per pickup. RpcTarget.All applies it on
                // every client.
                pm.photonView.RPC("TesterUpgradeCommandRPC", RpcTarget.All, new object[] { id, upgrade, 1 });
            }
            Plugin.Log.LogInfo($"[LanviVan] Shared upgrade '{upgrade}' to all other players.");
        }

        // ── LATE JOINS ──
        // A player who joins mid-level spawns at zero. Wait until their avatar
        // is really set up, then top each upgrade up to the highest level
        // among the other players.
        private static readonly HashSet<string> _known = new HashSet<string>();
        private static readonly Dictionary<string, float> _pending = new Dictionary<string, float>();
        private static bool _initialized;
        private static float _nextPoll;

        public static void PollLateJoiners()
        {
            if (!Plugin.Ready || !Plugin.SharedUpgradesEnabled.Value) return;
            if (SeekBridge.Present && SeekBridge.RoundRunning) return;   // no top-up mid-round
            if (!SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // This polls at most twice a second.
            if (Time.time < _nextPoll) return;
            _nextPoll = Time.time + 0.5f;

            HashSet<string> present = new HashSet<string>();
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                string id = SemiFunc.PlayerGetSteamID(p);
                if (!string.IsNullOrEmpty(id)) present.Add(id);
            }

            // On the first poll everyone present is treated as known, so nobody already there gets
            // a top-up.
            if (!_initialized)   // first poll = the host's own lobby, never "late"
            {
                foreach (string id in present) _known.Add(id);
                _initialized = true;
            }
            else
            {
                foreach (string id in present)
                    if (!_known.Contains(id) && !_pending.ContainsKey(id))
                        _pending[id] = Time.time + 3f;   // give them time to load
            }
            // _known is replaced with the current roster, so someone who leaves and rejoins counts
            // as a new joiner again.
            _known.Clear();
            foreach (string id in present) _known.Add(id);

            if (_pending.Count > 0)
            {
                // The keys are copied first because the loop removes and reassigns entries in
                // _pending.
                foreach (string id in _pending.Keys.ToList())
                {
                    if (Time.time < _pending[id]) continue;
                    // Players who left before their wait ended are dropped without a top-up.
                    if (!present.Contains(id)) { _pending.Remove(id); continue; }
                    if (!DevActions.IsUpgradeReady(SemiFunc.PlayerAvatarGetFromSteamID(id)))
                    { _pending[id] = Time.time + 2f; continue; }   // still loading
                    _pending.Remove(id);
                    CatchUp(id);
                }
            }
        }

        private static void CatchUp(string joinerId)
        {
            StatsManager sm = StatsManager.instance;
            PunManager pm = PunManager.instance;
            if (sm == null || sm.dictionaryOfDictionaries == null || pm == null || pm.photonView == null) return;

            List<string> others = SemiFunc.PlayerGetAll().Where(p => p != null).Select(
                SemiFunc.PlayerGetSteamID).Where(id => !string.IsNullOrEmpty(id) && id != joinerId).ToList();
            // A joiner who is alone has nothing to match.
            if (others.Count == 0) return;

            int synced = 0;
            foreach (string upgrade in UpgradeNames)
            {
                string dictKey = "playerUpgrade" + upgrade;
                if (!sm.dictionaryOfDictionaries.TryGetValue(dictKey, out Dictionary<string, int> dict) || dict == null) continue;
                // The target is the highest level among the others, and a missing entry counts as
                // 0. Example: others at 2 and 4 with the joiner at 1 gives a deficit of 3, sent in
                // one RPC.
                int target = others.Max(id => dict.TryGetValue(id, out int v) ? v : 0);
                int joinerHas = dict.TryGetValue(joinerId, out int jv) ? jv : 0;
                int deficit = target - joinerHas;
                if (deficit <= 0) continue;

                // Both marks are set before the RPC, and the excuse lasts longer than a single
                // pickup's because the whole deficit lands at once.
                AntiCheat.Excuse(joinerId, 15f);
                UpgradeShare.MarkEcho(joinerId, upgrade, 10f);
                pm.photonView.RPC("TesterUpgradeCommandRPC", RpcTarget.All, new object[] { joinerId, upgrade, deficit });
                synced++;
            }
            // synced counts upgrade types raised, not levels granted.
            Plugin.Log.LogInfo($"[LanviVan] Late-join catch-up for {joinerId}: synced {synced} upgrade type(s).");
        }

        // Forget the roster so the next poll starts fresh.
        public static void ResetLateJoinTracking()
        {
            _known.Clear();
            _pending.Clear();
            // With _initialized false, the next poll treats everyone present as already known, so
            // none of them is topped up.
            _initialized = false;
        }

        // Upgrade names as used by the stats dictionaries ("playerUpgrade" + name).
        internal static readonly string[] UpgradeNames =
        {
            "Health", "Stamina", "ExtraJump", "Launch", "TumbleClimb", "TumbleWings", "Speed", "CrouchRest",
            "Strength", "Throw", "Range", "MapPlayerCount", "DeathHeadBattery"
        };

        private static string NameFor(ItemUpgrade iu) => NameForObject(iu != null ? iu.gameObject : null);

        // Upgrade items are one prefab each with a single upgrade component
        // on it — match on the component rather than the prefab name, so it
        // survives asset renames.
        internal static string NameForObject(GameObject go)
        {
            // The first matching component wins, in this order. The true argument makes inactive
            // children count as well.
            if (go == null) return null;
            if (go.GetComponentInChildren<ItemUpgradePlayerHealth>(true)) return "Health";
            if (go.GetComponentInChildren<ItemUpgradePlayerEnergy>(true)) return "Stamina";
            if (go.GetComponentInChildren<ItemUpgradePlayerExtraJump>(true)) return "ExtraJump";
            if (go.GetComponentInChildren<ItemUpgradePlayerTumbleLaunch>(true)) return "Launch";
            if (go.GetComponentInChildren<ItemUpgradePlayerTumbleClimb>(true)) return "TumbleClimb";
            if (go.GetComponentInChildren<ItemUpgradePlayerTumbleWings>(true)) return "TumbleWings";
            if (go.GetComponentInChildren<ItemUpgradePlayerSprintSpeed>(true)) return "Speed";
            if (go.GetComponentInChildren<ItemUpgradePlayerCrouchRest>(true)) return "CrouchRest";
            if (go.GetComponentInChildren<ItemUpgradePlayerGrabStrength>(true)) return "Strength";
            if (go.GetComponentInChildren<ItemUpgradePlayerGrabThrow>(true)) return "Throw";
            if (go.GetComponentInChildren<ItemUpgradePlayerGrabRange>(true)) return "Range";
            if (go.GetComponentInChildren<ItemUpgradeMapPlayerCount>(true)) return "MapPlayerCount";
            if (go.GetComponentInChildren<ItemUpgradeDeathHeadBattery>(true)) return "DeathHeadBattery";
            return null;
        }
    }
}
