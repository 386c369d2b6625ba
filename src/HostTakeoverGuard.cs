using System;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using LanviVan.Rules;
using UnityEngine;

namespace LanviVan;

/// <summary>
/// Watches the lobby's master client and blocks switches to another player while the
/// original host is still in the room, reporting the attempt and asking Photon to
/// give the host back the master client role.
/// </summary>
internal static class HostTakeoverGuard
{
    private static readonly TakeoverPolicy _policy = new();
    private static float _nextReclaim;
    private static int _blockedCount;

    /// <summary>
    /// Once per frame: starts watching the current master client, then evaluates every
    /// change of it.
    /// </summary>
    internal static void Tick()
    {
        // Leaving multiplayer or the room resets the policy, so the next room's master becomes the
        // legitimate host.
        if (!Plugin.Ready || !SemiFunc.IsMultiplayer()) { if (_policy.Watching) _policy.Reset(); return; }
        var room = PhotonNetwork.CurrentRoom;
        if (room == null) { if (_policy.Watching) _policy.Reset(); return; }

        if (!_policy.Watching)
        {
            // The first master seen is taken as legitimate. Nothing is evaluated on that frame.
            _policy.Start(room.MasterClientId);
            Plugin.Log.LogInfo($"[LanviVan] Watching {NameOf(_policy.LegitimateHost)} as this lobby's host.");
            return;
        }

        int newHost = room.MasterClientId;
        // This runs every frame as well as from the patch below. The delegate tells the policy
        // whether an actor is still in the room.
        React(room, newHost, _policy.Evaluate(newHost, a => room.GetPlayer(a) != null));
    }

    private static void React(Room room, int newHost, TakeoverPolicy.Outcome outcome)
    {
        if (outcome != TakeoverPolicy.Outcome.Hijack) return;

        _blockedCount++;
        Plugin.Log.LogWarning($"[LanviVan] Blocked a master-client switch to {NameOf(newHost)} — {NameOf(_policy.LegitimateHost)} is still in the lobby. ({_blockedCount} attempt(s) this session.)");
        // The report is raised only on the legitimate host's own client (no longer master here).
        if (PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == _policy.LegitimateHost)
            AntiCheat.Raise(SteamIdOf(newHost), NameOf(newHost), "tried to take master client away from the host");

        // Push the host back up.
        var legit = room.GetPlayer(_policy.LegitimateHost);
        // A legitimate host who has left is forgotten, and no reclaim is tried.
        if (legit == null) { _policy.ForgetHost(); return; }
        if (Time.unscaledTime < _nextReclaim) return;   // SetMasterClient is rate-limited
        // At most one reclaim request a second, on unscaled time so time scale doesn't change it.
        _nextReclaim = Time.unscaledTime + 1f;
        try
        {
            PhotonNetwork.SetMasterClient(legit);
            Plugin.Log.LogInfo($"[LanviVan] Asked Photon to put {NameOf(_policy.LegitimateHost)} back as master.");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[LanviVan] Couldn't reclaim master client: {e.Message}"); }
    }

    private static string NameOf(int actor)
    {
        var avatar = Moderation.AvatarForActor(actor);
        // Falls back to "actor N" when there is no avatar or no name.
        return avatar != null ? SemiFunc.PlayerGetName(avatar) ?? $"actor {actor}" : $"actor {actor}";
    }

    private static string SteamIdOf(int actor)
    {
        var avatar = Moderation.AvatarForActor(actor);
        return avatar != null ? SemiFunc.PlayerGetSteamID(avatar) ?? "" : "";
    }

    /// <summary>A lobby left: forget it, so the next one is judged on its own.</summary>
    public static void Reset() { _policy.Reset(); _blockedCount = 0; _nextReclaim = 0f; }

    [HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnMasterClientSwitched))]
    internal static class Guard
    {
        private static bool Prefix(Player _newMasterClient)
        {
            if (!Plugin.Ready || !SemiFunc.IsMultiplayer()) return true;
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || !_policy.Watching) return true;

            // A null new master becomes actor 0.
            int newHost = _newMasterClient?.ActorNumber ?? 0;
            var outcome = _policy.Evaluate(newHost, a => room.GetPlayer(a) != null);
            React(room, newHost, outcome);
            // Only a player who has really gone may take the original sequence.
            return outcome == TakeoverPolicy.Outcome.GenuineDeparture;
        }
    }
}
