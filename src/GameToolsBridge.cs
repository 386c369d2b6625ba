using System;
using System.Reflection;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LanviVan;

/// <summary>
/// GameTools has a Prohibit Others switch, written to the room as
/// GT_ProhibitOthers by the MasterClient. With it on, guests can't use
/// GameTools.
///
/// This bridge makes that switch follow LanviVan's own "GameTools for guests"
/// setting while we are the MasterClient.
///
/// Talks to GameTools through its OWN settings helpers by reflection only
/// — no reference to GameTools' assembly; if the helpers aren't found, the
/// room flags are set directly instead, and a failed lookup never crashes.
/// </summary>
internal static class GameToolsBridge
{
    /// <summary>
    /// This must equal GameTools' BepInEx plugin GUID, and both keys must match its property names
    /// exactly. Otherwise the switch is never found or never honoured.
    /// </summary>
    private const string Guid = "modder.gametools";
    private const string ActiveKey = "GT_Active";
    private const string ProhibitKey = "GT_ProhibitOthers";

    private static bool _resolved;
    /// <summary>GameTools' own setter/getter, invoked directly — the same code
    /// path a manual click of its own Prohibit Others checkbox goes through.</summary>
    private static MethodInfo _setProhibit;
    private static MethodInfo _isProhibit;

    private static float _nextCheck;

    public static bool InstalledHere
    {
        get { return Chainloader.PluginInfos.ContainsKey(Guid); }
    }

    public static bool GuestsBlocked
    {
        get
        {
            Room room = PhotonNetwork.CurrentRoom;
            // A missing or non-bool value counts as not blocked.
            return room != null
                && room.CustomProperties.TryGetValue(ProhibitKey, out var v)
                && v is bool b && b;
        }
    }

    /// <summary>Cheap once per frame — checks at most once a second, writes
    /// only on an actual change, and only from the MasterClient; anyone else's
    /// copy of this method is inert.</summary>
    public static void Tick()
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            return;

        if (Time.unscaledTime < _nextCheck)
            return;
        // Unscaled time keeps the once-a-second check running when the time scale is slowed or
        // paused.
        _nextCheck = Time.unscaledTime + 1f;

        // Blocked is the inverse of the "guests allowed" setting.
        bool want = !Plugin.GameToolsGuests.Value;
        // Resolve runs once. If GameTools loads after the first check, its helpers are never found
        // and the fallback is used from then on.
        Resolve();

        if (_setProhibit != null && _isProhibit != null)
        {
            // Comparing first means GameTools' setter runs only on a real change, not every
            // second.
            if ((bool)_isProhibit.Invoke(null, null) != want)
            {
                _setProhibit.Invoke(null, new object[] { want });
                Plugin.Log.LogInfo("[LanviVan] GameTools for guests: "
                    + (want ? "blocked" : "allowed") + " (through GameTools' own Prohibit Others).");
            }
            return;
        }

        // Fallback (GameTools' settings helpers weren't found): set the room
        // flags directly, with GT_Active on our own player property first.
        if (want)
        {
            Player me = PhotonNetwork.LocalPlayer;
            // GT_Active is written only when it is missing, non-bool or false, so it isn't re-sent
            // every second.
            if (me != null && (!me.CustomProperties.TryGetValue(ActiveKey, out var v) || !(v is bool b) || !b))
                me.SetCustomProperties(new Hashtable { [ActiveKey] = true });
        }

        // Room properties propagate to every client, so the change check keeps this from being a
        // network write each second. InRoom above guarantees CurrentRoom.
        if (GuestsBlocked != want)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [ProhibitKey] = want });
            Plugin.Log.LogInfo("[LanviVan] GameTools for guests: " + (want ? "blocked" : "allowed") + ".");
        }
    }

    private static void Resolve()
    {
        if (_resolved)
            return;
        // The flag is set before the try, so a failed lookup isn't retried every second.
        _resolved = true;

        try
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null)
                return;

            Type t = info.Instance.GetType(); // GameTools' own plugin class

            // Only a static method taking exactly one bool matches. Other overloads are ignored.
            MethodInfo set = t.GetMethod("SetProhibitOthers",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(bool) }, null);
            MethodInfo get = t.GetMethod("IsProhibitOthersEnabled",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null,
                Type.EmptyTypes, null);

            // Checking the return type keeps the (bool) cast on Invoke in Tick from throwing.
            if (set != null && get != null && get.ReturnType == typeof(bool))
            {
                _setProhibit = set;
                _isProhibit = get;
            }
            else
            {
                Plugin.Log.LogWarning("[LanviVan] GameTools is installed but its Prohibit Others switch wasn't found — setting the room flags directly instead.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[LanviVan] Couldn't reach GameTools' settings: " + e.Message);
        }
    }
}
