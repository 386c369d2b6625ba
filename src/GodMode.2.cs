using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// Godmode is a per-client flag, but the protected set is host state, so it has to reach
    /// everyone else.
    ///
    /// So the host keeps the set and pushes it: an authoritative event (re-sent every few seconds)
    /// that each client turns into a local godmode flag — exactly the flag the host sets on himself.
    /// </summary>
    internal static class GodMode
    {
        internal const byte EventCode = 194;

        private static readonly HashSet<string> _protected = new HashSet<string>();
        private static bool _weSetIt;
        private static float _nextResend;
        /// <summary>
        /// -1 makes the first Broadcast after a reset always send.
        /// </summary>
        private static int _lastShape = -1;
        private static string _room = "";
        private static bool _hooked;

        internal static void HookEvents()
        {
            // Subscribing twice would run OnEvent twice per event.
            if (_hooked) return;
            _hooked = true;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        internal static void Tick()
        {
            if (!Plugin.Ready) return;

            // The set describes *this* room — a new room is a new set.
            var roomName = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                ? PhotonNetwork.CurrentRoom.Name : "";
            if(roomName != _room)
                {
                    _room = roomName;
                    _protected.Clear();
                    _lastShape = -1;
                }
            // The authority rebuilds the set from its own protected list and pushes it.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Only the authority rebuilds from DevActions. Other clients keep whatever the
                // last event gave them.
                _protected.Clear();
                foreach (var sid in DevActions.ProtectedPlayers) _protected.Add(sid);
                Broadcast();
            }

            ApplyToSelf();
        }

        // ---------------------------------------------------------------- transport

        private static void Broadcast()
        {
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient) return;
            int shape = _protected.Count;
            // Count XOR string hashes gives a value that doesn't depend on set order, so an
            // unchanged set sends nothing until the three-second resend. An unchanged empty set is
            // not resent at all.
            foreach (var sid in _protected) shape ^= sid.GetHashCode();
            if (shape == _lastShape && (Time.unscaledTime < _nextResend || _protected.Count == 0)) return;
            _lastShape = shape;
            _nextResend = Time.unscaledTime + 3.0f; // join-race / packet loss safety net

            var a = new string[_protected.Count];
            _protected.CopyTo(a);
            // Sent to others only, because the host applies the set to himself through
            // ApplyToSelf.
            PhotonNetwork.RaiseEvent(EventCode, new object[] { a },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
        }

        private static void OnEvent(EventData e)
        {
            if (e.Code != EventCode) return;

            // Only the room's current authority gets to change the set.
            if (PhotonNetwork.CurrentRoom != null && e.Sender != PhotonNetwork.CurrentRoom.MasterClientId) return;

            // The set travels wrapped in an object[].
            if (!(e.CustomData is object[] args) || args.Length < 1 || !(args[0] is string[] sids)) return;

            // Each event replaces the whole set, so a player the host dropped is dropped here too.
            _protected.Clear();
            foreach (var sid in sids) _protected.Add(sid);
        }
        private static void ApplyToSelf()
        {
            var me = PlayerAvatar.instance;
            var health = me != null ? me.playerHealth : null;
            if (health == null) return;

            var sid = SemiFunc.PlayerGetSteamID(me);
            var next = !string.IsNullOrEmpty(sid) && _protected.Contains(sid);
            if (next)
            {
                if (!health.godMode) health.godMode = true;
                // Recorded even when godmode was already on, so it is released later once he
                // leaves the set.
                _weSetIt = true;
            }
            else if (_weSetIt)
            {
                // Only let go of what *we* set — never clear godmode someone else switched on.
                var debugGod = DebugCommandHandler.instance != null && DebugCommandHandler.instance.godMode;
                // Godmode switched on from the debug console stays on.
                if (!debugGod) health.godMode = false;
                _weSetIt = false;
            }
        }
    }
}
