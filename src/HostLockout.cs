using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LanviVan;

internal static class HostLockout
{
    private static float _nextSizeCheck;

    /// <summary>
    /// True when this client is a non-host in a multiplayer lobby whose host runs
    /// LanviVan and this client has not been given access.
    /// </summary>
    public static bool LockedByHost =>
        SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient
        && Moderation.HostRunsLanviVan && !Moderation.SelfHasAccess;

    /// <summary>
    /// Every 2s, on the host or in single player, keeps the game, Photon room and
    /// Steam lobby sizes at the configured player count.
    /// </summary>
    public static void TickLobbySize()
    {
        if (!Plugin.Ready || Time.time < _nextSizeCheck) return;
        _nextSizeCheck = Time.time + 2f;

        var gm = GameManager.instance;
        if (gm == null) return;
        // Only the master client writes the lobby size.
        if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient) return;

        // The value is clamped to 1..maxPlayersPhoton. For example, 20 with a cap of 10 gives 10,
        // and 0 gives 1.
        int want = UnityEngine.Mathf.Clamp(Plugin.MaxPlayers.Value, 1, gm.maxPlayersPhoton);

        // Three layers:
        //  - GameManager.maxPlayers.
        //  - The Photon room, never below the current head count.
        //  - The Steam lobby, kept in step with the room.
        bool gameManagerStale = gm.maxPlayers != want;
        var room = PhotonNetwork.CurrentRoom;
        bool roomStale = false;
        if (room != null)
        {
            // For example, with 6 players present and want 4, the room limit becomes 6.
            int roomWant = UnityEngine.Mathf.Max(want, room.PlayerCount);
            roomStale = room.MaxPlayers != roomWant;
            // Clamped to 1..255 so the byte cast can't wrap.
            if (roomStale) room.MaxPlayers = (byte)UnityEngine.Mathf.Clamp(roomWant, 1, 255);
        }
        bool steamStale = false;
        var steam = SteamLobbyManager.instance;
        if (steam != null && steam.currentLobby.Id.IsValid && room != null)
        {
            // Steam copies the room's value after the room update above, so this order matters.
            int steamWant = room.MaxPlayers;
            steamStale = steam.currentLobby.MaxMembers != steamWant;
            if (steamStale) steam.currentLobby.MaxMembers = steamWant;
        }

        // Log only when at least one layer was corrected.
        if (gameManagerStale) gm.SetMaxPlayers(want);
        if (gameManagerStale || roomStale || steamStale)
        {
            Plugin.Log.LogInfo(
                $"[LanviVan] Lobby size held at {want} " +
                $"(gm={gameManagerStale} room={roomStale} steam={steamStale}).");
        }
    }
}
