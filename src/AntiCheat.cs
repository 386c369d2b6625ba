using System;
using System.Collections.Generic;
using SoloShared;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// Host only: watches the other players for impossible speed, teleports and upgrade jumps,
    /// and records flags for the Players tab. It never kicks. The host is never flagged, nor is
    /// anyone inside an excuse window: every path by which the host moves a player or grants
    /// upgrades excuses them first.
    /// </summary>
    internal static class AntiCheat
    {
        internal sealed class Flag
        {
            public string SteamId;
            public string Name;
            /// <summary>The latest reason, in this machine's language.</summary>
            public string Shown;
            public int Count;
        }

        private sealed class Track { public Vector3 Pos; public float At; public float FastSince = -1f; }

        /// <summary>How long speed must stay above MaxSpeed before it counts.</summary>
        private const float SustainSeconds = 1f;
        /// <summary>A jump shorter than this is network jitter, however fast it looks.</summary>
        private const float MinTeleport = 3f;

        // Newest first; one entry per player and kind of flag.
        private static readonly List<Flag> _flags = new List<Flag>();
        private static readonly Dictionary<string, Flag> _byKey = new Dictionary<string, Flag>();
        private static readonly Dictionary<string, float> _excusedUntil = new Dictionary<string, float>();
        private static float _everyoneUntil;
        private static readonly Dictionary<string, Track> _tracks = new Dictionary<string, Track>();
        // upgrade dictionary name -> steamId -> last level seen
        private static readonly Dictionary<string, Dictionary<string, int>> _levels = new Dictionary<string, Dictionary<string, int>>();

        public static int FlagCount => _flags.Count;
        public static IEnumerable<Flag> Flags => _flags;
        public static void Clear() { _flags.Clear(); _byKey.Clear(); }

        public static void Excuse(PlayerAvatar p, float seconds)
        {
            if (p != null) Excuse(SemiFunc.PlayerGetSteamID(p), seconds);
        }

        /// <summary>Nothing this player does is flagged for the next few seconds. A longer window
        /// already running is kept.</summary>
        public static void Excuse(string steamId, float seconds)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            float until = Time.time + seconds;
            if (!_excusedUntil.TryGetValue(steamId, out var cur) || cur < until) _excusedUntil[steamId] = until;
        }

        public static void ExcuseEveryone(float seconds) => _everyoneUntil = Mathf.Max(_everyoneUntil, Time.time + seconds);

        /// <summary>Forgets positions and levels, so the next poll starts from fresh ones (a level change moves everyone).</summary>
        public static void ResetTracking() { _tracks.Clear(); _levels.Clear(); }

        /// <summary>A flag from elsewhere (HostTakeoverGuard). The host can't be flagged.</summary>
        public static void Raise(string steamId, string name, string reason)
        {
            if (!Plugin.Ready || !Plugin.AntiCheatEnabled.Value || IsHost(steamId)) return;
            Add(steamId ?? "", name, reason);
        }

        public static void Poll()
        {
            if (!Plugin.Ready || !Plugin.AntiCheatEnabled.Value) { ResetTracking(); return; }
            // Only the host sees everyone's true state; a single player has no one to watch.
            if (!SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClientOrSingleplayer()) { ResetTracking(); return; }
            float now = Time.time;
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                if (p == null || p.isLocal) continue;
                string id = SemiFunc.PlayerGetSteamID(p);
                if (string.IsNullOrEmpty(id)) continue;
                CheckMovement(p, id, now);
            }
            CheckUpgrades(now);
        }

        private static void CheckMovement(PlayerAvatar p, string id, float now)
        {
            // Dead players come back somewhere else; flight, noclip and towing are the host's doing.
            if (p.isDisabled || p.deadSet || FlightController.HasFlight(p) || FlightController.HasNoclip(p) || FlightController.IsTowing(p))
            {
                _tracks.Remove(id);
                return;
            }
            var pos = p.transform.position;
            if (!_tracks.TryGetValue(id, out var t)) { _tracks[id] = new Track { Pos = pos, At = now }; return; }
            float dt = now - t.At;
            // A paused game doesn't move anyone.
            if (dt <= 0f) return;
            var d = pos - t.Pos;
            float dist = Mathf.Sqrt(d.sqrMagnitude);
            // Falling is not running: sustained speed is measured across the ground.
            float flat = Mathf.Sqrt(d.x * d.x + d.z * d.z) / dt;
            t.Pos = pos; t.At = now;
            // The baseline still moves while excused, so a teleport the host made isn't seen after.
            if (Excused(id, now)) { t.FastSince = -1f; return; }

            if (dist >= MinTeleport && dist / dt > Plugin.AntiCheatTeleportSpeed.Value)
            {
                t.FastSince = -1f;
                Add(id, SemiFunc.PlayerGetName(p), "jumped {0:0} m in {1:0.00} s", dist, dt);
                return;
            }
            if (flat <= Plugin.AntiCheatMaxSpeed.Value) { t.FastSince = -1f; return; }
            if (t.FastSince < 0f) { t.FastSince = now - dt; return; }
            if (now - t.FastSince < SustainSeconds) return;
            // Flagged once per second of it: the count shows how long it went on.
            t.FastSince = now;
            Add(id, SemiFunc.PlayerGetName(p), "moved at {0:0} m/s for over a second", flat);
        }

        private static void CheckUpgrades(float now)
        {
            var sm = StatsManager.instance;
            if (sm == null || sm.dictionaryOfDictionaries == null) return;
            var me = SemiFunc.PlayerGetLocal();
            string host = me != null ? SemiFunc.PlayerGetSteamID(me) : null;
            int jump = Plugin.AntiCheatUpgradeJump.Value;
            foreach (var kv in sm.dictionaryOfDictionaries)
            {
                if (kv.Value == null || !kv.Key.StartsWith("playerUpgrade", StringComparison.Ordinal)) continue;
                if (!_levels.TryGetValue(kv.Key, out var last)) _levels[kv.Key] = last = new Dictionary<string, int>();
                foreach (var entry in kv.Value)
                {
                    string id = entry.Key;
                    // A player seen for the first time (a joiner, a loaded save) only sets the baseline.
                    bool known = last.TryGetValue(id, out int before);
                    last[id] = entry.Value;
                    if (!known || entry.Value - before < jump || id == host || Excused(id, now)) continue;
                    var who = SemiFunc.PlayerAvatarGetFromSteamID(id);
                    Add(id, who != null ? SemiFunc.PlayerGetName(who) : id, "{0} went up {1} levels at once ({2} -> {3})",
                        kv.Key.Substring("playerUpgrade".Length), entry.Value - before, before, entry.Value);
                }
            }
        }

        private static bool Excused(string id, float now)
            => now < _everyoneUntil || (_excusedUntil.TryGetValue(id, out var until) && now < until);

        private static bool IsHost(string steamId)
        {
            if (string.IsNullOrEmpty(steamId)) return false;
            var me = SemiFunc.PlayerGetLocal();
            return me != null && SemiFunc.PlayerGetSteamID(me) == steamId;
        }

        /// <summary>Records a flag, or counts it again if this player already has one of the kind.</summary>
        private static void Add(string steamId, string name, string english, params object[] args)
        {
            string key = steamId + "|" + english;
            if (_byKey.TryGetValue(key, out var flag)) { flag.Count++; _flags.Remove(flag); }
            else _byKey[key] = flag = new Flag { SteamId = steamId, Count = 1 };
            _flags.Insert(0, flag);
            flag.Name = string.IsNullOrEmpty(name) ? steamId : name;
            flag.Shown = Loc.F(english, args);
            // NotifyF logs the line as well.
            if (Plugin.AntiCheatNotify.Value) DevActions.NotifyF("Cheat flag: {0}: {1}", flag.Name, flag.Shown);
            else Plugin.Log.LogWarning($"[LanviVan] Cheat flag: {flag.Name} ({steamId}) {Loc.English(english, args)}.");
        }
    }
}
