using System.Collections.Generic;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// Banishment: park a chosen player at a far-off spot high in the sky,
    /// away from the rest of the crew. Releasing them returns them to the
    /// truck, or next to the host when there is no truck.
    ///
    /// Host only, like every roster action.
    /// </summary>
    internal static class Banishment
    {
        /// <summary>
        /// Per-exile record. Spot means something only while HasSpot is true. NextAllowed is a
        /// Time.time stamp before which the player is not teleported again.
        /// </summary>
        private sealed class State
        {
            public Vector3 Spot;
            public bool HasSpot;
            public float NextAllowed;
        }

        /// <summary>
        /// Keyed by Steam ID. Tick looks the avatar up by ID each time, so an entry outlives the
        /// avatar object it was created from.
        /// </summary>
        private static readonly Dictionary<string, State> _banished = new Dictionary<string, State>();

        // Far-flung sky spot: high up, and far enough that circling back on
        // foot takes an age.
        private const float MinDistance = 600f;
        private const float MaxDistance = 900f;
        private const float Height = 250f;

        // How far below the spot counts as "fell out of the sky".
        private const float Drop = 120f;

        // Minimum gap between teleports for one player.
        private const float Cooldown = 0.6f;

        public static bool IsBanished(PlayerAvatar p)
        {
            // A null ID is swapped out because Dictionary.ContainsKey throws on a null key.
            return p != null && _banished.ContainsKey(SemiFunc.PlayerGetSteamID(p) ?? "");
        }

        /// <summary>Toggle banishment for a player.</summary>
        public static void ToggleBanish(PlayerAvatar target)
        {
            if (!DevActions.Allowed(true)) return;
            if (target == null) return;

            string steamId = SemiFunc.PlayerGetSteamID(target);
            if (string.IsNullOrEmpty(steamId)) return;

            string name = SemiFunc.PlayerGetName(target);
            // Remove doubles as the membership test: an exile is released, anyone else is exiled.
            if (_banished.Remove(steamId))
            {
                BringBack(target);
                DevActions.Notify(name + " is no longer banished.");
                return;
            }

            // A fresh State has HasSpot false, so Send picks the spot on this first call.
            var s = new State();
            _banished[steamId] = s;
            Send(target, s);
            DevActions.Notify("Banished " + name + ".");
        }

        /// <summary>Release everyone currently banished.</summary>
        public static void ReleaseAll()
        {
            if (!DevActions.Allowed(true)) return;

            int freed = 0;
            // Iterates a copy, since removing from the dictionary while enumerating it throws.
            // Absent players leave the list too but are not counted as freed.
            foreach (string steamId in new List<string>(_banished.Keys))
            {
                _banished.Remove(steamId);
                PlayerAvatar p = SemiFunc.PlayerAvatarGetFromSteamID(steamId);
                if (p != null)
                {
                    BringBack(p);
                    freed++;
                }
            }
            DevActions.Notify("Released " + freed + " banished player(s).");
        }

        public static List<string> BanishedIds()
        {
            return new List<string>(_banished.Keys);
        }

        /// <summary>
        /// Clear the exile list without teleports — a reset for when walking
        /// everyone back to a truck would be worse than a quiet pardon.
        /// </summary>
        public static int ReleaseAllQuietly()
        {
            int n = _banished.Count;
            _banished.Clear();
            return n;
        }

        /// <summary>
        /// A new level makes the exile's old spot — a point picked for the
        /// *previous* map — meaningless. Mark every entry for a fresh spot;
        /// they stay exiled.
        /// </summary>
        public static void OnLevelChanged()
        {
            // Entries stay in the dictionary. The next Tick sees HasSpot false and sends each
            // exile to a newly picked spot.
            foreach (State s in _banished.Values) s.HasSpot = false;
        }

        public static int Count { get { return _banished.Count; } }

        /// <summary>Called each frame; checks run at most every CheckInterval seconds.</summary>
        public static void Tick()
        {
            if (_banished.Count == 0) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            float now = Time.time;
            // With CheckInterval at 0.2 s, exiles are checked at most five times a second.
            if (now < _nextCheck) return;
            _nextCheck = now + CheckInterval;

            foreach (KeyValuePair<string, State> kv in _banished)
            {
                PlayerAvatar p = SemiFunc.PlayerAvatarGetFromSteamID(kv.Key);
                // Disabled or dead avatars are skipped but stay on the list.
                if (p == null || p.isDisabled || p.deadSet) continue;

                State s = kv.Value;
                // Within 0.6 s of the last teleport, the player is not judged or moved again.
                if (now < s.NextAllowed) continue;

                // Sent back when there is no spot yet, when they fell more than Drop below it, or
                // when they are more than WanderRadius away sideways. With a spot at y=250,
                // anything below y=130 counts as a fall.
                if (!s.HasSpot || Where(p).y < s.Spot.y - Drop || HorizontalDistance(Where(p), s.Spot) > WanderRadius)
                    Send(p, s);
            }
        }

        private static float _nextCheck;
        private const float CheckInterval = 0.2f;
        // The spot is an *area*, not a point: a player who drifts a little is
        // left alone, a player who gets dragged far away is not.
        private const float WanderRadius = 60f;

        private static void Send(PlayerAvatar p, State s)
        {
            if (!s.HasSpot)
            {
                // Picked once and kept, so every re-send returns to the same place until
                // OnLevelChanged clears HasSpot.
                s.Spot = PickSpot();
                s.HasSpot = true;
            }

            AntiCheat.Excuse(p, 10f);
            DevActions.TeleportPlayer(p, s.Spot, p.transform.rotation);
            s.NextAllowed = Time.time + Cooldown;
        }

        private static void BringBack(PlayerAvatar p)
        {
            AntiCheat.Excuse(p, 5f);
            Vector3 truck;
            // Truck first, then one unit above the host. With neither, the player stays where they
            // are, though already off the list.
            if (DevActions.TryGetTruck(out truck))
                DevActions.TeleportPlayer(p, truck, p.transform.rotation);
            else if (Relay.Me != null)
                DevActions.TeleportPlayer(p, Relay.Me.transform.position + Vector3.up, p.transform.rotation);
        }

        private static Vector3 PickSpot()
        {
            Vector3 origin;
            // Origin falls back from the truck to the host, then to the world origin.
            if (!DevActions.TryGetTruck(out origin))
                origin = Relay.Me != null ? Relay.Me.transform.position : Vector3.zero;

            float a = Random.Range(0f, Mathf.PI * 2f);
            float r = Random.Range(MinDistance, MaxDistance);
            // The result is 600–900 units out horizontally and Height up. For example, a=0 and
            // r=600 gives origin + (600, 250, 0).
            return origin + new Vector3(Mathf.Cos(a) * r, Height, Mathf.Sin(a) * r);
        }

        private static Vector3 Where(PlayerAvatar p)
        {
            // While tumbling, the position is read from the tumble object when one exists.
            if (p.isTumbling && p.tumble != null) return p.tumble.transform.position;
            return p.transform.position;
        }

        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            // Heights are flattened so a fall never counts toward WanderRadius; falls are judged
            // by Drop alone.
            a.y = 0f; b.y = 0f;
            return Vector3.Distance(a, b);
        }
    }
}
