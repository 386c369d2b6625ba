/*
 * Sets or clears the game's own godMode flag on the local player, based on a shared set of
 * protected Steam IDs. On the master client or in single player, Tick rebuilds the set from
 * DevActions.ProtectedPlayers each frame. In multiplayer it also sends the set to the other
 * clients as Photon event 194. Other clients replace their set with what the current master sends,
 * but only after HookEvents has subscribed them. Changing rooms empties the set, so protection
 * from one lobby never carries into the next.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LanviVan;

internal static class GodMode
{
    /// <summary>
    /// The same code is used for sending and for filtering what is received.
    /// </summary>
    internal const byte EventCode = 194;

    private static readonly HashSet<string> _protected = new();
    private static string _room = "";
    /// <summary>
    /// Fingerprint of the last set that was sent; it is reset to -1 when the room changes.
    /// </summary>
    private static int _lastShape = -1;
    /// <summary>
    /// Records that this class turned godMode on, so it only turns off what it set itself.
    /// </summary>
    private static bool _weSetIt;
    private static float _nextResend;
    private static bool _hooked;

    internal static void HookEvents()
    {
        // Guard so that repeated calls subscribe the handler only once.
        if (_hooked) return;
        _hooked = true;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    internal static void Tick()
    {
        if (!Plugin.Ready) return;

        string room = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : "";
        if (room != _room)
        {
            _room = room;
            _protected.Clear();
            _lastShape = -1;
        }

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            _protected.Clear();
            foreach (string id in DevActions.ProtectedPlayers) _protected.Add(id);
            Broadcast();
        }

        ApplyToSelf();
    }

    private static void Broadcast()
    {
        if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient) return;

        int shape = _protected.Count;
        // The fingerprint is the count XORed with each ID's hash, so it does not depend on order.
        // For example, the set {a} gives 1 ^ hash(a).
        foreach (string id in _protected) shape ^= id.GetHashCode();
        bool changed = shape != _lastShape;
        // A changed set is sent at once. An unchanged set is resent every 3 s, but only while it
        // is non-empty, so an empty set goes out once, when it changes.
        if (!changed && (Time.unscaledTime < _nextResend || _protected.Count == 0)) return;

        _lastShape = shape;
        _nextResend = Time.unscaledTime + 3f;

        var ids = new string[_protected.Count];
        _protected.CopyTo(ids);
        PhotonNetwork.RaiseEvent(EventCode, new object[] { ids },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendReliable);
    }

    private static void OnEvent(EventData e)
    {
        if (e.Code != EventCode) return;
        // Events from anyone but the current master are dropped; when there is no room, any sender
        // is accepted.
        if (PhotonNetwork.CurrentRoom != null && e.Sender != PhotonNetwork.CurrentRoom.MasterClientId) return;
        // The payload must be an object[] whose first element is a string[]; anything else leaves
        // the set as it was.
        if (e.CustomData is not object[] data || data.Length < 1 || data[0] is not string[] ids) return;
        _protected.Clear();
        foreach (string id in ids) _protected.Add(id);
    }

    private static void ApplyToSelf()
    {
        var me = PlayerAvatar.instance;
        var health = me != null ? me.playerHealth : null;
        if (health == null) return;

        string id = SemiFunc.PlayerGetSteamID(me);
        bool godded = !string.IsNullOrEmpty(id) && _protected.Contains(id);

        if (godded)
        {
            if (!health.godMode) health.godMode = true;
            _weSetIt = true;
            return;
        }
        if (_weSetIt)
        {
            // When this player is no longer protected, the flag is cleared unless the debug
            // command handler has its own godMode on.
            bool cheatsOn = DebugCommandHandler.instance != null && DebugCommandHandler.instance.godMode;
            if (!cheatsOn) health.godMode = false;
            _weSetIt = false;
        }
    }
}
