using UnityEngine;

namespace LanviVan
{
    // What counts as "free loot": a physics object that is loose and ordinary. Things that
    // carry or move the player, cart contents and anything belonging to an enemy are checked
    // by what the object is, not by its name.
    internal static class LootFilter
    {
        // True only for a normal physical object that is loose and nothing else.
        internal static bool IsLooseCargo(PhysGrabObject pgo)
        {
            if (pgo == null) return false;

            // Being held — or being shoved about by a grab — is not "sitting there".
            if (pgo.grabbed || (pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0)) return false;

            var go = pgo.gameObject;

            // A tumbling player.
            if (go.GetComponent<PlayerTumble>() != null) return false;

            // A hinged physics object.
            if (go.GetComponentInChildren<PhysGrabHinge>(true) != null) return false;

            // A cart.
            if (go.GetComponentInChildren<PhysGrabCart>(true) != null) return false;

            // A player death head.
            if (go.GetComponentInChildren<PlayerDeathHead>(true) != null) return false;

            // A drone.
            if (go.GetComponentInChildren<ItemDrone>(true) != null) return false;

            // A clown trap.
            if (go.GetComponentInChildren<ClownTrap>(true) != null) return false;

            // A valuable box.
            if (go.GetComponentInChildren<ItemValuableBox>(true) != null) return false;

            // Contents held inside a cart.
            if (CartDimension.IsHeldContents(go)) return false;

            // Anything belonging to an enemy — part of a monster's body, or the monster's own
            // physics object.
            if (go.GetComponentInParent<EnemyParent>() != null) return false;
            // This covers both enemy parts and enemies themselves, since the search starts at the
            // object itself.
            if (go.GetComponentInParent<Enemy>() != null) return false;
            if (go.GetComponentInChildren<EnemyRigidbody>(true) != null) return false;

            // Anything that passes every check above counts as loot.
            return true;
        }
    }
}
