using UnityEngine;

namespace LanviVan
{
    internal static class LootFilter
    {
        /// <summary>True if a physics object is sitting free — not held, not
        /// hinged, not a cart, death head, drone, trap, valuable box or enemy.</summary>
        internal static bool IsLooseCargo(PhysGrabObject pgo)
        {
            if (pgo == null)
                return false;
            // Either the grabbed flag or any player in playerGrabbing counts as held.
            if (pgo.grabbed || (pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0))
                return false;

            var go = pgo.gameObject;

            if (go.GetComponent<PlayerTumble>() != null)
                return false;

            // Hinged assemblies (doors, gates) and carts stay where they are.
            if (go.GetComponentInChildren<PhysGrabHinge>(true) != null)
                return false;
            if (go.GetComponentInChildren<PhysGrabCart>(true) != null)
                return false;

            if (go.GetComponentInChildren<PlayerDeathHead>(true) != null)
                return false;
            if (go.GetComponentInChildren<ItemDrone>(true) != null)
                return false;
            if (go.GetComponentInChildren<ClownTrap>(true) != null)
                return false;
            if (go.GetComponentInChildren<ItemValuableBox>(true) != null)
                return false;
            if (go.GetComponentInParent<EnemyParent>() != null)
                return false;
            if (go.GetComponentInParent<Enemy>() != null)
                return false;
            if (go.GetComponentInChildren<EnemyRigidbody>(true) != null)
                return false;

            // Anything not excluded above counts as loose, so new kinds of props are loose by
            // default.
            return true;
        }
    }
}
