/*
 * Keeps a ban list keyed by Steam ID, stored as a tab-separated text file in the BepInEx config
 * folder. The list is read once on first use and the whole file is rewritten after every change.
 * Ban, Remember, Unban and UnbanAll edit the in-memory dictionary and then call Save, and Ban also
 * kicks the player at once. PollAutoKick runs on the multiplayer host at most once a second and
 * kicks any non-local player whose ID is listed.
 */
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// Persistent ban list. Bans are keyed by Steam ID so a renamed player
    /// still can't get back in, and the list is stored in
    /// BepInEx/config/lanvivan_bans.txt so it survives restarts.
    /// </summary>
    internal static class BanManager
    {
        /// <summary>
        /// Maps each Steam ID to its stored display name, which falls back to the ID itself when no
        /// name is known.
        /// </summary>
        private static readonly Dictionary<string, string> _bans = new Dictionary<string, string>();
        /// <summary>
        /// This is set before the file is read, so a failed load is not retried. Any entries read
        /// before the exception are kept.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Holds the Time.time before which PollAutoKick returns early.
        /// </summary>
        private static float _nextPoll;

        private static string FilePath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "lanvivan_bans.txt"); }
        }

        public static IEnumerable<KeyValuePair<string, string>> Bans
        {
            get { EnsureLoaded(); return _bans; }
        }

        public static bool IsBanned(string steamId)
        {
            EnsureLoaded();
            // A null or empty ID counts as not banned.
            return !string.IsNullOrEmpty(steamId) && _bans.ContainsKey(steamId);
        }

        /// <summary>Ban a player and remove them from the session.</summary>
        public static void Ban(PlayerAvatar avatar)
        {
            if (avatar == null || !DevActions.Allowed(true)) return;
            string steamId = SemiFunc.PlayerGetSteamID(avatar);
            if (string.IsNullOrEmpty(steamId)) return;
            EnsureLoaded();

            // The indexer overwrites an existing entry, so banning someone again only refreshes
            // their stored name. A null name falls back to the ID.
            _bans[steamId] = SemiFunc.PlayerGetName(avatar) ?? steamId;
            // The file is written before the kick. A failed save is only logged, and the ban still
            // holds in memory for this session.
            Save();

            Kick(avatar);
            DevActions.Notify("Banned " + _bans[steamId] + " — they'll be auto-kicked if they rejoin.");
        }

        /// <summary>
        /// Ban a player by identity alone, without requiring them to be in the
        /// session. Returns false if they were already banned.
        /// </summary>
        public static bool Remember(string steamId, string name)
        {
            if (string.IsNullOrEmpty(steamId)) return false;
            EnsureLoaded();
            // Unlike Ban, this leaves an existing entry untouched, so the first stored name is
            // kept and false reports the duplicate.
            if (_bans.ContainsKey(steamId)) return false;
            _bans[steamId] = string.IsNullOrEmpty(name) ? steamId : name;
            Save();
            return true;
        }

        public static void Unban(string steamId)
        {
            EnsureLoaded();
            // Remove returns false for an unknown ID, so nothing is saved or announced in that
            // case.
            if (_bans.Remove(steamId))
            {
                Save();
                DevActions.Notify("Un-banned " + steamId + ".");
            }
        }

        /// <summary>Wipe the whole persistent ban list.</summary>
        public static void UnbanAll()
        {
            EnsureLoaded();
            // The count is read before Clear so the messages can report it.
            int n = _bans.Count;
            _bans.Clear();
            // This writes an empty file rather than deleting it.
            Save();
            DevActions.Notify("Un-banned everyone (" + n + ").");
            Plugin.Log.LogInfo("[LanviVan] Ban list cleared (" + n + " entries).");
        }

        public static void Kick(PlayerAvatar avatar)
        {
            if (avatar == null) return;
            try
            {
                // Only the host can kick.
                if (NetworkManager.instance != null && SemiFunc.IsMasterClient())
                    NetworkManager.instance.KickPlayer(avatar);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[LanviVan] Kick failed: " + e.Message);
            }
        }

        /// <summary>Called every frame; throttled to 1 Hz.</summary>
        public static void PollAutoKick()
        {
            if (!Plugin.Ready) return;
            if (!SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClient()) return;
            // With a poll at 10.3 s, the next one can run at 11.3 s, and calls in between return
            // here.
            if (Time.time < _nextPoll) return;
            _nextPoll = Time.time + 1f;

            EnsureLoaded();
            if (_bans.Count == 0) return;

            List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
            foreach (PlayerAvatar p in players)
            {
                // The local avatar is skipped so the host never kicks itself.
                if (p == null || p.isLocal) continue;
                if (IsBanned(SemiFunc.PlayerGetSteamID(p)))
                {
                    Plugin.Log.LogInfo("[LanviVan] Auto-kicking banned player " + SemiFunc.PlayerGetName(p) + ".");
                    // A banned player still present is kicked again on each one-second poll.
                    Kick(p);
                }
            }
        }

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        // Each line holds an ID, a tab, then a name. For example, "abc\tBob" gives
                        // key "abc" and name "Bob", a bare "abc" uses "abc" as the name, and any
                        // fields after the second are ignored.
                        string[] parts = line.Split('\t');
                        string id = parts[0].Trim();
                        if (id.Length == 0) continue;
                        // A later duplicate ID overwrites the earlier one.
                        _bans[id] = parts.Length > 1 ? parts[1] : id;
                    }
                    Plugin.Log.LogInfo("[LanviVan] Loaded " + _bans.Count + " ban(s).");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[LanviVan] Ban list load failed: " + e.Message);
            }
        }

        /// <summary>
        /// Callers load the list first, because saving before a load would replace the file with
        /// only the in-memory entries.
        /// </summary>
        private static void Save()
        {
            try
            {
                var lines = new List<string>();
                // Entries are written in the same ID-tab-name form that EnsureLoaded parses.
                foreach (KeyValuePair<string, string> kv in _bans) lines.Add(kv.Key + "\t" + kv.Value);
                File.WriteAllLines(FilePath, lines);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[LanviVan] Ban list save failed: " + e.Message);
            }
        }
    }
}
