using System;
using System.Collections.Generic;
using System.IO;
using Photon.Realtime;
using UnityEngine;
using LanviVan.Rules;
using SoloShared;

namespace LanviVan
{
    internal static class BanManager
    {
        private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "lanvivan_bans.txt");

        private static bool _loaded;
        private static float _nextPoll;

        // Watch the file so edits made outside the game (a notepad, a shared friends file)
        // take effect without a restart. _pendingAdd/_pendingRemove are our own un-saved
        // changes; merging them in means an outside edit can't silently undo a ban we just
        // made (or an un-ban) before it's been written to disk.
        private static readonly Dictionary<string, string> _bans = new Dictionary<string, string>(); // steamId -> display name
        private static readonly Dictionary<string, string> _pendingAdd = new Dictionary<string, string>();
        private static readonly HashSet<string> _pendingRemove = new HashSet<string>();
        private static DateTime _fileTime;
        private static float _nextFileCheck;

        public static IEnumerable<KeyValuePair<string, string>> Bans
        {
            // This is the live dictionary, not a copy; adding or removing a ban while a caller
            // enumerates it throws.
            get { EnsureLoaded(); ReloadIfChanged(); return _bans; }
        }

        public static bool IsBanned(string steamId)
        {
            EnsureLoaded(); ReloadIfChanged();
            // A null or empty id is never banned, so players whose Steam ID can't be read are not
            // kicked.
            return !string.IsNullOrEmpty(steamId) && _bans.ContainsKey(steamId);
        }

        /// <summary>Adds/promotes a ban entry with the normalized name and records a pending change so an outside edit can't undo it.</summary>
        private static void Add(string id, string name)
        {
            name = BanListRules.CleanName(name, id);
            _bans[id] = name;
            _pendingAdd[id] = name;
            // Add and Drop each cancel the other's pending entry, so an id is never in both sets
            // and the latest action wins the merge.
            _pendingRemove.Remove(id);
        }

        /// <summary>Removes a ban entry and records a pending change so an outside edit can't resurrect it.</summary>
        private static void Drop(string id)
        {
            _bans.Remove(id);
            _pendingAdd.Remove(id);
            _pendingRemove.Add(id);
        }

        /// <summary>Bans a player by SteamID. Returns false and a friendly message if the input is not a valid Steam ID.</summary>
        public static bool BanById(string input, string name, out string message)
        {
            string id;
            switch (BanListRules.ParseSteamId(input, out id))
            {
                case BanListRules.IdError.Empty:
                    message = Loc.T("Paste a Steam ID or a steamcommunity.com/profiles/ link first.");
                    return false;
                case BanListRules.IdError.CustomName:
                    message = Loc.T("That link uses a custom name. Open the profile in Steam, copy the steamcommunity.com/profiles/ link with the number in it, and paste that.");
                    return false;
                case BanListRules.IdError.NotAnId:
                    message = Loc.T("That is not a Steam ID. It should be a 17-digit number starting with 7656119.");
                    return false;
            }
            EnsureLoaded();
            // force skips the 3-second throttle so the duplicate check sees the current file.
            ReloadIfChanged(true); // re-read so an outside file edit can't be clobbered by a stale write
            if (_bans.ContainsKey(id)) { message = Loc.F("{0} is already banned.", _bans[id]); return false; }
            Add(id, name);
            Save();
            // Read the name back from _bans so log and message show the cleaned name.
            Plugin.Log.LogInfo("[LanviVan] Banned by Steam ID: " + id + " (" + _bans[id] + ").");
            Moderation.BroadcastBanList();
            message = Loc.F("Banned {0}. They'll be kicked if they join.", _bans[id]);
            return true;
        }

        public static void Ban(PlayerAvatar avatar)
        {
            if (avatar == null || !DevActions.Allowed(true)) return; // banning only makes sense in co-op
            var id = SemiFunc.PlayerGetSteamID(avatar);
            if (string.IsNullOrEmpty(id)) return;
            EnsureLoaded();
            // No already-banned check here: banning again updates the stored name and still kicks.
            Add(id, SemiFunc.PlayerGetName(avatar));
            Save();
            Kick(avatar);
            DevActions.NotifyF("Banned {0}. They'll be auto-kicked if they rejoin.", _bans[id]);
        }

        /// <summary>Adds a SteamID to the ban list if it isn't on it yet. Returns true if it added a new entry.</summary>
        public static bool Remember(string steamId, string name)
        {
            if (string.IsNullOrEmpty(steamId)) return false;
            EnsureLoaded();
            if (_bans.ContainsKey(steamId)) return false;
            Add(steamId, name);
            Save();
            return true;
        }

        public static void Unban(string steamId)
        {
            EnsureLoaded();
            if (_bans.ContainsKey(steamId)) { Drop(steamId); Save(); DevActions.NotifyF("Un-banned {0}.", steamId); }
        }

        public static void UnbanAll()
        {
            EnsureLoaded();
            var n = _bans.Count;
            // Copy the keys first because Drop removes from _bans while we iterate.
            foreach (var id in new List<string>(_bans.Keys)) Drop(id);
            Save();
            DevActions.NotifyF("Un-banned everyone ({0}).", n);
            Plugin.Log.LogInfo("[LanviVan] Ban list cleared (" + n + " entries).");
        }

