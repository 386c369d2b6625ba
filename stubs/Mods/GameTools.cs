// Stand-in for GameTools, another BepInEx mod. Only what src/GameToolsBridge.cs
// reflects on: the plug-in registered as "modder.gametools" and its static Prohibit Others switch, which
// GameTools, as the master client, writes to the room as GT_ProhibitOthers (so guests' copies turn off).
using System;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace GameTools
{
    [BepInPlugin("modder.gametools", "GameTools", "1.0.0")]
    public class GameToolsPlugin : BaseUnityPlugin
    {
        private static bool prohibitOthers;

        public static bool IsProhibitOthersEnabled() => prohibitOthers;

        public static void SetProhibitOthers(bool enabled)
        {
            prohibitOthers = enabled;
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["GT_ProhibitOthers"] = enabled });
            Console.WriteLine("[GameTools] Prohibit Others " + (enabled ? "on" : "off") + ".");
        }
    }
}
