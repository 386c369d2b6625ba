using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    // Keep chosen players far away from everyone else: each is put on a spot
    // high up and far from the truck, and put back there whenever they fall
    // or wander off it.
    internal static class Banishment
    {
        /// <summary>
        /// The spot is 250 m above the centre and 600 to 900 m away from it horizontally.
        /// </summary>
        const float Height = 250, MinDistance = 600, MaxDistance = 900;
        const float Drop = 120;    // more than this far below their spot, they are put back

        // Minimum time between two moves of the same player.
        const float Cooldown = 0.6f;

        private sealed class State
        {
            public Vector3 Spot;
            public bool HasSpot;
            public float NextAllowed;
        }

        /// <summary>
        /// Keyed by steam id, so a player stays banished when their avatar changes.
        /// </summary>
        static readonly Dictionary<string, State> _banished = new Dictionary<string, State>();
        static float _nextCheck;

        public static int Count { get { return _banished.Count; } }

        public static bool IsBanished(PlayerAvatar p)
        {
            // A player without a steam id is looked up as "", because a dictionary can't take a
            // null key.
            return p != null && _banished.ContainsKey(SemiFunc.PlayerGetSteamID(p) ?? "");
        }

        // Banish one player, or bring them back.
        public static void ToggleBanish(PlayerAvatar target)
        {
            if (!DevActions.Allowed(true) || target == null) return;
            string id = SemiFunc.PlayerGetSteamID(target);
            if (string.IsNullOrEmpty(id)) return;
            string name = SemiFunc.PlayerGetName(target);

            // Remove succeeds only for a player who is banished, so this is the "bring back" half
            // of the toggle.
            if (_banished.Remove(id))
            {
                BringBack(target);
                DevActions.NotifyF("{0} is no longer banished.", name);
                return;
            }

            var state = new State();
            _banished[id] = state;
            Send(target, state);
            DevActions.NotifyF("Banished {0}.", name);
        }

        public static void ReleaseAll()
        {
            if (!DevActions.Allowed(true)) return;
            int n = 0;
            // The keys are copied first because entries are removed inside the loop.
            foreach (var id in new List<string>(_banished.Keys))
            {
                _banished.Remove(id);
                var p = SemiFunc.PlayerAvatarGetFromSteamID(id);
                // Players who can't be found are forgotten but not moved, and they aren't counted
                // in n.
                if (p != null) { BringBack(p); n++; }
            }
            DevActions.NotifyF("Released {0} banished player(s).", n);
        }

        public static List<string> BanishedIds()
        {
            return new List<string>(_banished.Keys);
        }

        // Forgets every banished player without moving anyone; returns how many
        // there were.
        public static int ReleaseAllQuietly()
        {
            int n = _banished.Count;
            _banished.Clear();
            return n;
        }

        // Every banished player gets a fresh spot on the new level.
        public static void OnLevelChanged()
        {
            // Players stay banished. The next Send picks a new spot around the new truck.
            foreach (var state in _banished.Values) state.HasSpot = false;
        }

        // Checked five times a second, on the host.
        public static void Tick()
        {
            if (_banished.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.2f;

            float now = Time.time;
            foreach (var entry in _banished)
            {
                var p = SemiFunc.PlayerAvatarGetFromSteamID(entry.Key);
                if (p == null || p.isDisabled || p.deadSet) continue;

                var state = entry.Value;
                // Enforces the cooldown after a move, so a player isn't moved again before the
                // last move has settled.
                if (now < state.NextAllowed) continue;

                // Put back when they have no spot yet, fell well below it or
                // moved more than 60 m away from it.
                if (!state.HasSpot || Where(p).y < state.Spot.y - Drop || HorizontalDistance(Where(p), state.Spot) > 60f)
                    Send(p, state);
            }
        }

        private static void Send(PlayerAvatar p, State state)
        {
            // The spot is picked once and reused until the level changes.
            if (!state.HasSpot) { state.Spot = PickSpot(); state.HasSpot = true; }
            AntiCheat.Excuse(p, 10f);
            DevActions.TeleportPlayer(p, state.Spot, p.transform.rotation);
            state.NextAllowed = Time.time + Cooldown;
        }

        // Back to the truck, or next to the host when there is no truck.
        private static void BringBack(PlayerAvatar p)
        {
            AntiCheat.Excuse(p, 5f);
            Vector3 truck;
            if (DevActions.TryGetTruck(out truck))
                DevActions.TeleportPlayer(p, truck, p.transform.rotation);
            else if (Relay.Me != null)
                DevActions.TeleportPlayer(p, Relay.Me.transform.position + Vector3.up, p.transform.rotation);
        }

        private static Vector3 PickSpot()
        {
            Vector3 truck;
            // The centre is the truck, otherwise the host's avatar, otherwise the world origin.
            Vector3 center = DevActions.TryGetTruck(out truck) ? truck : Relay.Me != null ? Relay.Me.transform.position : Vector3.zero;
            float angle = Random.Range(0f, Mathf.PI * 2f);
            float distance = Random.Range(MinDistance, MaxDistance);
            return center + new Vector3(Mathf.Cos(angle) * distance, Height, Mathf.Sin(angle) * distance);
        }

        private static Vector3 Where(PlayerAvatar p)
        {
            // While tumbling, the tumble body carries the position.
            return p.isTumbling && p.tumble != null ? p.tumble.transform.position : p.transform.position;
        }

        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            a.y = 0;
            b.y = 0;
            return Vector3.Distance(a, b);
        }
    }
}
