using System.Collections.Generic;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// Watches monsters after they appear - their timers, their health, whether they're spawned -
    /// and provides per-monster controls. EnemyParent is the game's tracking wrapper around every
    /// enemy that exists: DespawnedTimerSet/SpawnedTimerSet are its own timer setters. Actions that
    /// need network authority (moving or removing a monster) are gated via DevActions.Allowed.
    /// </summary>
    internal static class MonsterMonitor
    {
        public sealed class Row
        {
            public EnemyParent Parent;
            public string Name;
            public bool Alive;
            public int Health;
            public int HealthMax;
            public float Countdown;   // the parent's despawned timer
        }

        /// <summary>
        /// One list is rebuilt in place. Holders of Rows see it change on each refresh, and it is
        /// empty whenever there is no director.
        /// </summary>
        private static readonly List<Row> _rows = new List<Row>();
        public static List<Row> Rows => _rows;

        private static float _nextRefresh;

        /// <summary>
        /// Refreshes the rows at most four times a second, without touching the spawn rate.
        /// </summary>
        public static void TickRowsOnly()
        {
            // Shares _nextRefresh with Tick. If this runs first in a quarter second, Tick returns
            // early and the rate multiplier is not applied that time.
            if (!Plugin.Ready || Time.time < _nextRefresh) return;
            _nextRefresh = Time.time + 0.25f;
            Refresh();
        }

        /// <summary>
        /// Refreshes the rows at most four times a second and re-applies the spawn rate multiplier.
        /// </summary>
        public static void Tick()
        {
            if (!Plugin.Ready || Time.time < _nextRefresh) return;
            _nextRefresh = Time.time + 0.25f;
            Refresh();
            ApplyRateMultiplier();
        }

        private static void Refresh()
        {
            _rows.Clear();
            EnemyDirector dir = EnemyDirector.instance;
            if (dir == null || dir.enemiesSpawned == null) return;
            foreach (var ep in dir.enemiesSpawned)
            {
                if (ep == null) continue;
                Enemy e = ep.Enemy;
                // Health is only read from an enemy that reports having it.
                EnemyHealth health = (e != null && e.HasHealth) ? e.Health : null;
                _rows.Add(new Row
                {
                    Parent = ep,
                    Name = ep.name.Replace("Enemy - ", "").Replace("Enemy ", ""),
                    Alive = ep.Spawned,
                    Health = health != null ? health.healthCurrent : -1,
                    HealthMax = health != null ? health.health : -1,
                    Countdown = ep.DespawnedTimer
                });
            }
        }

        public static void ResetDirectorTimers()
        {
            EnemyDirector dir = EnemyDirector.instance;
            if (dir == null) { DevActions.Notify("No enemy director yet."); return; }
            dir.despawnedDecreaseMultiplier = 1f;
            dir.despawnedTimeMultiplier = 1f;
            // Minutes to seconds, floored at one minute: 3 gives 180 s, and 0 or 0.5 gives 60 s.
            dir.despawnedDecreaseTimer = 60f * Mathf.Max(1f, dir.despawnedDecreaseMinutes);
            DevActions.Notify("Director cooldowns reset. Respawns are slow again.");
        }

        /// <summary>
        /// Sets the director's despawnedTimeMultiplier to 1 / the configured spawn rate multiplier.
        /// At 1 or below nothing is written and the game's own value stands.
        /// </summary>
        private static void ApplyRateMultiplier()
        {
            EnemyDirector dir = EnemyDirector.instance;
            if (dir == null) return;
            // The floor of 1 means a setting below 1 can never slow respawns, so the check below
            // only catches exactly 1. A setting of 4 gives 0.25. While above 1, this overwrites
            // the director's value on every refresh.
            float m = Mathf.Max(1, Plugin.SpawnRateMultiplier.Value);
            if (m <= 1f) return;   // leave at 1 / whatever the game negotiated
            dir.despawnedTimeMultiplier = 1f / m;
        }

        /// <summary>Spawnable on next director tick: force Countdown to zero.</summary>
        public static void SpawnNow(EnemyParent ep)
        {
            if (ep == null || !DevActions.Allowed()) return;
            ep.DespawnedTimerSet(0f, false);
            DevActions.NotifyF("'{0}' will arrive immediately.", ep.name);
        }

        /// <summary>Puts the enemy into its despawn state and zeroes its spawned timer.</summary>
        public static void ForceDespawn(EnemyParent ep)
        {
            if (ep == null || !DevActions.Allowed()) return;
            Enemy e = ep.Enemy;
            if (e != null)
            {
                // The state is set only when an Enemy exists. The spawned timer is zeroed either
                // way.
                e.CurrentState = EnemyState.Despawn;
            }
            ep.SpawnedTimerSet(0f);
            DevActions.NotifyF("'{0}' removed.", ep.name);
        }

        /// <summary>Permanently destroy the network object (master client only, via network ownership).</summary>
        public static void RemoveForGood(EnemyParent ep)
        {
            if (ep == null || !DevActions.Allowed()) return;
            try
            {
                var view = ep.GetComponent<Photon.Pun.PhotonView>();
                // Network destroy only as master in multiplayer. Without a view, or in single
                // player, the object is destroyed locally.
                if (view != null && SemiFunc.IsMultiplayer() && Photon.Pun.PhotonNetwork.IsMasterClient)
                    Photon.Pun.PhotonNetwork.Destroy(view);
                else
                    UnityEngine.Object.Destroy(ep.gameObject);
                DevActions.NotifyF("'{0}' removed for good.", ep.name);
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[LanviVan] Couldn't remove monster: " + ex.Message); }
        }

        public static void Kill(EnemyParent ep)
        {
            if (ep == null || !DevActions.Allowed()) return;
            DevActions.KillOne(ep);
        }

        public static void BringHere(EnemyParent ep)
        {
            Enemy e = ep != null ? ep.Enemy : null;
            if (e == null || !DevActions.Allowed()) return;
            Vector3 dest = DevActions.InFrontOfPlayer(2.5f);
            e.EnemyTeleported(dest);
            // The grab object is teleported when present, so its physics body moves with it.
            // Otherwise the transform is set directly.
            if (e.Rigidbody != null && e.Rigidbody.physGrabObject != null) e.Rigidbody.physGrabObject.Teleport(dest, e.transform.rotation);
            else e.transform.position = dest;
            DevActions.NotifyF("Pulled '{0}' to you.", ep.name);
        }

        public static void GoTo(EnemyParent ep)
        {
            Enemy e = ep != null ? ep.Enemy : null;
            if (e == null || !DevActions.Allowed()) return;
            Transform center = e.CenterTransform != null ? e.CenterTransform : e.transform;
            // Lands 2 units behind the enemy's facing and 0.3 up, measured from its center when it
            // has one.
            DevActions.TeleportSelfTo(center.position - center.forward * 2f + Vector3.up * 0.3f);
        }
    }
}
