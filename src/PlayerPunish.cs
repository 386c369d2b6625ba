/*
 * Host-side player tools keyed by Steam ID strings rather than avatar references, so they survive
 * the avatar being looked up again. Tick drives the kill/revive loop from per-ID due times, and
 * AutoReviveTick revives downed players on a throttle, skipping anyone the loop owns. It may then
 * move them to a configured spot. The tumble and crouch sets are read by other code. The crouch
 * toggles keep ForceCrouch and BlockCrouch exclusive and push each change through
 * FlightController.SendCrouchState, while ApplyCrouch enforces the sets on the local player.
 * ClearRestrictions empties everything and resends crouch state for the players it released.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanviVan
{
    // Host-side player tools: kill, a kill/revive loop, auto-revive, and tumble/crouch control.
    internal static class PlayerPunish
    {
        /// <summary>
        /// Maps an ID to the Time.time of its next loop action. It is always added, removed and
        /// cleared together with _looping.
        /// </summary>
        static readonly Dictionary<string, float> _loopNext = new Dictionary<string, float>();
        static readonly HashSet<string> _looping = new HashSet<string>();
        static float _nextAutoRevive;

        public static void Kill(PlayerAvatar target)
        {
            // Every action here returns early unless DevActions.Allowed(true) passes.
            if (!DevActions.Allowed(true)) return;
            if (target == null) return;
            string id = SemiFunc.PlayerGetSteamID(target);
            bool protectedHere = DevActions.IsProtected(id);
            // Protection is lifted only around PlayerDeath and added back afterwards, so the
            // player stays protected once the kill is done. Both 5-second excuses are set before
            // the death call.
            if (protectedHere) DevActions.ProtectedPlayers.Remove(id);
            AntiCheat.Excuse(target, 5f);
            SeekBridge.AllowKill(id, 5f);
            target.PlayerDeath(-1);
            if (protectedHere) DevActions.ProtectedPlayers.Add(id);
            DevActions.Notify($"Killed {SemiFunc.PlayerGetName(target)}.");
        }

        // ------------------------------------------------------------------
        // Kill / revive loop
        // ------------------------------------------------------------------

        public static bool IsLooping(PlayerAvatar p) =>
            p != null && _looping.Contains(SemiFunc.PlayerGetSteamID(p));

        public static void ToggleLoop(PlayerAvatar target)
        {
            if (!DevActions.Allowed(true)) return;
            if (target == null) return;
            string id = SemiFunc.PlayerGetSteamID(target);
            // An empty ID is ignored, so no loop can be keyed on an empty string.
            if (string.IsNullOrEmpty(id)) return;
            // HashSet.Remove returns whether the ID was present, so this one call both tests the
            // loop and stops it.
            if (_looping.Remove(id))
            {
                _loopNext.Remove(id);
                DevActions.Notify($"Stopped the kill/revive loop on {SemiFunc.PlayerGetName(target)}.");
            }
            else
            {
                _looping.Add(id);
                // The first action waits a full interval. With an interval of 3 at Time.time 100,
                // it comes at 103.
                _loopNext[id] = Time.time + Plugin.PunishInterval.Value;
                DevActions.Notify($"Kill/revive loop started on {SemiFunc.PlayerGetName(target)}.");
            }
        }

        public static void StopAllLoops()
        {
            _looping.Clear();
            _loopNext.Clear();
            DevActions.Notify("Stopped all kill/revive loops.");
        }

        public static void Tick()
        {
            // Cheap exit when nothing is looping, before the host check.
            if (!Plugin.Ready || _looping.Count == 0) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return; // host side only

            // Iterates a snapshot copy, so changes to _looping during the pass cannot break the
            // enumeration.
            foreach (var id in new List<string>(_looping))
            {
                var avatar = SemiFunc.PlayerAvatarGetFromSteamID(id);
                // A player who cannot be found keeps their entry, and the loop resumes once they
                // can be found again.
                if (avatar == null) continue;
                if (!_loopNext.TryGetValue(id, out float next)) continue;
                if (Time.time < next) continue;
                // The next due time is set before acting. Each interval either revives a downed
                // player or kills a live one, so with interval 3 they alternate: killed at 103,
                // revived at 106.
                _loopNext[id] = Time.time + Plugin.PunishInterval.Value;

                AntiCheat.Excuse(avatar, 5f);
                if (avatar.isDisabled || avatar.deadSet)
                {
                    LateRepoGuard.AllowSpawn = true;
                    // AllowSpawn is true only around Revive, and finally clears it even if Revive
                    // throws.
                    try { avatar.Revive(false); } finally { LateRepoGuard.AllowSpawn = false; }
                }
                else
                {
                    string sid = SemiFunc.PlayerGetSteamID(avatar);
                    bool protectedHere = DevActions.IsProtected(sid);
                    if (protectedHere) DevActions.ProtectedPlayers.Remove(sid);
                    // A shorter 1.5-second window than in Kill.
                    SeekBridge.AllowKill(sid, 1.5f);
                    avatar.PlayerDeath(-1);
                    if (protectedHere) DevActions.ProtectedPlayers.Add(sid);
                }
            }
        }

        // ------------------------------------------------------------------
        // Auto-revive — revive dead/disabled players, either in place or routed to a chosen location.
        // ------------------------------------------------------------------

        // Throttled revive sweep, run from OnUpdate while Auto-Revive is on.
        public static void AutoReviveTick()
        {
            if (!Plugin.Ready || !Plugin.AutoRevive.Value) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (Time.time < _nextAutoRevive) return;
            // At most one sweep per delay, and never more often than once a second.
            _nextAutoRevive = Time.time + Mathf.Max(1f, Plugin.AutoReviveDelay.Value);

            foreach (var avatar in SemiFunc.PlayerGetAll())
            {
                if (avatar == null) continue;
                if (_looping.Contains(SemiFunc.PlayerGetSteamID(avatar))) continue; // the Kill/Revive loop owns this one
                if (!avatar.isDisabled && !avatar.deadSet) continue;
                AntiCheat.Excuse(avatar, 5f);
                LateRepoGuard.AllowSpawn = true;
                try { avatar.Revive(false); } finally { LateRepoGuard.AllowSpawn = false; }
                // The revive happens first. MoveToRevivePoint only relocates the avatar
                // afterwards, and leaves it in place if no destination is found.
                MoveToRevivePoint(avatar);
                Plugin.Log.LogInfo($"[LanviVan] Auto-revived {SemiFunc.PlayerGetName(avatar)}.");
            }
        }

        // After a revive, optionally move the avatar to the chosen destination. When no destination is found the
        // avatar stays where it was revived.
        static void MoveToRevivePoint(PlayerAvatar p)
        {
            // A null setting means InPlace. Trimming and lowercasing let "Truck " match "truck".
            // Unrecognised values leave dest null, so the avatar stays put.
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
                {
                    var ep = DevActions.CurrentExtraction();
                    if (ep == null)
                    {
                        var eps = DevActions.AllExtractions();
                        // Without a current extraction, the first of all extractions is used.
                        if (eps.Count > 0) ep = eps[0];
                    }
                    if (ep != null)
                        dest = ep.transform.position + ep.transform.forward * 2f + Vector3.up * 0.4f;
                    break;
                }
                case "cart":
                {
                    PhysGrabCart nearest = null;
                    float best = float.MaxValue;
                    // Picks the cart nearest the revived avatar by squared distance, starting from
                    // float.MaxValue so the first cart always wins.
                    foreach (var c in UnityEngine.Object.FindObjectsOfType<PhysGrabCart>())
                    {
                        if (c == null) continue;
                        float d = (c.transform.position - p.transform.position).sqrMagnitude;
                        if (d < best) { best = d; nearest = c; }
                    }
                    if (nearest != null)
                        dest = nearest.transform.position + Vector3.up * 0.6f;
                    break;
                }
                case "me":
                    dest = DevActions.InFrontOfPlayer(2f);
                    break;
            }

            if (dest.HasValue)
                DevActions.TeleportPlayer(p, dest.Value, p.transform.rotation);
        }

        // ------------------------------------------------------------------
        // Anti-tumble / crouch control
        // ------------------------------------------------------------------

        internal static readonly HashSet<string> ForceCrouch = new HashSet<string>();
        /// <summary>
        /// These sets are internal so other code can read them, and are keyed by Steam ID like the
        /// loop sets.
        /// </summary>
        internal static readonly HashSet<string> BlockCrouch = new HashSet<string>();
        internal static readonly HashSet<string> NoTumble = new HashSet<string>();

        public static bool IsTumbleBlocked(PlayerAvatar p) =>
            p != null && NoTumble.Contains(SemiFunc.PlayerGetSteamID(p));

        /// <summary>
        /// For callers that only have an ID; null or empty always counts as not blocked.
        /// </summary>
        public static bool IsTumbleBlockedId(string id) =>
            !string.IsNullOrEmpty(id) && NoTumble.Contains(id);

        public static void ToggleNoTumble(PlayerAvatar target)
        {
            if (!DevActions.Allowed(true)) return;
            if (target == null) return;
            string id = SemiFunc.PlayerGetSteamID(target);
            // Unlike the crouch toggles, nothing is sent to the player here.
            if (NoTumble.Remove(id))
                DevActions.Notify($"{SemiFunc.PlayerGetName(target)} can be tumbled again.");
            else
            {
                NoTumble.Add(id);
                DevActions.Notify($"{SemiFunc.PlayerGetName(target)} can no longer be tumbled by hits.");
            }
        }

        public static bool IsForcedCrouch(PlayerAvatar p) =>
            p != null && ForceCrouch.Contains(SemiFunc.PlayerGetSteamID(p));

        public static bool IsCrouchBlocked(PlayerAvatar p) =>
            p != null && BlockCrouch.Contains(SemiFunc.PlayerGetSteamID(p));

        public static void ToggleForceCrouch(PlayerAvatar target)
        {
            if (!DevActions.Allowed(true)) return;
            if (target == null) return;
            string id = SemiFunc.PlayerGetSteamID(target);
            if (ForceCrouch.Remove(id)) DevActions.Notify($"{SemiFunc.PlayerGetName(target)} may stand again.");
            else
            {
                ForceCrouch.Add(id);
                // Forcing a crouch drops any block on the same player, keeping the two sets
                // exclusive.
                BlockCrouch.Remove(id);
                DevActions.Notify($"{SemiFunc.PlayerGetName(target)} is stuck crouching.");
            }
            // Sent after either branch, so both enabling and disabling reach the player.
            FlightController.SendCrouchState(target);
        }

        public static void ToggleBlockCrouch(PlayerAvatar target)
        {
            if (!DevActions.Allowed(true)) return;
            if (target == null) return;
            string id = SemiFunc.PlayerGetSteamID(target);
            if (BlockCrouch.Remove(id)) DevActions.Notify($"{SemiFunc.PlayerGetName(target)} can crouch again.");
            else
            {
                BlockCrouch.Add(id);
                ForceCrouch.Remove(id); // don't claim someone is forced down while we are also pinning them up
                DevActions.Notify($"{SemiFunc.PlayerGetName(target)} can no longer be put into a crouch.");
            }
            FlightController.SendCrouchState(target);
        }

        /// <summary>
        /// Returns a copy, so callers cannot change _looping through it.
        /// </summary>
        public static List<string> LoopingIds() => new List<string>(_looping);

        public static int ClearRestrictions()
        {
            // A player both tumble-blocked and looping counts twice, but crouch IDs are counted
            // once through the union. Example: 2 no-tumble, 1 looping and crouch IDs {a, b} give 2
            // + 1 + 2 = 5.
            int n = NoTumble.Count + _looping.Count;
            NoTumble.Clear();

            // The crouch IDs are captured before the sets are cleared, so those players can be
            // sent their now-unrestricted state.
            var restore = new HashSet<string>(ForceCrouch);
            restore.UnionWith(BlockCrouch);
            n += restore.Count;

            _looping.Clear();
            _loopNext.Clear();
            ForceCrouch.Clear();
            BlockCrouch.Clear();

            foreach (var id in restore)
            {
                var av = SemiFunc.PlayerAvatarGetFromSteamID(id);
                // Players whose avatar cannot be found are skipped and get no crouch update.
                if (av != null) FlightController.SendCrouchState(av);
            }
            return n;
        }

        // Local PlayerController Update postfix: holds the local player's crouch down when forced, up when blocked.
        public static void ApplyCrouch(PlayerController pc)
        {
            if (!Plugin.Ready || pc == null) return;
            PlayerAvatar local = SemiFunc.PlayerGetLocal();
            if (local == null) return;
            string id = SemiFunc.PlayerGetSteamID(local);
            if (string.IsNullOrEmpty(id)) return;
            // Forcing wins over blocking. With neither set, Crouching stays whatever the game set.
            if (ForceCrouch.Contains(id)) pc.Crouching = true;
            else if (BlockCrouch.Contains(id)) pc.Crouching = false;
        }
    }
}
