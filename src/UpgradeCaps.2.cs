using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// Per-player ceilings on upgrades.
    ///
    /// The host polls every player's upgrade levels at the configured interval and, where a
    /// level is above its cap, takes the excess away again through the game's tester upgrade
    /// command. Raising a cap again later does not restore those upgrades: nothing remembers
    /// what was levelled past it.
    /// </summary>
    internal static class UpgradeCaps
    {
        private static float _nextPoll;
        private static string _parsedFrom;

        /// <summary>
        /// The setting reads "Name:N,Name:N". A part without exactly one colon, or whose value is
        /// not an integer, is skipped. A later duplicate wins, and names ignore case. -1, or any
        /// negative cap, means no cap.
        /// </summary>
        private static int CapFor(string upgradeName)
        {
            // Re-read the setting as it changes, so it can be edited in game.
            var spec = Plugin.UpgradeLimits.Value ?? "";
            if (spec != _parsedFrom)
            {
                _parsedFrom = spec;
                _limits.Clear();
                foreach (var part in spec.Split(','))
                {
                    var kv = part.Split(':');
                    int n;
                    if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out n))
                        _limits[kv[0].Trim()] = n;
                }
            }
            int cap;
            return _limits.TryGetValue(upgradeName, out cap) ? cap : -1;
        }

        public static void Poll()
        {
            if (!Plugin.Ready || !Plugin.UpgradeCapsEnabled.Value) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (Time.time < _nextPoll) return;
            // Floored at 0.2 s, so a zero or negative delay cannot make the host poll every frame.
            _nextPoll = Time.time + Mathf.Max(0.2f, Plugin.UpgradeCapRevertDelay.Value);

            var pun = PunManager.instance;
            if (pun == null) return;

            foreach (var player in SemiFunc.PlayerGetAll())
            {
                if (player == null) continue;
                var steam = SemiFunc.PlayerGetSteamID(player);
                // A player without upgrade data yet is skipped until a later poll.
                if (string.IsNullOrEmpty(steam) || !DevActions.IsUpgradeReady(player)) continue;

                foreach (var up in SharedUpgrades.UpgradeNames)
                {
                    var cap = CapFor(up);
                    if (cap < 0) continue;
                    var level = DevActions.GetUpgradeLevel(player, up);
                    if (level <= cap) continue;

                    // Example: level 7 with cap 5 sends -2.
                    var over = level - cap;
                    // The echo is marked so the change cannot be mistaken for the player
                    // picking an upgrade up (UpgradeShare shares those).
                    AntiCheat.Excuse(steam, 5f);
                    UpgradeShare.MarkEcho(steam, up, 3f);
                    // Single player has no RPC to send, so the handler is called directly with an
                    // empty message info.
                    if (SemiFunc.IsMultiplayer() && pun.photonView != null)
                        pun.photonView.RPC("TesterUpgradeCommandRPC", RpcTarget.All, steam, up, -over);
                    else
                        pun.TesterUpgradeCommandRPC(steam, up, -over, default(PhotonMessageInfo));
                    Plugin.Log.LogInfo("[LanviVan] Capped " + SemiFunc.PlayerGetName(player)
                        + "'s " + up + ": " + level + " -> " + cap + ".");
                }
            }
        }

        /// <summary>
        /// Whether every player has already reached the cap on this upgrade.
        /// </summary>
        public static bool IsAtCapForEveryone(string upgradeName)
        {
            if (!Plugin.UpgradeCapsEnabled.Value) return false;
            var cap = CapFor(upgradeName);
            if (cap < 0) return false;
            var all = SemiFunc.PlayerGetAll();
            // An empty player list returns false, so "no players" never counts as everyone capped.
            if (all == null || all.Count == 0) return false;
            foreach (var p in all)
            {
                // Null players are skipped rather than failing the check.
                if (p != null && DevActions.GetUpgradeLevel(p, upgradeName) < cap) return false;
            }
            return true;
        }

        private static readonly Dictionary<string, int> _limits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }
}
