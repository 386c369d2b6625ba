/*
 * Host-side physics tuning and player actions are kept as static state and driven by repeated
 * calls from elsewhere. PhysicsTuner records the engine's global physics and time settings the
 * first time Apply gets past its gates, overwrites them from config on every call, and writes the
 * recorded values back through Restore once tuning is switched off or the host gate closes. Its
 * SleepPass puts idle rigidbodies far from all players to sleep, at most twice a second.
 * PlayerPunish keeps Steam ID sets for kill/revive looping, no-tumble and forced or blocked
 * crouching. Its Tick and AutoReviveTick act only on the master client or in singleplayer, and
 * ApplyCrouch applies the crouch sets to the local player.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    /// <summary>Optimises HOST-SIDE physics/simulation when the lobby has few players.
    /// Only changes things that run on the master client — clients keep their own behaviour.
    /// Everything here is applied once and restored when the host stops being needed.</summary>
    internal static class PhysicsTuner
    {
        /// <summary>
        /// While set, the _orig fields hold the values to restore. Apply captures them only when
        /// this is false, so repeated Apply calls never overwrite them with values that are already
        /// tuned.
        /// </summary>
        static bool _applied;
        static float _origSleep, _origMaxDelta, _origFixed;
        static int _origSolver, _origSolverVel;
        /// <summary>
        /// These are deadlines on Time.unscaledTime, so the throttling keeps running when the time
        /// scale is changed or zero.
        /// </summary>
        static float _nextSleepPass, _nextRefresh;
        /// <summary>
        /// This starts empty so the loop is harmless before the first refresh. It is rebuilt at
        /// most every 5 seconds, so bodies spawned in between are not seen until the next rebuild.
        /// </summary>
        static Rigidbody[] _bodies = new Rigidbody[0];
        /// <summary>
        /// It starts at -1 so that the first pass's count, even 0, counts as a change. A line is
        /// logged only when the count changes and is above zero.
        /// </summary>
        static int _lastSleptReported = -1;

        public static void Apply()
        {
            if (!Plugin.Ready) return;
            // Turning tuning off or losing the host gate undoes any applied settings. If nothing
            // was applied, the method just returns.
            if (!Plugin.PhysicsTuningEnabled.Value || !HostGate.Active) { if (_applied) Restore(); return; }
            if (!_applied)
            {
                _origSleep = Physics.sleepThreshold;
                _origMaxDelta = Time.maximumDeltaTime;
                _origFixed = Time.fixedDeltaTime;
                _origSolver = Physics.defaultSolverIterations;
                _origSolverVel = Physics.defaultSolverVelocityIterations;
                _applied = true;
                Plugin.Log.LogInfo($"[LanviVan/PHYS] baseline sleep={_origSleep} maxDelta={_origMaxDelta} " +
                    $"fixed={_origFixed} solver={_origSolver}/{_origSolverVel}");
            }
            // The config values are written on every call, so edits take effect on the next Apply.
            Physics.sleepThreshold = Plugin.PhysicsSleepThreshold.Value;
            Time.maximumDeltaTime = Plugin.PhysicsMaxDeltaTime.Value;
            Physics.defaultSolverIterations = Plugin.PhysicsSolverIterations.Value;
            Physics.defaultSolverVelocityIterations = Plugin.PhysicsSolverVelocityIterations.Value;
            // Clamping to at least 10 Hz caps the step at 0.1 s. A tick rate of 50 gives 0.02 s,
            // and 0 or a negative rate gives 0.1 s instead of a division by zero or a negative
            // step.
            float fixedTarget = 1f / Mathf.Max(10f, Plugin.PhysicsTickRate.Value);
            // The write is skipped when the step already matches within float tolerance.
            if (!Mathf.Approximately(Time.fixedDeltaTime, fixedTarget)) Time.fixedDeltaTime = fixedTarget;
        }

        public static void Restore()
        {
            // This guard makes repeated calls harmless, both from Apply's disabled branch and from
            // any other caller.
            if (!_applied) return;
            Physics.sleepThreshold = _origSleep;
            Time.maximumDeltaTime = _origMaxDelta;
            Time.fixedDeltaTime = _origFixed;
            Physics.defaultSolverIterations = _origSolver;
            Physics.defaultSolverVelocityIterations = _origSolverVel;
            _applied = false;
            Plugin.Log.LogInfo("[LanviVan/PHYS] restored vanilla physics settings.");
        }

        /// <summary>Put distant, idle rigidbodies to sleep so Unity's solver skips them.
        /// Only rigidbodies NOT attached to a player and farther than the configured
        /// distance from every player get slept — nothing near a player is touched.</summary>
        public static void SleepPass()
        {
            if (!Plugin.Ready || !Plugin.PhysicsSleepDistant.Value) return;
            if (Time.unscaledTime < _nextSleepPass) return;
            // The next pass is scheduled before any work, so an early return below still waits the
            // full half second.
            _nextSleepPass = Time.unscaledTime + 0.5f;
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 5f;
                _bodies = UnityEngine.Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None);
            }

            var players = SemiFunc.PlayerGetAll();
            // With no players there is nothing to measure distance from, so every body is left
            // awake.
            if (players == null || players.Count == 0) return;
            float dist = Plugin.PhysicsSleepDistance.Value;
            // Squared distances avoid a square root per pair. A distance of 30 compares against
            // 900.
            float distSq = dist * dist;
            int slept = 0;
            foreach (var rb in _bodies)
            {
                // Destroyed bodies in the cached array compare equal to null under Unity's rules
                // and are skipped. Kinematic or already sleeping bodies need no action.
                if (rb == null || rb.isKinematic || rb.IsSleeping()) continue;
                // A squared speed of 0.05 is about 0.22 units per second, so anything moving
                // faster keeps simulating.
                if (rb.velocity.sqrMagnitude > 0.05f || rb.angularVelocity.sqrMagnitude > 0.05f) continue;
                var grabObject = rb.GetComponent<PhysGrabObject>();
                // Objects held by any player are left awake whatever their distance.
                if (grabObject != null && (grabObject.grabbed || grabObject.playerGrabbing.Count > 0)) continue;

                Vector3 p = rb.position;
                bool nearPlayer = false;
                // A body is slept only if no non-null player is within the distance. Null list
                // entries are ignored, so if every entry is null, every candidate body is slept.
                foreach (var pl in players)
                {
                    if (pl == null) continue;
                    if ((pl.transform.position - p).sqrMagnitude < distSq) { nearPlayer = true; break; }
                }
                if (!nearPlayer) { rb.Sleep(); slept++; }
            }
            if (slept != _lastSleptReported)
            {
                _lastSleptReported = slept;
                if (slept > 0) Plugin.Log.LogInfo($"[LanviVan/PHYS] slept {slept} distant idle object(s).");
            }
        }
    }

    /// <summary>Player-targeted actions that need the host to be allowed to act:
    /// kill an avatar, or repeatedly kill + revive so an AFK player can never end up
    /// stuck mid-air. Host-only — on a client these never run.</summary>
    internal static class PlayerPunish
    {
        /// <summary>
        /// _looping holds the targeted Steam IDs, and _loopNext holds each one's Time.time for its
        /// next action. Both are updated together, and Tick skips IDs that have no time entry.
        /// </summary>
        static readonly HashSet<string> _looping = new HashSet<string>();
        static readonly Dictionary<string, float> _loopNext = new Dictionary<string, float>();
        /// <summary>
        /// A single timer covers all players in AutoReviveTick; there is no per-player timer.
        /// </summary>
        static float _nextAutoRevive;

        /// <summary>Kill a player avatar through the game. Refuses outside host/dev mode or
        /// if the target can't be resolved.</summary>
        public static void Kill(PlayerAvatar target)
        {
            if (!DevActions.Allowed(true)) return;
            if (target == null) return;
            // Lift protection for the kill; anti-cheat excused too — this IS the intent.
            string sid = SemiFunc.PlayerGetSteamID(target);
            // Protection is removed only around the PlayerDeath call and added back afterwards, so
            // a protected target stays protected.
            bool wasProtected = DevActions.IsProtected(sid);
            if (wasProtected) DevActions.ProtectedPlayers.Remove(sid);
            // Both excuses are issued before PlayerDeath, so they are already in effect when it
            // runs.
            AntiCheat.Excuse(target, 5f);
            SeekBridge.AllowKill(sid, 5f);
            target.PlayerDeath(-1);
            if (wasProtected) DevActions.ProtectedPlayers.Add(sid);
            DevActions.NotifyF("Killed {0}.", SemiFunc.PlayerGetName(target));
        }

        /// <summary>
        /// Loop state is keyed by Steam ID, not by avatar instance.
        /// </summary>
        public static bool IsLooping(PlayerAvatar p)
            => p != null && _looping.Contains(SemiFunc.PlayerGetSteamID(p));

        public static void ToggleLoop(PlayerAvatar target)
        {
            if (!DevActions.Allowed(true)) return;
            if (target == null) return;
            string sid = SemiFunc.PlayerGetSteamID(target);
            // Without an ID there is no key to track the loop by.
            if (string.IsNullOrEmpty(sid)) return;
            // A successful Remove means the target was already looping, so this call turns the
            // loop off.
            if (_looping.Remove(sid))
            {
                _loopNext.Remove(sid);
                DevActions.NotifyF("Stopped the kill/revive loop on {0}.", SemiFunc.PlayerGetName(target));
            }
            else
            {
                _looping.Add(sid);
                // The first action comes one interval from now, not at once. For example, an
                // interval of 10 at Time.time 100 gives 110.
                _loopNext[sid] = Time.time + Plugin.PunishInterval.Value;
                DevActions.NotifyF("Kill/revive loop started on {0}.", SemiFunc.PlayerGetName(target));
            }
        }

        public static void StopAllLoops()
        {
            _looping.Clear();
            _loopNext.Clear();
            DevActions.Notify("Stopped all kill/revive loops.");
        }

        /// <summary>Each looping target gets killed and revived on its own timer —
        /// repeated so a stuck player keeps resetting.</summary>
        public static void Tick()
        {
            if (!Plugin.Ready || _looping.Count == 0) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // The loop walks a copy of the set, so changes to _looping during a pass don't disturb
            // the enumeration.
            var ids = new List<string>(_looping);
            foreach (var sid in ids)
            {
                var p = SemiFunc.PlayerAvatarGetFromSteamID(sid);
                // Players who can't be resolved right now keep their entries and are retried on a
                // later tick.
                if (p == null || !_loopNext.TryGetValue(sid, out float next)) continue;
                if (Time.time < next) continue;
                // The target is rescheduled before acting. Each due tick either revives a downed
                // target or kills a living one, so a full cycle takes two intervals: with an
                // interval of 5, a kill at t=5 is followed by a revive at t=10.
                _loopNext[sid] = Time.time + Plugin.PunishInterval.Value;
                AntiCheat.Excuse(p, 5f);
                if (p.isDisabled || p.deadSet)
                {
                    // AllowSpawn is raised only around Revive, and the finally block lowers it
                    // again even if Revive throws.
                    LateRepoGuard.AllowSpawn = true;
                    try { p.Revive(false); }
                    finally { LateRepoGuard.AllowSpawn = false; }
                }
                else
                {
                    string lsid = SemiFunc.PlayerGetSteamID(p);
                    bool protectedNow = DevActions.IsProtected(lsid);
                    if (protectedNow) DevActions.ProtectedPlayers.Remove(lsid);
                    // The kill allowance here is 1.5 seconds, shorter than the 5 seconds used in
                    // Kill.
                    SeekBridge.AllowKill(lsid, 1.5f);
                    p.PlayerDeath(-1);
                    if (protectedNow) DevActions.ProtectedPlayers.Add(lsid);
                }
            }
        }

        /// <summary>With the AutoRevive setting on, any non-looping player sitting downed
        /// gets revived again on the configured delay and moved to the chosen revive point.</summary>
        public static void AutoReviveTick()
        {
            if (!Plugin.Ready || !Plugin.AutoRevive.Value) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (Time.time < _nextAutoRevive) return;
            // There is at least 1 second between passes, so a delay of 0 acts as 1. Because
            // revives happen per pass, a downed player waits up to the delay rather than exactly
            // the delay.
            _nextAutoRevive = Time.time + Mathf.Max(1f, Plugin.AutoReviveDelay.Value);
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                if (_looping.Contains(SemiFunc.PlayerGetSteamID(p))) continue; // kill-looper owns them
                // Only players marked dead who still have a death head are revived.
                if (!p.deadSet || p.playerDeathHead == null) continue;
                AntiCheat.Excuse(p, 5f);
                LateRepoGuard.AllowSpawn = true;
                try { p.Revive(false); }
                finally { LateRepoGuard.AllowSpawn = false; }
                // The player is moved after the revive, from wherever the avatar ends up.
                MoveToRevivePoint(p);
                Plugin.Log.LogInfo("[LanviVan] Auto-revived " + SemiFunc.PlayerGetName(p) + ".");
            }
        }

        static void MoveToRevivePoint(PlayerAvatar p)
        {
            // A null setting counts as InPlace, and matching ignores case and surrounding spaces,
            // so " Truck " matches "truck". Unknown values match no case and leave dest null, so
            // there is no teleport.
            string where = (Plugin.AutoReviveWhere.Value ?? "InPlace").Trim().ToLowerInvariant();
            if (where == "inplace" || where.Length == 0) return;
            Vector3? dest = null;
            switch (where)
            {
                case "truck":
                    if (TruckSafetySpawnPoint.instance != null)
                        dest = TruckSafetySpawnPoint.instance.transform.position + Vector3.up * 0.4f;
                    break;
                case "extraction":
                    // If there is no current extraction, the first one listed is used instead.
                    var ext = DevActions.CurrentExtraction();
                    if (ext == null)
                    {
                        var exts = DevActions.AllExtractions();
                        if (exts.Count > 0) ext = exts[0];
                    }
                    if (ext != null)
                        dest = ext.transform.position + ext.transform.forward * 2f + Vector3.up * 0.4f;
                    break;
                case "cart":
                    PhysGrabCart best = null;
                    float bestSq = float.MaxValue;
                    // This picks the cart nearest to the revived player's current position.
                    foreach (var cart in UnityEngine.Object.FindObjectsOfType<PhysGrabCart>())
                    {
                        if (cart == null) continue;
                        float sq = (cart.transform.position - p.transform.position).sqrMagnitude;
                        if (sq < bestSq) { bestSq = sq; best = cart; }
                    }
                    if (best != null)
                        dest = best.transform.position + Vector3.up * 0.6f;
                    break;
                case "me":
                    // The destination is 2 units ahead, as resolved by DevActions.InFrontOfPlayer.
                    dest = DevActions.InFrontOfPlayer(2f);
                    break;
            }
            // The teleport keeps the avatar's current rotation. If no destination was found,
            // nothing happens.
            if (dest.HasValue) DevActions.TeleportPlayer(p, dest.Value, p.transform.rotation);
        }

        // --- crouch controls ----------------------------------------------------
        internal static readonly HashSet<string> ForceCrouch = new HashSet<string>();
        /// <summary>
        /// The toggles keep ForceCrouch and BlockCrouch apart: adding an ID to one removes it from
        /// the other.
        /// </summary>
        internal static readonly HashSet<string> BlockCrouch = new HashSet<string>();

        public static bool IsForcedCrouch(PlayerAvatar p)
            => p != null && ForceCrouch.Contains(SemiFunc.PlayerGetSteamID(p));
        public static bool IsCrouchBlocked(PlayerAvatar p)
            => p != null && BlockCrouch.Contains(SemiFunc.PlayerGetSteamID(p));

        internal static readonly HashSet<string> NoTumble = new HashSet<string>();

        public static bool IsTumbleBlocked(PlayerAvatar p)
            => p != null && NoTumble.Contains(SemiFunc.PlayerGetSteamID(p));
        /// <summary>
        /// A null or empty ID always gives false.
        /// </summary>
        public static bool IsTumbleBlockedId(string id)
            => !string.IsNullOrEmpty(id) && NoTumble.Contains(id);

        public static void ToggleNoTumble(PlayerAvatar target)
        {
            if (!DevActions.Allowed(true)) return;
            if (target == null) return;
            string sid = SemiFunc.PlayerGetSteamID(target);
            // A successful Remove means the flag was set, so this call clears it; otherwise it
            // sets the flag.
            if (NoTumble.Remove(sid)) DevActions.NotifyF("{0} can be tumbled again.", SemiFunc.PlayerGetName(target));
            else
            {
                NoTumble.Add(sid);
                DevActions.NotifyF("{0} can no longer be tumbled by hits.", SemiFunc.PlayerGetName(target));
            }
        }

        public static void ToggleForceCrouch(PlayerAvatar target)
        {
            if (!DevActions.Allowed(true)) return;
            if (target == null) return;
            string sid = SemiFunc.PlayerGetSteamID(target);
            if (ForceCrouch.Remove(sid))
                DevActions.NotifyF("{0} may stand again.", SemiFunc.PlayerGetName(target));
            else
            {
                ForceCrouch.Add(sid);
                // The ID is dropped from BlockCrouch so the two crouch sets never both contain it.
                BlockCrouch.Remove(sid);
                DevActions.NotifyF("{0} is stuck crouching.", SemiFunc.PlayerGetName(target));
            }
            // The crouch state is sent in both directions of the toggle, so removing a restriction
            // is pushed out too.
            FlightController.SendCrouchState(target);
        }

        public static void ToggleBlockCrouch(PlayerAvatar target)
        {
            if (!DevActions.Allowed(true)) return;
            if (target == null) return;
            string sid = SemiFunc.PlayerGetSteamID(target);
            if (BlockCrouch.Remove(sid))
                DevActions.NotifyF("{0} can crouch again.", SemiFunc.PlayerGetName(target));
            else
            {
                BlockCrouch.Add(sid);
                ForceCrouch.Remove(sid);
                DevActions.NotifyF("{0} can no longer be put into a crouch.", SemiFunc.PlayerGetName(target));
            }
            FlightController.SendCrouchState(target);
        }

        /// <summary>SteamIDs currently flagged for kill/revive looping.</summary>
        public static List<string> LoopingIds() => new List<string>(_looping);

        public static int ClearRestrictions()
        {
            // The count adds NoTumble and the loop set separately, then adds the union of the two
            // crouch sets. A player in both NoTumble and ForceCrouch counts 2, while one in both
            // crouch sets counts once.
            int n = NoTumble.Count + _looping.Count;
            NoTumble.Clear();
            _looping.Clear();
            _loopNext.Clear();
            // The IDs are copied before clearing so the lifted state can be sent to each player
            // who can still be resolved.
            var crouchIds = new HashSet<string>(ForceCrouch);
            crouchIds.UnionWith(BlockCrouch);
            n += crouchIds.Count;
            ForceCrouch.Clear();
            BlockCrouch.Clear();
            foreach (var id in crouchIds)
            {
                var m = SemiFunc.PlayerAvatarGetFromSteamID(id);
                if (m != null) FlightController.SendCrouchState(m);
            }
            return n;
        }

        /// <summary>Forces or blocks crouching for the local player.</summary>
        public static void ApplyCrouch(PlayerController pc)
        {
            if (!Plugin.Ready || pc == null) return;
            var me = SemiFunc.PlayerGetLocal();
            if (me == null) return;
            string sid = SemiFunc.PlayerGetSteamID(me);
            if (string.IsNullOrEmpty(sid)) return;
            // Crouching is changed only for a listed local player; otherwise the controller is
            // left alone. If the ID were in both sets, ForceCrouch would win.
            if (ForceCrouch.Contains(sid)) pc.Crouching = true;
            else if (BlockCrouch.Contains(sid)) pc.Crouching = false;
        }
    }
}
