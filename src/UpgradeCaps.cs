using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    // Upgrade ceilings per player, enforced by the host for itself and everyone
    // else. The caps come from the UpgradeLimits setting ("name:cap,name:cap"). Any level
    // above its cap is reverted through the game's own TesterUpgradeCommandRPC, after
    // excusing the player with AntiCheat and marking the echo for UpgradeShare.
    internal static class UpgradeCaps
    {
        /// <summary>
        /// Returns -1 for "no cap". The setting is re-parsed only when its text changes. For
        /// example, "Health:3, Speed:2" gives Health 3 and Speed 2. Parts without exactly one colon
        /// or without an integer are skipped, and a later duplicate name overrides an earlier one.
        /// A negative cap also reads as no cap.
        /// </summary>
        private static int CapFor(string upgradeName)
        {
            // A null setting acts as an empty one, which means no caps.
            string spec = Plugin.UpgradeLimits.Value ?? "";
            if (spec != _parsedFrom)
            {
                _parsedFrom = spec;
                _limits.Clear();
                foreach (string part in spec.Split(','))
                {
                    string[] kv = part.Split(':');
                    if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out int n))
                        _limits[kv[0].Trim()] = n;
                }
            }
            return _limits.TryGetValue(upgradeName, out int cap) ? cap : -1;
        }

        private static readonly Dictionary<string, int> _limits =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static float _nextPoll;
        private static string _parsedFrom;

        public static void Poll()
        {
            if (!Plugin.Ready || !Plugin.UpgradeCapsEnabled.Value) return;
            // Server-side rule: the master pass only.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (Time.time < _nextPoll) return;
            // Scaled time, so polling pauses with the game. The interval never drops below 0.2s.
            _nextPoll = Time.time + Mathf.Max(0.2f, Plugin.UpgradeCapRevertDelay.Value);
            PunManager pm = PunManager.instance;
            if (pm == null) return;
            foreach (PlayerAvatar avatar in SemiFunc.PlayerGetAll())
            {
                if (avatar == null) continue;
                string steamId = SemiFunc.PlayerGetSteamID(avatar);
                if (string.IsNullOrEmpty(steamId)) continue;
                // Players whose upgrade state is not ready yet are skipped until a later poll.
                if (!DevActions.IsUpgradeReady(avatar)) continue;
                foreach (string name in SharedUpgrades.UpgradeNames)
                {
                    int cap = CapFor(name);
                    if (cap < 0) continue;
                    int level = DevActions.GetUpgradeLevel(avatar, name);
                    if (level <= cap) continue;                      // within the cap
                    // For example, level 5 with cap 3 sends -2.
                    int down = level - cap;
                    // Both happen before the revert is sent, so the change it triggers is already
                    // excused and recognised as an echo when it arrives.
                    AntiCheat.Excuse(steamId, 5f);
                    UpgradeShare.MarkEcho(steamId, name, 3f);
                    // In multiplayer the RPC goes to all clients. Otherwise the handler is called
                    // directly with a default message info.
                    if (SemiFunc.IsMultiplayer() && pm.photonView != null)
                        pm.photonView.RPC("TesterUpgradeCommandRPC", RpcTarget.All, steamId, name, -down);
                    else
                        pm.TesterUpgradeCommandRPC(steamId, name, -down, default);
                    Plugin.Log.LogInfo($"[LanviVan] Capped {SemiFunc.PlayerGetName(avatar)}'s {name}: " +
                                       $"{level} -> {cap}.");
                }
            }
        }

        // "at cap" means every player is at the cap. Disabled or no cap = false:
        // an unreadable state must never read as capped.
        public static bool IsAtCapForEveryone(string upgradeName)
        {
            if (!Plugin.UpgradeCapsEnabled.Value) return false;
            int cap = CapFor(upgradeName);
            if (cap < 0) return false;
            List<PlayerAvatar> all = SemiFunc.PlayerGetAll();
            if (all == null || all.Count == 0) return false;
            foreach (PlayerAvatar avatar in all)
                if (avatar != null && DevActions.GetUpgradeLevel(avatar, upgradeName) < cap) return false;
            return true;
        }
    }
}