        public static void Kick(PlayerAvatar avatar)
        {
            if (avatar == null) return;
            try
            {
                var owner = avatar.photonView != null ? avatar.photonView.Owner : null;
                if (owner == null) { Plugin.Log.LogWarning("[LanviVan] Kick: " + SemiFunc.PlayerGetName(avatar) + " has no network owner; nobody to kick."); return; }
                // Only the master client may kick; elsewhere this does nothing.
                if (NetworkManager.instance != null && SemiFunc.IsMasterClient())
                    NetworkManager.instance.KickPlayer(owner);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[LanviVan] Kick failed: " + ex.Message); }
        }

        /// <summary>Once a second on the host, kicks any connected player whose SteamID is on the ban list.</summary>
        public static void PollAutoKick()
        {
            if (!Plugin.Ready) return;
            if (!SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClient()) return;
            if (Time.time < _nextPoll) return;
            // Schedule the next poll before doing the work, so it runs at most once a second.
            _nextPoll = Time.time + 1f;
            EnsureLoaded();
            if (_bans.Count == 0) return; // nothing to check
            foreach (var a in SemiFunc.PlayerGetAll())
            {
                if (a == null || a.isLocal) continue;
                var id = SemiFunc.PlayerGetSteamID(a);
                // IsBanned also re-reads the file when it has changed, so outside edits reach the
                // auto-kick within a few seconds.
                if (!IsBanned(id)) continue;
                Plugin.Log.LogInfo("[LanviVan] Auto-kicking banned player " + SemiFunc.PlayerGetName(a) + ".");
                Kick(a);
            }
        }

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before the try so a failed read isn't retried on every call; the list then
            // starts empty, and a later save still merges with whatever is on disk.
            _loaded = true;
            try
            {
                if (File.Exists(FilePath))
                {
                    _fileTime = File.GetLastWriteTimeUtc(FilePath);
                    foreach (var e in BanListRules.ParseLines(File.ReadAllLines(FilePath))) _bans[e.Key] = e.Value;
                    Plugin.Log.LogInfo("[LanviVan] Loaded " + _bans.Count + " ban(s).");
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[LanviVan] Ban list load failed: " + ex.Message); }
        }

        /// <summary>
        /// Re-reads the file if another program edited it. Throttled to once every few seconds so
        /// the menu/kick poll doesn't turn into disk I/O. Pending in-memory changes are layered
        /// over whatever's on disk, so an outside edit can't undo an un-saved ban.
        /// </summary>
        public static void ReloadIfChanged(bool force = false)
        {
            if (!_loaded) return;
            var now = Time.realtimeSinceStartup;
            if (!force && now < _nextFileCheck) return;
            // Uses realtimeSinceStartup, so the 3-second throttle keeps running while the game's
            // time scale is changed or paused.
            _nextFileCheck = now + 3f;
            try
            {
                if (!File.Exists(FilePath)) return;
                var writeTime = File.GetLastWriteTimeUtc(FilePath);
                // Any difference counts, not just a newer time, so a file restored with an older
                // timestamp is still re-read.
                if (writeTime == _fileTime) return; // nothing changed since last read/save
                var merged = BanListRules.Merge(BanListRules.ParseLines(File.ReadAllLines(FilePath)), _pendingAdd, _pendingRemove);
                var before = _bans.Count;
                _bans.Clear();
                foreach (var e in merged) _bans[e.Key] = e.Value;
                _fileTime = writeTime;
                Plugin.Log.LogInfo("[LanviVan] Ban file changed outside the game: " + before + " -> " + _bans.Count + " ban(s).");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[LanviVan] Ban file re-read failed: " + ex.Message); }
        }

        private static void Save()
        {
            try
            {
                // Re-read right before writing so lines another program added since we last looked
                // are kept (merged with our pending changes) rather than overwritten.
                var baseline = File.Exists(FilePath)
                    ? BanListRules.ParseLines(File.ReadAllLines(FilePath))
                    : new List<KeyValuePair<string, string>>();
                var merged = BanListRules.Merge(baseline, _pendingAdd, _pendingRemove);

                var lines = new List<string>(merged.Count);
                foreach (var e in merged) lines.Add(BanListRules.FormatLine(e));

                // Write to a temp file and swap it in, so the ban file is never
                // left half-written.
                var tmp = FilePath + ".tmp";
                File.WriteAllLines(tmp, lines);
                // File.Replace needs an existing target, so the first save moves the temp file
                // into place instead.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);

                // Record our own write time so the next ReloadIfChanged doesn't mistake this save
                // for an outside edit.
                _fileTime = File.GetLastWriteTimeUtc(FilePath);
                // Pending changes are cleared only after a successful write; if anything above
                // throws, they stay queued and are merged again on the next reload or save.
                _pendingAdd.Clear();
                _pendingRemove.Clear();
                // Rebuild from the merged result so entries another program added are picked up at
                // the moment we save.
                _bans.Clear();
                foreach (var e in merged) _bans[e.Key] = e.Value;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[LanviVan] Ban list save failed: " + ex.Message); }
        }
    }
}
