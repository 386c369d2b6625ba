/*
 * Sorts physics objects into categories, maps each category to its protection setting, and moves
 * chosen categories in timed batches. TeleportCategories fills a queue with loose cargo of the
 * chosen categories and records the requesting player and the destination. Each throttled Tick
 * resolves the destination again as that requester. It then dequeues up to the batch size, places
 * each object at the target plus a pile or scatter offset, and shields it briefly from impact
 * damage. If the destination cannot be resolved, the rest of the queue is cancelled. Separately,
 * TickChargingStations refills charging stations and heals nearby players once a second.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using LanviVan.Rules;

namespace LanviVan;

/// <summary>
/// Moves loose physics objects by category to the player, the nearest cart, an
/// extraction point or scattered around, in timed batches, and keeps charging
/// stations topped up.
/// </summary>
internal static class ItemControl
{
    internal enum Category { Valuable, Orb, Weapon, Cart, Crate, Other }
    internal enum Destination { ToMe, ToCart, ToExtraction, Scattered }

    /// <summary>Cached category per object instance id.</summary>
    private static readonly Dictionary<int, Category> _categoryOf = new();

    /// <summary>
    /// Pending moves, shared by TeleportCategories, Tick and Cancel; a new request replaces the
    /// queue's contents.
    /// </summary>
    private static readonly Queue<PhysGrabObject> _queue = new();
    private static Destination _destination;
    /// <summary>
    /// The player who issued the request; Tick resolves the destination as this player.
    /// </summary>
    private static PlayerAvatar _owner;
    private static float _nextMove;
    /// <summary>
    /// Counts objects placed since the request and also serves as the pile slot index.
    /// </summary>
    private static int _movedSoFar;

    /// <summary>
    /// Category of an object. Cart before pickables: a cart carries a
    /// <c>ValuableObject</c> and must never land in the valuables pile.
    /// </summary>
    internal static Category Classify(GameObject go)
    {
        // The first match wins. Orbs are tested before plain valuables, and weapons before
        // valuables, so a gun that also has a ValuableObject counts as Weapon. Inactive children
        // are searched too.
        if (go == null) return Category.Other;
        if (go.GetComponentInChildren<EnemyValuable>(true) != null) return Category.Orb;
        if (go.GetComponentInChildren<CosmeticWorldObject>(true) != null) return Category.Crate;
        if (go.GetComponentInChildren<PhysGrabCart>(true) != null ||
            go.GetComponentInChildren<ItemVehicle>(true) != null) return Category.Cart;
        if (go.GetComponentInChildren<ItemGun>(true) != null ||
            go.GetComponentInChildren<ItemMelee>(true) != null ||
            go.GetComponentInChildren<ItemGrenade>(true) != null ||
            go.GetComponentInChildren<ItemMine>(true) != null) return Category.Weapon;
        if (go.GetComponentInChildren<ValuableObject>(true) != null) return Category.Valuable;
        return Category.Other;
    }

    /// <summary>
    /// Caches the category by instance id until ForgetCategories. A cached result is not updated if
    /// an object's components change later.
    /// </summary>
    internal static Category ClassifyCached(GameObject go)
    {
        if (go == null) return Category.Other;
        int id = go.GetInstanceID();
        if (_categoryOf.TryGetValue(id, out var category)) return category;
        category = Classify(go);
        _categoryOf[id] = category;
        return category;
    }

    internal static void ForgetCategories() => _categoryOf.Clear();

    /// <summary>
    /// Other is never protected.
    /// </summary>
    internal static bool IsProtected(Category c) => c switch
    {
        Category.Valuable => Plugin.ProtectValuables.Value,
        Category.Orb      => Plugin.ProtectOrbs.Value,
        Category.Weapon   => Plugin.ProtectWeapons.Value,
        Category.Cart     => Plugin.ProtectCarts.Value,
        Category.Crate    => Plugin.ProtectCrates.Value,
        _                 => false,
    };

    /// <summary>True when any protection patch needs to be installed.</summary>
    internal static bool AnyProtectionOn =>
        Plugin.ImmortalOrbs.Value || Plugin.IndestructibleValuables.Value ||
        Plugin.ProtectValuables.Value || Plugin.ProtectOrbs.Value || Plugin.ProtectWeapons.Value ||
        Plugin.ProtectCarts.Value || Plugin.ProtectCrates.Value;

    /// <summary>
    /// Only the five category switches change; ImmortalOrbs and IndestructibleValuables stay as
    /// they were.
    /// </summary>
    internal static void SetAll(bool on)
    {
        Plugin.ProtectValuables.Value = on; Plugin.ProtectOrbs.Value = on;
        Plugin.ProtectWeapons.Value = on;   Plugin.ProtectCarts.Value = on; Plugin.ProtectCrates.Value = on;
    }

    /// <summary>
    /// Each switch flips on its own, so a mixed set stays mixed.
    /// </summary>
    internal static void InvertAll()
    {
        Plugin.ProtectValuables.Value = !Plugin.ProtectValuables.Value;
        Plugin.ProtectOrbs.Value = !Plugin.ProtectOrbs.Value;
        Plugin.ProtectWeapons.Value = !Plugin.ProtectWeapons.Value;
        Plugin.ProtectCarts.Value = !Plugin.ProtectCarts.Value;
        Plugin.ProtectCrates.Value = !Plugin.ProtectCrates.Value;
    }

    /// <summary>Something is still being moved.</summary>
    public static bool Busy => _queue.Count > 0;

    /// <summary>How many objects are still waiting to be moved.</summary>
    public static int Remaining => _queue.Count;

    /// <summary>Stop mid-flight. Anything already placed stays where it is.</summary>
    public static void Cancel()
    {
        int left = _queue.Count;
        _queue.Clear();
        // The notice appears only when something was actually dropped.
        if (left > 0) DevActions.NotifyF("Teleport cancelled with {0} left.", left);
    }

    /// <summary>
    /// Queue every loose physics object of the given categories for movement.
    /// <see cref="Tick"/> moves them in batches.
    /// </summary>
    public static void TeleportCategories(HashSet<Category> categories, Destination destination)
    {
        // A new request clears any pending queue and resets the count.
        if (!DevActions.Allowed(true)) return;
        _queue.Clear();
        _destination = destination;
        // The requester is captured now, so later ticks place objects relative to that player.
        _owner = Relay.Requester;
        _movedSoFar = 0;
        foreach (var p in Object.FindObjectsOfType<PhysGrabObject>())
        {
            // Classify is used here uncached, so each object is checked fresh.
            if (p == null || !LootFilter.IsLooseCargo(p) ||
                !categories.Contains(Classify(p.gameObject)))
                continue;
            _queue.Enqueue(p);
        }
        DevActions.NotifyF(_queue.Count > 0 ? "Teleporting {0} object(s)…" : "Nothing matched those categories.", _queue.Count);
    }

    public static void Tick()
    {
        if (!Plugin.Ready || _queue.Count == 0) return;
        if (Time.time < _nextMove) return;
        // The interval has a floor of 0.02 s; a setting of 0 still limits moves to 50 ticks per
        // second.
        _nextMove = Time.time + Mathf.Max(0.02f, Plugin.ItemTeleportInterval.Value);

        // The destination is resolved as the player who issued the command.
        Vector3 target = Vector3.zero;
        bool resolved = false;
        // The destination is resolved again on every tick, so a target ahead of the player moves
        // as the player moves.
        Relay.RunAs(_owner != null ? _owner : null, null, null, () =>
        {
            resolved = ResolveDestination(out target);
        });
        // A failed lookup cancels everything left, and Cancel reports how many objects were
        // dropped.
        if (!resolved)
        {
            Cancel();
            return;
        }

        // At least one object moves per tick. With a batch of 5 and 23 queued, it takes five
        // ticks, and the last one moves 3.
        int perTick = Mathf.Max(1, Plugin.ItemTeleportBatch.Value);
        for (int i = 0; i < perTick && _queue.Count > 0; i++)
        {
            var p = _queue.Dequeue();
            // Destroyed objects are dequeued but neither counted nor given a pile slot.
            if (p == null) continue;

            var pos = target + Spread(_movedSoFar, _destination);
            p.Teleport(pos, p.transform.rotation);

            // Don't let the arrival count as an impact.
            var det = p.GetComponent<PhysGrabObjectImpactDetector>();
            // The spawn shield is only raised to 3 s, never shortened.
            if (det != null) det.indestructibleSpawnTimer =
                Mathf.Max(det.indestructibleSpawnTimer, 3f);
            _movedSoFar++;
        }

        // The completion notice fires only when this loop empties the queue, not on cancel.
        if (_queue.Count == 0)
            DevActions.NotifyF("Teleported {0} object(s).", _movedSoFar);
    }

    private static bool ResolveDestination(out Vector3 target)
    {
        target = Vector3.zero;
        switch (_destination)
        {
            case Destination.ToCart:
            {
                var cart = NearestCart();
                if (cart == null) { DevActions.Notify("No cart found."); return false; }
                // The cart's inCart point is used when present, otherwise the cart's origin.
                target = cart.inCart != null ? cart.inCart.position : cart.transform.position;
                return true;
            }
            case Destination.ToExtraction:
            {
                // Without a current extraction point, the first in the list is used.
                var ex = DevActions.CurrentExtraction();
                if (ex == null)
                {
                    var all = DevActions.AllExtractions();
                    if (all.Count == 0) { DevActions.Notify("No extraction point found."); return false; }
                    ex = all[0];
                }
                target = ex.transform.position + Vector3.up * 0.5f;
                return true;
            }
            default:
                // Both ToMe and Scattered aim 2.5 units in front of the player.
                target = DevActions.InFrontOfPlayer(2.5f);
                return true;
        }
    }

    private static Vector3 Spread(int index, Destination destination)
    {
        // Scattered ignores the index: each object gets a random offset of ±6 on x and z, 0.4 up.
        if (destination == Destination.Scattered)
            return new Vector3(Random.Range(-6f, 6f), 0.4f, Random.Range(-6f, 6f));

        // PileLayout gives each index its own slot in the pile, lifted an extra 0.3.
        PileLayout.Offset(index, out var x, out var y, out var z);
        return new Vector3(x, 0.3f + y, z);
    }

    private static PhysGrabCart NearestCart()
    {
        // Squared distances are compared, ties keep the first cart found, and the result is null
        // when there is none.
        var me = Relay.MePosition;
        PhysGrabCart best = null;
        float bestDistance = float.MaxValue;
        foreach (var c in Object.FindObjectsOfType<PhysGrabCart>())
        {
            if (c == null) continue;
            float d = (c.transform.position - me).sqrMagnitude;
            if (d < bestDistance) { bestDistance = d; best = c; }
        }
        return best;
    }

    // ---------------------------------------------------------------- stations

    private static float _nextStationTick;

    /// <summary>
    /// Once a second: keeps charging stations full and, on the host, heals living
    /// players standing within the configured radius of one.
    /// </summary>
    public static void TickChargingStations()
    {
        if (!Plugin.Ready || Time.time < _nextStationTick) return;
        _nextStationTick = Time.time + 1f;
        // The throttle advances even when both features are off.
        if (!Plugin.InfiniteChargingStation.Value && !Plugin.ChargingStationHeals.Value) return;

        foreach (var station in SceneScan.All<ChargingStation>(5f))
        {
            if (station == null) continue;
            if (Plugin.InfiniteChargingStation.Value)
            {
                // A refill sets the float charge to 1 and the integer charge to the station total.
                station.chargeFloat = 1f;
                station.chargeInt = station.chargeTotal;
            }
            if (Plugin.ChargingStationHeals.Value && SemiFunc.IsMasterClientOrSingleplayer())
            {
                // The radius has a floor of 0.5 and is compared squared: with radius 3, anyone
                // within squared distance 9 qualifies.
                float radius = Mathf.Max(0.5f, Plugin.ChargingStationHealRadius.Value);
                foreach (var player in SemiFunc.PlayerGetAll())
                {
                    if (player == null || player.playerHealth == null ||
                        player.isDisabled || player.deadSet) continue;
                    if ((player.transform.position - station.transform.position).sqrMagnitude
                        > radius * radius) continue;
                    if (player.playerHealth.health >= player.playerHealth.maxHealth) continue;
                    // Local players heal directly; remote players through HealOther.
                    int rate = Mathf.Max(1, Plugin.ChargingStationHealRate.Value);
                    if (player.isLocal || !SemiFunc.IsMultiplayer())
                        player.playerHealth.Heal(rate, true);
                    else
                        player.playerHealth.HealOther(rate, true);
                }
            }
        }
    }
}
