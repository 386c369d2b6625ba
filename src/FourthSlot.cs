using UnityEngine;
using UnityEngine.InputSystem;

namespace LanviVan;

/// <summary>
/// One-press toggle between the item in inventory slot two (0-indexed) and a
/// stashed spare — pressing 4 swaps the two.
///
/// The swap itself: the slot's current item is unequipped and parked, the
/// stashed one is brought back in front of the player and equipped into the
/// same slot via RequestEquip. Parking moves the unheld item far below the
/// map and freezes it there.
/// </summary>
internal static class FourthSlot
{
    /// <summary>
    /// Zero-based, this is the third spot. RequestEquip below is given the same index.
    /// </summary>
    private const int SwapIndex = 2;
    /// <summary>Far below the map, where parked items wait.</summary>
    private static readonly Vector3 ParkSpot = new Vector3(0f, -600f, 0f);

    private static ItemEquippable _stashed;
    private static float _nextAllowed;

    public static bool HasItem { get { return _stashed != null; } }
    /// <summary>
    /// The "Item " prefix is stripped for display only.
    /// </summary>
    public static string StashedName { get { return _stashed != null ? _stashed.name.Replace("Item ", "") : "empty"; } }

    public static void Reset()
    {
        // This only forgets the stash. A parked item stays frozen where it was left.
        _stashed = null;
    }

    public static void Tick()
    {
        if (!Plugin.Ready || !Plugin.FourthInventorySlot.Value)
            return;

        Keyboard kb = Keyboard.current;
        // wasPressedThisFrame fires once per press, not on every frame the key is held.
        if (kb == null || !kb.digit4Key.wasPressedThisFrame)
            return;

        if (LanviVanRuntime.MenuOpen)
            return;

        // Meant for one deliberate tap, not repeated presses in quick
        // succession.
        if (Time.time < _nextAllowed)
            return;
        _nextAllowed = Time.time + 0.6f;

        Swap();
    }

    private static void Swap()
    {
        Inventory inv = Inventory.instance;
        if (inv == null || !inv.spotsFeched)
            return;

        InventorySpot target = inv.GetSpotByIndex(SwapIndex);
        if (target == null)
            return;

        ItemEquippable held = target.CurrentItem;
        // The stashed item is captured before _stashed is overwritten. Reversing this order would
        // re-equip the item just parked.
        ItemEquippable come = _stashed;

        if (held != null)
        {
            held.RequestUnequip();
            Park(held);
            _stashed = held;
        }
        else
        {
            // With the slot empty, the stash goes in and nothing is parked. With both empty, the
            // swap only logs.
            _stashed = null;
        }

        if (come != null)
        {
            Unpark(come);
            come.RequestEquip(SwapIndex,
                PhysGrabber.instance != null ? PhysGrabber.instance.photonView.ViewID : -1);
        }
        Plugin.Log.LogInfo("[LanviVan] Fourth slot swap — now holding '"
            + (come != null ? come.name : "nothing")
            + "', stashed '" + (_stashed != null ? _stashed.name : "nothing") + "'.");
    }

    /// <summary>Move an item to the park spot and freeze it there: velocities
    /// zeroed, kinematic, no gravity, asleep. Unpark undoes it.</summary>
    private static void Park(ItemEquippable item)
    {
        PhysGrabObject grab = item != null ? item.GetComponent<PhysGrabObject>() : null;
        if (grab == null)
            return;

        // It is teleported first and frozen afterwards, so no velocity picked up on the way
        // survives the park.
        grab.Teleport(ParkSpot, grab.transform.rotation);

        Rigidbody body = grab.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.isKinematic = true;
            body.useGravity = false;
            body.Sleep();
        }
    }

    private static void Unpark(ItemEquippable item)
    {
        PhysGrabObject grab = item != null ? item.GetComponent<PhysGrabObject>() : null;
        if (grab == null)
            return;

        Rigidbody body = grab.GetComponent<Rigidbody>();
        if (body != null)
        {
            // Physics is restored before the teleport, so the item arrives 1 m ahead as a normal
            // falling object.
            body.isKinematic = false;
            body.useGravity = true;
        }
        grab.Teleport(DevActions.InFrontOfPlayer(1f), grab.transform.rotation);
    }
}
