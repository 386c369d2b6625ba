/*
 * Each frame, this watches for a level change into an arena or for the start of a SeekNDestroy
 * round. When one begins, it strips current powers and restrictions into a single held Snapshot,
 * and it puts them back when that same kind of game ends. Tick decides when; ClearAll records each
 * setting by Steam ID and then switches it off; Restore re-enables entries only for players it can
 * still find by ID. Only one snapshot is held at a time, and _heldForArena stops an arena ending
 * from restoring a round's snapshot, or the reverse. On a non-host client only the local flight
 * and noclip flags are stored and changed.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LanviVan;
/// <summary>
/// Arena games and SeekNDestroy rounds take every toggled power and restriction off for the whole game. The prior state is held
/// here, and it all comes back when that game ends. Without host ownership only your own flight and noclip are cleared.
/// </summary>
internal static class PowersReset
{
    /// <summary>
    /// Compared by reference with RunManager's current level, so the arena check runs once per
    /// level change instead of every frame.
    /// </summary>
    private static Level? _lastLevel;
    /// <summary>
    /// Round state from the previous tick; only its edges (start or stop) trigger a clear or a
    /// restore.
    /// </summary>
    private static bool _roundWasRunning;
    /// <summary>
    /// Non-null while powers are cleared. ClearAll refuses to take a second snapshot while this is
    /// set, so an arena starting during a round leaves the round's state in place.
    /// </summary>
    private static Snapshot? _held;
    /// <summary>
    /// Records which trigger owns _held, so only the matching end condition restores it.
    /// </summary>
    private static bool _heldForArena;

    /// <summary>Per-frame watcher, driven from <see cref="Plugin.Update"/>.</summary>
    public static void Tick()
    {
        // The tracking fields stop updating while disabled, so after re-enabling, a level that
        // changed in the meantime counts as new on the next tick.
        if (!Plugin.Ready || !Plugin.ClearPowersForGames.Value)
            return;

        var rm = RunManager.instance;
        var level = rm != null ? rm.levelCurrent : null;
        bool arena = SemiFunc.RunIsArena();

        // For example, entering an arena level clears with forArena true, and the next non-arena
        // level restores. Going from one arena level to another clears nothing new, because _held
        // is still set.
        if (level != _lastLevel)
        {
            _lastLevel = level;
            if (arena)
                ClearAll("an arena game is starting", forArena: true);
            else if (_held != null && _heldForArena)
                Restore("the arena game is over");
        }

        // If the bridge becomes disabled mid-round, this drops to false and counts as the round
        // ending, so the snapshot is restored.
        bool roundRunning = SeekBridge.Present && SeekBridge.Enabled && SeekBridge.RoundRunning;
        if (roundRunning && !_roundWasRunning)
            ClearAll("a party game round is starting", forArena: false);
        else if (!roundRunning && _roundWasRunning && _held != null && !_heldForArena)
            Restore("the party game round is over");
        // Stored after both checks so the next tick compares against this frame's value.
        _roundWasRunning = roundRunning;
    }

    internal static void ClearAll(string why, bool forArena)
    {
        if (_held != null)
            return;
        var snap = new Snapshot();
        _heldForArena = forArena;

        if (!SemiFunc.IsMasterClientOrSingleplayer()) // without host/offline ownership only your own flight can be cleared
        {
            snap.SelfFly = FlightController.Flying;
            snap.SelfNoclip = FlightController.Noclip;
            if (snap.SelfFly || snap.SelfNoclip)
            {
                FlightController.Flying = false;
                FlightController.Noclip = false;
                DevActions.Notify("Flight off — " + why + ". Back on when it's over.");
            }
            // Held even when nothing was on, so the matching end still consumes it before a new
            // clear can happen.
            _held = snap;
            return;
        }

        // Copied before the live collection is cleared; reversing these lines would lose the IDs.
        snap.God.AddRange(DevActions.ProtectedPlayers);
        DevActions.ProtectedPlayers.Clear();
        // Host debug god is flagged separately and is also switched off on the local avatar's
        // health component.
        if (DebugCommandHandler.instance != null && DebugCommandHandler.instance.godMode)
        {
            snap.HostDebugGod = true;
            DebugCommandHandler.instance.godMode = false;
            var avatar = PlayerAvatar.instance;
            if (avatar != null && avatar.playerHealth != null)
                avatar.playerHealth.godMode = false;
        }

        foreach (var avatar in SemiFunc.PlayerGetAll())
        {
            // The local player is skipped here; their flight is read from FlightController.Flying
            // below.
            if (avatar == null || avatar.isLocal)
                continue;
            bool fly = FlightController.HasFlight(avatar);
            bool nc = FlightController.HasNoclip(avatar);
            if (!fly && !nc)
                continue;
            // Stored by Steam ID so Restore can look players up again instead of holding avatar
            // references.
            string id = SemiFunc.PlayerGetSteamID(avatar);
            if (fly)
                snap.Fly.Add(id);
            if (nc)
                snap.Noclip.Add(id);
            FlightController.SetForPlayer(avatar, false, false);
        }

        snap.SelfFly = FlightController.Flying;
        snap.SelfNoclip = FlightController.Noclip;
        FlightController.Flying = false;
        FlightController.Noclip = false;
        // The tow target is read before StopTow runs.
        snap.Towed = FlightController.TowedId;
        FlightController.StopTow();

        snap.Sprint.AddRange(DevActions.InfiniteSprintIds());
        DevActions.ClearInfiniteSprint();

        // Each restriction set is copied before ClearRestrictions empties them.
        snap.NoTumble.AddRange(PlayerPunish.NoTumble);
        snap.ForceCrouch.AddRange(PlayerPunish.ForceCrouch);
        snap.BlockCrouch.AddRange(PlayerPunish.BlockCrouch);
        snap.Loops.AddRange(PlayerPunish.LoopingIds());
        PlayerPunish.ClearRestrictions();

        snap.Banished.AddRange(Banishment.BanishedIds());
        Banishment.ReleaseAllQuietly();

        _held = snap;
        // The snapshot is kept even when Count is zero; only the notice and log are skipped.
        if (snap.Count > 0)
        {
            DevActions.Notify("Powers and restrictions off for everyone — " + why + ". Infinite battery kept, and everything comes back when it's over.");
            Plugin.Log.LogInfo($"[LanviVan] Cleared {snap.Count} power(s)/restriction(s): {why}.");
        }
    }

    internal static void Restore(string why)
    {
        var snap = _held;
        // Cleared before the setting check, so with restoring turned off the snapshot is dropped,
        // nothing returns, and the next game can clear again.
        _held = null;
        if (snap == null || !Plugin.RestorePowersAfterGames.Value)
            return;

        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            if (snap.SelfFly || snap.SelfNoclip)
            {
                FlightController.Flying = snap.SelfFly;
                FlightController.Noclip = snap.SelfNoclip;
                DevActions.Notify("Flight back on — " + why + ".");
            }
            return;
        }

        int n = 0;
        // Players who can no longer be found are skipped and not counted.
        foreach (string id in snap.God)
        {
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(id);
            if (avatar != null)
            {
                DevActions.SetPlayerGod(avatar, true);
                n++;
            }
        }
        if (snap.HostDebugGod && DebugCommandHandler.instance != null)
        {
            DebugCommandHandler.instance.godMode = true;
            var avatar = PlayerAvatar.instance;
            if (avatar != null && avatar.playerHealth != null)
                avatar.playerHealth.godMode = true;
            n++;
        }

        // The union gives each player a single SetForPlayer call with both flags: Fly {A} and
        // Noclip {A,B} become A(true,true) and B(false,true).
        var flyers = new HashSet<string>(snap.Fly);
        flyers.UnionWith(snap.Noclip);
        foreach (string id in flyers)
        {
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(id);
            if (avatar == null)
                continue;
            FlightController.SetForPlayer(avatar, snap.Fly.Contains(id), snap.Noclip.Contains(id));
            n++;
        }
        if (snap.SelfFly || snap.SelfNoclip)
        {
            FlightController.Flying = snap.SelfFly;
            FlightController.Noclip = snap.SelfNoclip;
            n++;
        }
        if (snap.Towed != null)
        {
            var towed = SemiFunc.PlayerAvatarGetFromSteamID(snap.Towed);
            // The IsTowing check avoids toggling off a tow that is already in place.
            if (towed != null && !FlightController.IsTowing(towed))
            {
                FlightController.ToggleTow(towed);
                n++;
            }
        }

        foreach (string id in snap.Sprint)
        {
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(id);
            // A toggle is only called when the power is not already on, since toggling would
            // switch it off.
            if (avatar != null && !DevActions.HasInfiniteSprint(avatar))
            {
                DevActions.ToggleInfiniteSprint(avatar);
                n++;
            }
        }

        // Add returns false for IDs already present, so n counts only newly added entries.
        foreach (string id in snap.NoTumble)
            if (PlayerPunish.NoTumble.Add(id))
                n++;
        foreach (string id in snap.ForceCrouch)
            if (PlayerPunish.ForceCrouch.Add(id))
                n++;
        foreach (string id in snap.BlockCrouch)
            if (PlayerPunish.BlockCrouch.Add(id))
                n++;
        // The union makes each crouch-locked player receive one state send, even when listed in
        // both sets.
        var crouchers = new HashSet<string>(snap.ForceCrouch);
        crouchers.UnionWith(snap.BlockCrouch);
        foreach (string id in crouchers)
        {
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(id);
            if (avatar != null)
                FlightController.SendCrouchState(avatar); // re-apply the restored lock right away
        }

        foreach (string id in snap.Loops)
        {
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(id);
            if (avatar != null && !PlayerPunish.IsLooping(avatar))
            {
                PlayerPunish.ToggleLoop(avatar);
                n++;
            }
        }

        foreach (string id in snap.Banished)
        {
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(id);
            if (avatar != null && !Banishment.IsBanished(avatar))
            {
                Banishment.ToggleBanish(avatar);
                n++;
            }
        }

        // n counts only items actually brought back, so it can be lower than the Count taken at
        // clear time.
        if (n > 0)
        {
            DevActions.Notify("Powers and restrictions back on — " + why + ".");
            Plugin.Log.LogInfo($"[LanviVan] Restored {n} power(s)/restriction(s): {why}.");
        }
    }

    /// <summary>
    /// Steam ID lists per power or restriction, plus the tow target and the local player's own
    /// flags.
    /// </summary>
    private sealed class Snapshot
    {
        public readonly List<string> God = new List<string>();
        public readonly List<string> Fly = new List<string>();
        public readonly List<string> Noclip = new List<string>();
        public readonly List<string> Sprint = new List<string>();
        public readonly List<string> NoTumble = new List<string>();
        public readonly List<string> ForceCrouch = new List<string>();
        public readonly List<string> BlockCrouch = new List<string>();
        public readonly List<string> Loops = new List<string>();
        public readonly List<string> Banished = new List<string>();
        public string? Towed;
        public bool HostDebugGod;
        public bool SelfFly;
        public bool SelfNoclip;
        /// <summary>
        /// Self fly and noclip count as one. For example, two god IDs, self fly plus noclip, and a
        /// tow target give 4.
        /// </summary>
        public int Count => God.Count + Fly.Count + Noclip.Count + Sprint.Count + NoTumble.Count + ForceCrouch.Count + BlockCrouch.Count + Loops.Count + Banished.Count
                         + (Towed != null ? 1 : 0) + (HostDebugGod ? 1 : 0) + ((SelfFly || SelfNoclip) ? 1 : 0);
    }
}
