using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// Live list of the enemies the enemy director has spawned, with per-monster actions.
    /// </summary>
    internal static class MonsterMonitor
    {
        /// <summary>
        /// Refresh clears and refills this one list, so a caller holding Rows sees its contents
        /// replaced each refresh.
        /// </summary>
        static readonly List<Row> _rows = new List<Row>();
        static float _nextRefresh;

        public sealed class Row
        {
            public EnemyParent Parent;
            public string      Name;
            public bool        Alive;       // currently spawned
            public int         Health;      // -1 when this enemy has no health component
            public int         HealthMax;
            public float       Countdown;   // seconds until the director respawns it
        }

        public static List<Row> Rows => _rows;

        public static void TickRowsOnly()
        {
            if (!Plugin.Ready || Time.time < _nextRefresh) return;
            // Refreshes at most four times a second. Tick and TickRowsOnly share _nextRefresh, so
            // whichever runs first uses the slot.
            _nextRefresh = Time.time + 0.25f;
            Refresh();
        }

        public static void Tick()
        {
            if (!Plugin.Ready || Time.time < _nextRefresh) return;
            _nextRefresh = Time.time + 0.25f;
            Refresh();
            ApplyRateMultiplier();
        }

        static void Refresh()
        {
            _rows.Clear();
            var director = EnemyDirector.instance;
            if (director == null || director.enemiesSpawned == null) return;

            foreach (var ep in director.enemiesSpawned)
            {
                if (ep == null) continue;   // the list goes stale as enemies despawn — skip, don't crash

                var enemy  = ep.Enemy;
                var health = enemy != null && enemy.HasHealth ? enemy.Health : null;
                _rows.Add(new Row
                {
                    Parent    = ep,
                    Name      = ep.name.Replace("Enemy - ", "").Replace("Enemy ", ""),
                    Alive     = ep.Spawned,
                    Health    = health != null ? health.healthCurrent : -1,
                    HealthMax = health != null ? health.health        : -1,
                    Countdown = ep.DespawnedTimer,
                });
            }
        }

        /// <summary>
        /// Puts the director's despawn multipliers and its decrease timer back to their starting values.
        /// </summary>
        public static void ResetDirectorTimers()
        {
            var director = EnemyDirector.instance;
            if (director == null) { DevActions.Notify("No enemy director yet."); return; }
            director.despawnedDecreaseMultiplier = 1f;
            director.despawnedTimeMultiplier     = 1f;
            // Minutes are converted to seconds with a floor of one minute: 0 gives 60 s, 3 gives
            // 180 s.
            director.despawnedDecreaseTimer      = 60f * Mathf.Max(1, director.despawnedDecreaseMinutes);
            DevActions.Notify("Director cooldowns reset — respawns are slow again.");
        }

        /// <summary>
        /// Speeds up respawns by setting the director's despawned-time multiplier to 1 / the configured rate.
        /// Runs on the refresh tick, not per frame.
        /// </summary>
        static void ApplyRateMultiplier()
        {
            var director = EnemyDirector.instance;
            if (director == null) return;
            // A rate of 1 or less leaves the director untouched. A rate of 4 gives a multiplier of
            // 0.25.
            float mult = Mathf.Max(1, Plugin.SpawnRateMultiplier.Value);
            if (mult <= 1f) return;
            // This runs on every Tick refresh, so while the rate is above 1 it overwrites the 1
            // that ResetDirectorTimers sets.
            director.despawnedTimeMultiplier = 1f / mult;
        }

        // ---- Per-monster actions ----

        public static void SpawnNow(EnemyParent ep)
        {
            if (ep == null || !DevActions.Allowed()) return;
            ep.DespawnedTimerSet(0f, false);
            DevActions.Notify("'" + ep.name + "' will arrive immediately.");
        }

        public static void ForceDespawn(EnemyParent ep)
        {
            if (ep == null || !DevActions.Allowed()) return;
            var enemy = ep.Enemy;
            if (enemy != null) enemy.CurrentState = EnemyState.Despawn;
            ep.SpawnedTimerSet(0f);
            DevActions.Notify("'" + ep.name + "' removed.");
        }

        /// <summary>
        /// Destroys the enemy outright — over the network when hosting a multiplayer game, locally otherwise.
        /// </summary>
        public static void RemoveForGood(EnemyParent ep)
        {
            if (ep == null || !DevActions.Allowed()) return;
            try
            {
                var pv = ep.GetComponent<PhotonView>();
                // PhotonNetwork.Destroy is only taken as master client in a multiplayer game.
                // Otherwise Object.Destroy removes only this machine's copy.
                if (pv != null && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient) PhotonNetwork.Destroy(pv);
                else Object.Destroy(ep.gameObject);
                DevActions.Notify("'" + ep.name + "' removed for good.");
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[LanviVan] Couldn't remove monster: " + ex.Message); }
        }

        /// <summary>Kills this one enemy.</summary>
        public static void Kill(EnemyParent ep)
        {
            if (ep == null || !DevActions.Allowed()) return;
            DevActions.KillOne(ep);
        }

        /// <summary>Teleports one enemy in front of the local player.</summary>
        public static void BringHere(EnemyParent ep)
        {
            var enemy = (ep != null) ? ep.Enemy : null;
            if (enemy == null || !DevActions.Allowed()) return;
            var dest = DevActions.InFrontOfPlayer(2.5f);
            // When a physics grab object exists, it is teleported so the body moves with the
            // enemy. Otherwise only the transform is moved.
            enemy.EnemyTeleported(dest);
            if (enemy.Rigidbody != null && enemy.Rigidbody.physGrabObject != null)
                enemy.Rigidbody.physGrabObject.Teleport(dest, enemy.transform.rotation);
            else
                enemy.transform.position = dest;
            DevActions.Notify("Pulled '" + ep.name + "' to you.");
        }

        public static void GoTo(EnemyParent ep)
        {
            var enemy = (ep != null) ? ep.Enemy : null;
            if (enemy == null || !DevActions.Allowed()) return;
            var t = enemy.CenterTransform != null ? enemy.CenterTransform : enemy.transform;
            // Lands 2 units behind where the enemy is facing and 0.3 up, rather than inside it.
            DevActions.TeleportSelfTo(t.position - t.forward * 2f + Vector3.up * 0.3f);
        }
    }
}
