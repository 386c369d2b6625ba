using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// Host control over which item categories are protected, teleporting loose items, and how
    /// charging stations behave.
    /// </summary>
    internal static class ItemControl
    {
        /// <summary>What kind of object something is, for protection and teleport filters.</summary>
        internal enum Category
        {
            Valuable,
            Orb,
            Weapon,
            Cart,
            Crate,
            Other
        }

        // What the host protects.
        internal static bool IsProtected(Category c)
        {
            switch (c)
            {
                case Category.Valuable: return Plugin.ProtectValuables.Value;
                case Category.Orb:      return Plugin.ProtectOrbs.Value;
                case Category.Weapon:   return Plugin.ProtectWeapons.Value;
                case Category.Cart:     return Plugin.ProtectCarts.Value;
                case Category.Crate:    return Plugin.ProtectCrates.Value;
                default:                return false;
            }
        }
        // ---------------------------------------------------------------- teleport

        private static ItemControl.Destination _destination;
        private static PlayerAvatar            _owner;
        private static float    _nextMove;
        private static int      _movedSoFar;
        private static float _nextStationTick;

        /// <summary>
        /// What kind of thing this object is. Checked in order: orb, crate, cart, weapon, valuable.
        /// </summary>
        internal static Category Classify(GameObject go)
        {
            if (go == null) return Category.Other;
            // Order decides overlaps. An object that also carries ValuableObject is an Orb, and
            // only objects matching nothing earlier become Valuable. Inactive children count too.
            if (go.GetComponentInChildren<EnemyValuable>(true) != null) return Category.Orb;
            if (go.GetComponentInChildren<CosmeticWorldObject>(true) != null) return Category.Crate;
            if (go.GetComponentInChildren<PhysGrabCart>(true) != null
                || go.GetComponentInChildren<ItemVehicle>(true) != null) return Category.Cart;
            if (go.GetComponentInChildren<ItemGun>(true) != null
                || go.GetComponentInChildren<ItemMelee>(true) != null
                || go.GetComponentInChildren<ItemGrenade>(true) != null
                || go.GetComponentInChildren<ItemMine>(true) != null) return Category.Weapon;
            if (go.GetComponentInChildren<ValuableObject>(true) != null) return Category.Valuable;
            return Category.Other;
        }

        /// <summary>Turn on/off every valuable protection at once (one per category).</summary>
        internal static void SetAll(bool on)
        {
            Plugin.ProtectValuables.Value = on;
            Plugin.ProtectOrbs.Value = on;
            Plugin.ProtectWeapons.Value = on;
            Plugin.ProtectCarts.Value = on;
            Plugin.ProtectCrates.Value = on;
        }

        /// <summary>Flip every protected category (each toggle saves itself).</summary>
        internal static void InvertAll()
        {
            Plugin.ProtectValuables.Value = !Plugin.ProtectValuables.Value;
            Plugin.ProtectOrbs.Value = !Plugin.ProtectOrbs.Value;
            Plugin.ProtectWeapons.Value = !Plugin.ProtectWeapons.Value;
            Plugin.ProtectCarts.Value = !Plugin.ProtectCarts.Value;
            Plugin.ProtectCrates.Value = !Plugin.ProtectCrates.Value;
        }

        /// <summary>True while a teleport is still working through its queue.</summary>
        public static bool Busy => _queue.Count > 0;
        public static int Remaining => _queue.Count;

        public static void Cancel()
        {
            // The count is taken before clearing so the notice can say how many were dropped.
            var n = _queue.Count;
            _queue.Clear();
            if (n > 0) DevActions.Notify($"Teleport cancelled with {n} left.");
        }

        private static readonly Queue<PhysGrabObject> _queue = new Queue<PhysGrabObject>();

        /// <summary>Where a teleport batch lands.</summary>
        public enum Destination { ToMe, ToCart, ToExtraction, Scattered }

        /// <summary>Bring back only what's in these categories, to one destination.</summary>
        public static void TeleportCategories(HashSet<Category> categories, Destination destination)
        {
            if (!DevActions.Allowed(needsHost: true)) return;
            // A new request replaces any batch still queued.
            _queue.Clear();
            _destination = destination;
            _owner = Relay.Requester;   // the player who asked, so the destination is resolved as them
            _movedSoFar = 0;

            foreach (var o in Object.FindObjectsOfType<PhysGrabObject>())
            {
                if (o == null || !LootFilter.IsLooseCargo(o)) continue;

                var c = Classify(o.gameObject);
                if (!categories.Contains(c)) continue;
                _queue.Enqueue(o);
            }

            DevActions.Notify(_queue.Count > 0
                ? $"Teleporting {_queue.Count} object(s)…"
                : "Nothing matched those categories.");
        }

        public static void Tick()
        {
            // Cheap early-out: the vast majority of frames nothing is queued.
            if (!Plugin.Ready || _queue.Count == 0) return;
            if (Time.time < _nextMove) return;
            // Bursts are spaced at least 0.02 s apart, whatever the setting.
            _nextMove = Time.time + Mathf.Max(0.02f, Plugin.ItemTeleportInterval.Value);

            // Resolved once per burst, not once per object.
            Vector3 target = Vector3.zero;
            bool resolved = false;
            // Resolved as the requesting player, so "to me" and the nearest cart are measured from
            // him.
            Relay.RunAs(_owner != null ? _owner : null, null, null, () => resolved = ResolveDestination(out target));
            // When the destination is gone, such as no cart left, the rest of the queue is dropped
            // instead of retried.
            if (!resolved) { Cancel(); return; }

            // At least one object per burst, whatever the setting.
            var n = Mathf.Max(1, Plugin.ItemTeleportBatch.Value);
            for (int i = 0; i < n && _queue.Count > 0; i++)
            {
                var o = _queue.Dequeue();
                // Objects destroyed since queuing are skipped without counting, so the grid has no
                // gaps.
                if (o == null) continue;

                var dest = target + Spread(_movedSoFar, _destination);
                o.Teleport(dest, o.transform.rotation);

                // Keep the object indestructible for a moment so landing doesn't break it.
                var impact = o.GetComponent<PhysGrabObjectImpactDetector>();
                if (impact != null)
                    impact.indestructibleSpawnTimer = Mathf.Max(impact.indestructibleSpawnTimer, 3f);
                // The count runs across bursts, so later bursts continue the same grid instead of
                // piling onto slot 0.
                _movedSoFar++;
            }

            if (_queue.Count == 0)
                DevActions.Notify($"Teleported {_movedSoFar} object(s).");
        }

        /// <summary>
        /// Where this burst lands. Done once per burst, not once per object.
        /// </summary>
        private static bool ResolveDestination(out Vector3 target)
        {
            target = Vector3.zero;
            switch (_destination)
            {
                case Destination.ToCart:
                    var cart = NearestCart();
                    if (cart == null) { DevActions.Notify("No cart found."); return false; }
                    // Into the cart when it has an inside, else onto the cart itself.
                    target = cart.inCart != null ? cart.inCart.position : cart.transform.position;
                    return true;
                case Destination.ToExtraction:
                    var ep = DevActions.CurrentExtraction();
                    if (ep == null)
                    {
                        var all = DevActions.AllExtractions();
                        if (all.Count == 0) { DevActions.Notify("No extraction point found."); return false; }
                        // With no current extraction point, the first known one is used.
                        ep = all[0];
                    }
                    target = ep.transform.position + Vector3.up * 0.5f;
                    return true;
                // Scattered also lands in front of the player. Its spread comes from Spread.
                default:
                    target = DevActions.InFrontOfPlayer(2.5f);   // "To me"
                    return true;
            }
        }

        /// <summary>
        /// Where object number <paramref name="index"/> of this batch goes: a grid six wide,
        /// or a random fan for <i>Scattered</i>.
        /// </summary>
        private static Vector3 Spread(int index, ItemControl.Destination destination)
        {
            if (destination == ItemControl.Destination.Scattered)
                return new Vector3(Random.Range(-6f, 6f), 0.4f, Random.Range(-6f, 6f));

            // Six columns sit at -1.5 to 1.5 around the target, and each row steps 0.6 along z.
            // Example: index 7 → row 1, column 1 → (-0.9, 0.3, 0.6).
            int row = index / 6;
            return new Vector3(
                (index % 6 - 2.5f) * 0.6f,
                0.3f,
                row * 0.6f);
        }

        private static PhysGrabCart NearestCart()
        {
            var me = Relay.MePosition;
            // Squared distances skip the square root and keep the same ordering.
            PhysGrabCart best = null; var bestSqr = float.MaxValue;
            foreach (var c in Object.FindObjectsOfType<PhysGrabCart>())
            {
                if (c == null) continue;
                var sq = (c.transform.position - me).sqrMagnitude;
                if (sq < bestSqr) { bestSqr = sq; best = c; }
            }
            return best;
        }

        // ---------------------------------------------------------------- charging stations

        /// <summary>
        /// Keeps charging stations full and/or heals players standing near them; the heal only
        /// runs on the host.
        /// </summary>
        public static void TickChargingStations()
        {
            if (!Plugin.Ready || Time.time < _nextStationTick) return;
            _nextStationTick = Time.time + 1f;
            // When both features are off nothing runs, but the one-second timer still advances.
            if (!Plugin.InfiniteChargingStation.Value && !Plugin.ChargingStationHeals.Value) return;

            foreach (var station in SceneScan.All<ChargingStation>(5f))
            {
                if (station == null) continue;

                // Filling runs on every client that has it enabled. Only the heal below is
                // host-only.
                if (Plugin.InfiniteChargingStation.Value)
                {
                    station.chargeFloat = 1f;
                    station.chargeInt = station.chargeTotal;
                }

                if (Plugin.ChargingStationHeals.Value && SemiFunc.IsMasterClientOrSingleplayer())
                {
                    // Radius is floored at 0.5 and compared squared against squared distance.
                    var r = Mathf.Max(.5f, Plugin.ChargingStationHealRadius.Value);
                    foreach (var p in SemiFunc.PlayerGetAll())
                    {
                        if (p == null || p.playerHealth == null || p.isDisabled || p.deadSet) continue;
                        if ((p.transform.position - station.transform.position).sqrMagnitude > r * r) continue;
                        if (p.playerHealth.health >= p.playerHealth.maxHealth) continue;

                        // At least 1 health per one-second tick per station in range, so a player
                        // near two stations heals twice.
                        var amount = Mathf.Max(1, Plugin.ChargingStationHealRate.Value);
                        if (p.isLocal || !SemiFunc.IsMultiplayer()) p.playerHealth.Heal(amount, true);
                        else p.playerHealth.HealOther(amount, true);
                    }
                }
            }
        }
    }
}
