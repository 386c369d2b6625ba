using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// Watches for the master client being moved away from this lobby's host while that host is
    /// still in the room. Such a switch is blocked, reported, and Photon is asked to put the host
    /// back.
    ///
    /// `PhotonNetwork.SetMasterClient(me)` is how the host is put back as master.
    /// </summary>
    internal static class HostTakeoverGuard
    {
        /// <summary>
        /// Unscaled time, so pausing or slowing game time does not stall reclaim attempts.
        /// </summary>
        private static float _nextReclaim;
        private static int _blockedCount;
        private static readonly LanviVan.Rules.TakeoverPolicy _policy
            = new LanviVan.Rules.TakeoverPolicy();

        /// <summary>Call when the mod enables and whenever a round/scene boundary wipes room state.</summary>
        public static void Reset()
        {
            _policy.Reset();
            _blockedCount = 0;
            _nextReclaim = 0f;
        }

        /// <summary>
        /// Runs every frame so it notices a switch we were never notified about.
        /// </summary>
        public static void Tick()
        {
            if (!Plugin.Ready || !SemiFunc.IsMultiplayer())
            {
                // Leaving multiplayer or the room drops the watched host, so the next room starts
                // watching afresh.
                if (_policy.Watching) _policy.Reset();
                return;
            }

            var room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                if (_policy.Watching) _policy.Reset();
                return;
            }

            // The first frame in a room only records the current master as the legitimate host.
            // Nothing is evaluated until the next frame.
            if (!_policy.Watching)
            {
                _policy.Start(room.MasterClientId);
                Plugin.Log.LogInfo("[LanviVan] Watching " + NameOf(_policy.LegitimateHost) +
                                   " as this lobby's host.");
                return;
            }

            int current = room.MasterClientId;
            var outcome = _policy.Evaluate(current,
                actor => room.GetPlayer(actor) != null);

            React(room, current, outcome);
        }

        [HarmonyLib.HarmonyPatch(typeof(NetworkManager), "OnMasterClientSwitched")]
        internal static class Guard
        {
            /// <summary>Prefix: let the switch through only when the host has genuinely left.</summary>
            private static bool Prefix(Photon.Realtime.Player _newMasterClient)
            {
                if (!Plugin.Ready || !SemiFunc.IsMultiplayer()) return true;
                var room = PhotonNetwork.CurrentRoom;
                if (room == null || !_policy.Watching) return true;

                // A missing new master is evaluated as actor 0.
                int newHost = _newMasterClient?.ActorNumber ?? 0;
                var outcome = _policy.Evaluate(newHost, actor => room.GetPlayer(actor) != null);
                React(room, newHost, outcome);

                // Returning false skips the game's own OnMasterClientSwitched, so the game only
                // sees switches the policy calls genuine departures.
                return outcome == LanviVan.Rules.TakeoverPolicy.Outcome.GenuineDeparture;
            }
        }

        // ----- the check -----

        private static void React(Room room, int newHost, LanviVan.Rules.TakeoverPolicy.Outcome outcome)
        {
            if (outcome != LanviVan.Rules.TakeoverPolicy.Outcome.Hijack) return;

            // This counts every Hijack outcome, from Tick each frame and from the prefix alike.
            _blockedCount++;
            Plugin.Log.LogWarning("[LanviVan] Blocked a master-client switch to " + NameOf(newHost) +
                                  " — " + NameOf(_policy.LegitimateHost) + " is still in the lobby. " +
                                  $"({_blockedCount} attempt(s) this session.)");

            // Remember who tried, on the legitimate host's own client (no longer master here).
            if (PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == _policy.LegitimateHost)
                AntiCheat.Raise(SteamIdOf(newHost), NameOf(newHost),
                    "tried to take master client away from the host");

            // ---- and put the real host back
            var me = room.GetPlayer(_policy.LegitimateHost);
            // The legitimate host is no longer in the room. Dropping him lets the next Tick start
            // watching the current master.
            if (me == null)
            {
                _policy.ForgetHost();   // he really left; let the new master be real
                return;
            }
            // At most one SetMasterClient request per second while the switch persists.
            if (Time.unscaledTime < _nextReclaim) return;
            _nextReclaim = Time.unscaledTime + 1.0f;
            try
            {
                PhotonNetwork.SetMasterClient(me);
                Plugin.Log.LogInfo("[LanviVan] Asked Photon to put " + NameOf(_policy.LegitimateHost) +
                                   " back as master.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[LanviVan] Couldn't reclaim master client: " + ex.Message);
            }
        }

        private static string NameOf(int actor)
        {
            var a = Moderation.AvatarForActor(actor);
            // Falls back to "actor N" when no avatar or name is found.
            return a != null ? (SemiFunc.PlayerGetName(a) ?? $"actor {actor}") : $"actor {actor}";
        }

        private static string SteamIdOf(int actor)
        {
            var a = Moderation.AvatarForActor(actor);
            // Empty when the actor has no avatar or Steam ID.
            return a != null ? (SemiFunc.PlayerGetSteamID(a) ?? "") : "";
        }
    }
}
