using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// Host-only gate: with host-only mode on, LanviVan does nothing unless the local player is
    /// hosting.
    /// </summary>
    internal static class HostGate
    {
        // Said where "Unknown command" used to be: that implied the command *may exist* and the typing
        // was wrong, which is the opposite of what's true here.
        public const string Refusal = "LanviVan is host-only — you aren't hosting this lobby.";

        /// <summary>
        /// Always true once ready when host-only mode is off; otherwise only for the host.
        /// </summary>
        public static bool Active
        {
            get
            {
                if (!Plugin.Ready) return false;
                if (!Plugin.HostOnlyEverything.Value) return true;
                try
                {
                    return SemiFunc.IsMasterClientOrSingleplayer();
                }
                catch
                {
                    // Any error while asking counts as not hosting, so host-only mode refuses.
                    return false;
                }
            }
        }
    }

    internal static class HostLockout
    {
        private static float _nextSizeCheck;

        /// <summary>
        /// Another peer hosts this lobby with LanviVan and has not given us access.
        /// </summary>
        public static bool LockedByHost
        {
            get
            {
                // The master and singleplayer are never locked out.
                if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient) return false;
                return Moderation.HostRunsLanviVan && !Moderation.SelfHasAccess;
            }
        }

        /// <summary>
        /// Every two seconds, holds the lobby size at the configured maximum on the GameManager,
        /// the Photon room and the Steam lobby.
        /// </summary>
        public static void TickLobbySize()
        {
            if (!Plugin.Ready || Time.time < _nextSizeCheck) return;
            _nextSizeCheck = Time.time + 2.0f;

            var gm = GameManager.instance;
            if (gm == null) return;

            // Only the host may change the lobby size; everyone else is left untouched.
            if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient) return;

            // Example: a setting of 10 with gm.maxPlayersPhoton of 6 gives 6, and a setting of 0
            // gives 1.
            int want = Mathf.Clamp(Plugin.MaxPlayers.Value, 1, gm.maxPlayersPhoton);

            // ---- each piece is checked separately -------
            bool gmChanged = gm.maxPlayers != want;
            bool roomChanged = false;
            var room = PhotonNetwork.CurrentRoom;
            if (room != null)
            {
                // Never below the players already in the room. With want 4 and 6 present, the room
                // stays at 6.
                int roomWant = Mathf.Max(want, room.PlayerCount);
                roomChanged = room.MaxPlayers != roomWant;
                // MaxPlayers takes a byte, hence the clamp to 1–255.
                if (roomChanged) room.MaxPlayers = (byte)Mathf.Clamp(roomWant, 1, 255);
            }

            bool steamChanged = false;
            var sm = SteamManager.instance;
            if (sm != null && sm.currentLobby.Id.IsValid && room != null)
            {
                // Steam follows the Photon room's value, not want, so both lobbies agree even when
                // the room was held above want.
                int w = room.MaxPlayers;
                steamChanged = sm.currentLobby.MaxMembers != w;
                if (steamChanged) sm.currentLobby.MaxMembers = w;
            }

            if (gmChanged) gm.SetMaxPlayers(want);

            if (gmChanged || roomChanged || steamChanged)
                Plugin.Log.LogInfo($"[LanviVan] Lobby size held at {want} " +
                    $"(gm={gmChanged} room={roomChanged} steam={steamChanged}).");
        }
    }
}
