using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// Shared upgrades.
    ///
    /// Every upgrade handler on PunManager gets a postfix. When the host sees one player's
    /// upgrade change, it repeats the same change for every other spawned player through
    /// the game's tester upgrade command.
    /// </summary>
    internal static class UpgradeShare
    {
        /// <summary>
        /// Postfix everything the game can move an upgrade with, looked up by name.
        /// </summary>
        public static IEnumerable<MethodBase> TargetMethods()
        {
            // Names PunManager does not have are skipped, so those upgrades are simply not shared.
            foreach (var name in Methods.Keys)
            {
                var m = AccessTools.Method(typeof(PunManager), name);
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// Marks a change we send ourselves, so the postfix it triggers is not shared again.
        /// </summary>
        public static void MarkEcho(string steamId, string token, float seconds = 3f)
        {
            // The key is "steamId|token". Marking again only moves the expiry.
            if (!string.IsNullOrEmpty(steamId) && !string.IsNullOrEmpty(token))
                _echo[steamId + "|" + token] = Time.unscaledTime + seconds;
        }

        public static void MarkEchoAll(string steamId, float seconds = 3f)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            foreach (var token in Methods.Values) MarkEcho(steamId, token, seconds);
        }

        private static bool IsEcho(string key)
        {
            float until;
            if (_echo.TryGetValue(key, out until))
            {
                // Expired entries are removed only when looked up.
                if (Time.unscaledTime < until) return true;
                _echo.Remove(key);
            }
            return false;
        }

        // Runs wherever the handler runs; only the host shares.
        // The echo check is what stops it recursing.
        public static void Postfix(MethodBase __originalMethod, string _steamID, int value)
        {
            // No sharing while a round is running.
            if (SeekBridge.Present && SeekBridge.RoundRunning) return;
            if (!Plugin.Ready || !Plugin.SharedUpgradesEnabled.Value) return;
            // A change of 0 has nothing to repeat.
            if (value == 0 || string.IsNullOrEmpty(_steamID)) return;
            // Only the host in multiplayer shares. Other clients run the handler too.
            if (!SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClient()) return;

            string key;
            if (!Methods.TryGetValue(__originalMethod.Name, out key)) return;
            // A matched mark is not consumed. Every change to this player's upgrade stays unshared
            // until the mark expires, whatever its value.
            if (IsEcho(_steamID + "|" + key)) return;

            // Repeat the change for every other player.
            var pun = PunManager.instance;
            if (pun == null || pun.photonView == null) return;

            int sent = 0;
            foreach (var player in SemiFunc.PlayerGetAll())
            {
                if (player == null) continue;
                var pSteam = SemiFunc.PlayerGetSteamID(player);
                // The source player already has the change.
                if (string.IsNullOrEmpty(pSteam) || pSteam == _steamID) continue;
                // A player who has not fully spawned yet has no upgrade dictionaries, and
                // the handler would throw on them.
                if (!DevActions.IsUpgradeReady(player))
                {
                    Plugin.Log.LogInfo("[LanviVan] Skipped sharing '" + key
                        + "' to a player who isn't fully spawned yet (would throw inside the game).");
                    continue;
                }
                // Marked before the RPC: RpcTarget.All runs the command on the host as well. If
                // the command moves the upgrade through a patched handler, the postfix then sees
                // it as an echo instead of sharing it again.
                _echo[pSteam + "|" + key] = Time.unscaledTime + 3f;
                AntiCheat.Excuse(pSteam, 5f);
                pun.photonView.RPC("TesterUpgradeCommandRPC", RpcTarget.All,
                    pSteam, key, value);
                sent++;
            }
            if (sent > 0)
                Plugin.Log.LogInfo(string.Format("[LanviVan] Shared '{0}' {1:+#;-#;0} from {2} ",
                    key, value, _steamID) + string.Format("to {0} other player(s).", sent));
        }

        // method -> the upgrade token it moves.
        private static readonly Dictionary<string, string> Methods = new Dictionary<string, string>
        {
            { "UpgradePlayerHealth", "Health" },
            { "UpgradePlayerEnergy", "Stamina" },
            { "UpgradePlayerExtraJump", "ExtraJump" },
            { "UpgradePlayerTumbleLaunch", "Launch" },
            { "UpgradePlayerTumbleClimb", "TumbleClimb" },
            { "UpgradePlayerTumbleWings", "TumbleWings" },
            { "UpgradePlayerSprintSpeed", "Speed" },
            { "UpgradePlayerCrouchRest", "CrouchRest" },
            { "UpgradePlayerGrabStrength", "Strength" },
            { "UpgradePlayerThrowStrength", "Throw" },
            { "UpgradePlayerGrabRange", "Range" },
            { "UpgradeMapPlayerCount", "MapPlayerCount" },
            { "UpgradeDeathHeadBattery", "DeathHeadBattery" },
        };

        private static readonly Dictionary<string, float> _echo = new Dictionary<string, float>();
    }

    // Harmony entry point for UpgradeShare.
    [HarmonyPatch]
    internal static class UpgradeSharePatch
    {
        /// <summary>
        /// Lets the one postfix below patch every handler UpgradeShare lists.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return UpgradeShare.TargetMethods();
        }

        /// <summary>
        /// These parameter names must match the handlers' own for Harmony to pass the values in.
        /// </summary>
        private static void Postfix(MethodBase __originalMethod, string _steamID, int value)
        {
            UpgradeShare.Postfix(__originalMethod, _steamID, value);
        }
    }
}
