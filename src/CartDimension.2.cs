using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// Turns each cart into a vault. Loose loot sitting in a cart is absorbed
    /// into one inert, collider-less valuable that rides along inside the cart
    /// and carries the combined value of everything it has taken in.
    ///
    /// Host only: values are set locally and synced to the others by RPC.
    /// </summary>
    internal static class CartDimension
    {
        /// <summary>One vault per cart view id.</summary>
        private sealed class CartVault
        {
            public ValuableObject Valuable;   // collider-less stand-in holding the total
            public PhysGrabObjectImpactDetector Impact;
            /// <summary>
            /// Running sum of absorbed value, pushed into Valuable by SetValue.
            /// </summary>
            public float Total;
        }

        /// <summary>
        /// Keyed by the cart's PhotonView.ViewID.
        /// </summary>
        private static readonly Dictionary<int, CartVault> _vaults = new Dictionary<int, CartVault>();
        private static float _nextScan;

        /// <summary>Total banked value across all vaults.</summary>
        public static float TotalBanked
        {
            get
            {
                float t = 0f;
                using (var e = _vaults.Values.GetEnumerator()) { while (e.MoveNext()) t += e.Current.Total; }
                return t;
            }
        }

        public static void Reset() { _vaults.Clear(); BankedTotalMirror = 0f; }

        /// <summary>Banked-total mirror, cleared by Reset.</summary>
        public static float BankedTotalMirror;

        /// <summary>The value banked in this cart's vault.</summary>
        public static float BankedFor(PhysGrabCart cart)
        {
            if (cart == null) return 0f;
            PhotonView view = cart.GetComponent<PhotonView>();
            if (view == null) return 0f;
            CartVault v;
            // If the vault's object has been destroyed, this reports 0 whatever Total says.
            if (!_vaults.TryGetValue(view.ViewID, out v) || v.Valuable == null) return 0f;
            return v.Total;
        }

        /// <summary>Keeps vaults with their carts; rescans carts every half second.</summary>
        public static void Tick()
        {
            if (!Plugin.Ready || !Plugin.CartDimensionEnabled.Value) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Keep every known vault glued to its cart — a cart carried
            // around shouldn't leave the value (or the contents) behind.
            foreach (KeyValuePair<int, CartVault> kv in _vaults)
            {
                // A cart that no longer resolves is skipped here. DropOrphanedVaults deals with it
                // on the next scan.
                PhotonView view = PhotonView.Find(kv.Key);
                PhysGrabCart cart = view != null ? view.GetComponent<PhysGrabCart>() : null;
                if (cart == null) continue;
                MaintainVault(cart, kv.Key);
            }

            if (Time.time < _nextScan) return;
            // Creation, absorption and orphan cleanup run every 0.5 s; pinning above runs every
            // frame.
            _nextScan = Time.time + 0.5f;

            foreach (PhysGrabCart cart in SceneScan.All<PhysGrabCart>(5f))
            {
                if (cart == null) continue;
                PhotonView view = cart.GetComponent<PhotonView>();
                if (view == null) continue;
                GetVault(cart, view.ViewID);   // ensure every cart has a vault before anyone looks
                AbsorbInto(cart, view.ViewID);
            }

            DropOrphanedVaults();
        }

        /// <summary>Loose valuables in the cart are banked into its vault and deleted.</summary>
        private static void AbsorbInto(PhysGrabCart cart, int cartId)
        {
            List<PhysGrabObject> inside = cart.itemsInCart;
            if (inside == null || inside.Count == 0) return;

            // Walks backwards because RemoveAt(i) happens inside the loop. Walking forwards would
            // skip the item after each removal.
            for (int i = inside.Count - 1; i >= 0; i--)
            {
                PhysGrabObject pgo = inside[i];
                if (pgo == null || !ShouldAbsorb(pgo)) continue;

                // The ValuableObject may sit on a child, including an inactive one.
                ValuableObject valuable =
                    pgo.GetComponent<ValuableObject>() ?? pgo.GetComponentInChildren<ValuableObject>(true);
                if (valuable == null) continue;

                // Our own vault is not part of the haul.
                CartVault v = GetVault(cart, cartId);
                // GetVault returns null when no prefab exists or the spawn failed; the item then
                // stays loose. The vault itself sits in itemsInCart, hence the identity check.
                if (v == null || valuable == v.Valuable) continue;

                float value = valuable.dollarValueCurrent;
                // Items worth zero or less are left in the cart.
                if (value <= 0f) continue;

                // The new total goes onto the vault before the source is removed. For example, a
                // vault at 1200 absorbing 350 shows 1550.
                v.Total += value;
                SetValue(v.Valuable, v.Total);

                // Out of the cart's list before the destroy so nothing mid-frame
                // re-reads it.
                inside.RemoveAt(i);
                Destroy(pgo);
                Plugin.Log.LogInfo(string.Format(
                    "[LanviVan/CART] Absorbed ${0:0} from '{1}' (cart {2} contents now ${3:0}).",
                    value, pgo.name, cartId, v.Total));
            }
        }

        /// <summary>The cart's vault valuable, created on first use.</summary>
        private static CartVault GetVault(PhysGrabCart cart, int cartId)
        {
            CartVault existing;
            // If the old valuable is gone, a replacement is spawned and the entry is replaced. It
            // starts from a Total of zero.
            if (_vaults.TryGetValue(cartId, out existing) && existing.Valuable != null)
                return existing;

            PrefabRef prefab = PickContentsPrefab();
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[LanviVan/CART] No valuable prefab available for cart contents.");
                return null;
            }

            Vector3 at = cart.inCart != null ? cart.inCart.position : cart.transform.position;
            GameObject go;
            // A nonzero gameMode spawns a Photon room object by resource path; otherwise a local
            // copy of the prefab is made.
            if (GameManager.instance != null && GameManager.instance.gameMode != 0)
                go = PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, at, Quaternion.identity, 0);
            else
                go = Object.Instantiate(prefab.Prefab, at, Quaternion.identity);

            ValuableObject valuable = go != null ? go.GetComponent<ValuableObject>() : null;
            if (valuable == null)
            {
                Plugin.Log.LogWarning("[LanviVan/CART] Cart contents valuable failed to spawn.");
                return null;
            }

            go.name = "Cart Contents";
            ItemAttributes attrs = go.GetComponent<ItemAttributes>();
            if (attrs != null) { attrs.instanceName = "Cart Contents"; attrs.itemName = "Cart Contents"; }

            var v = new CartVault
            {
                Valuable = valuable,
                Impact = go.GetComponent<PhysGrabObjectImpactDetector>(),
                Total = 0f,
            };
            // Registered before stripping and valuing, so later calls find it.
            _vaults[cartId] = v;

            StripInteraction(go);
            SetValue(valuable, 0f);

            Plugin.Log.LogInfo(string.Format("[LanviVan/CART] Created contents valuable for cart {0}.", cartId));
            return v;
        }

        /// <summary>
        /// Whatever configured prop actually exists in this level's preset table.
        /// Falls back to the last prop in the catalog so the feature never
        /// silently does nothing just because a name didn't match.
        /// </summary>
        private static PrefabRef PickContentsPrefab()
        {
            List<SpawnCatalog.Entry> pool = SpawnCatalog.Valuables;

            // Comma-separated names, tried in order, ignoring case. Each may be the catalog
            // Display name or "Valuable " followed by it, so "Valuable Foo" matches Display "Foo".
            string[] wanted = Plugin.CartContentsPrefab.Value.Split(',');
            for (int i = 0; i < wanted.Length; i++)
            {
                string w = wanted[i].Trim();
                if (w.Length == 0) continue;
                for (int j = 0; j < pool.Count; j++)
                {
                    SpawnCatalog.Entry e = pool[j];
                    if (!e.Display.Equals(w, System.StringComparison.OrdinalIgnoreCase) &&
                        !("Valuable " + e.Display).Equals(w, System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    var prefab = e.Payload as PrefabRef;
                    if (prefab != null && prefab.Prefab != null)
                    {
                        Plugin.Log.LogInfo("[LanviVan/CART] Cart contents will ride in '" + e.Display + "'.");
                        return prefab;
                    }
                }
            }

            Plugin.Log.LogWarning("[LanviVan/CART] None of the configured contents props are in this level's presets — falling back to its cheapest valuable.");
            // Takes the last usable prefab in the pool, or null if none has a prefab.
            for (int i = pool.Count - 1; i >= 0; i--)
            {
                var prefab = pool[i].Payload as PrefabRef;
                if (prefab != null && prefab.Prefab != null) return prefab;
            }
            return null;
        }

        /// <summary>Inert: colliders off, kinematic, no gravity, put to sleep.</summary>
        private static void StripInteraction(GameObject go)
        {
            // Harmless to repeat; MaintainVault calls this every frame.
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                if (col != null) col.enabled = false;
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb == null) continue;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.interpolation = RigidbodyInterpolation.None;
                rb.Sleep();
            }
        }

        /// <summary>Stay glued to the cart floor, un-breakable, collider-less.</summary>
        private static void MaintainVault(PhysGrabCart cart, int cartId)
        {
            CartVault v;
            if (!_vaults.TryGetValue(cartId, out v) || v.Valuable == null) return;

            GameObject go = v.Valuable.gameObject;
            go.transform.position = InsideCart(cart, go);
            StripInteraction(go);
            // Refreshed to 1 every frame while the cart exists, so the timer never runs out.
            if (v.Impact != null) v.Impact.indestructibleSpawnTimer = 1f;
        }

        /// <summary>The contents pinned at the bottom of the cart's interior.</summary>
        private static Vector3 InsideCart(PhysGrabCart cart, GameObject contents)
        {
            Transform bed = cart.inCart != null ? cart.inCart : cart.transform;
            // Without an inCart, the vault sits at the cart's pivot.
            if (cart.inCart == null) return bed.position;

            // Half of inCart's height scale is taken as the depth of the floor
            // below its centre.
            float floor = bed.localScale.y * 0.5f;
            float height = HalfHeight(contents);
            // Example: inCart y-scale 1.0 gives floor 0.5; a half-height of 0.2 gives rest 0.22;
            // the vault sits 0.28 below centre along bed.up. An object taller than the floor depth
            // stays at the centre.
            float rest = Mathf.Min(height + 0.02f, floor);

            return bed.position - bed.up * (floor - rest);
        }
        /// <summary>World-space bounds over every renderer under the object.</summary>
        private static Bounds? WorldBounds(GameObject go)
        {
            if (go == null) return null;
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            if (rs.Length == 0) return null;
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            return b;
        }

        /// <summary>Half of the object's visual height from its renderers.</summary>
        private static float HalfHeight(GameObject go)
        {
            if (go == null) return 0f;
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            // With no renderers the half-height is 0, so rest is just 0.02.
            if (rs.Length == 0) return 0f;
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            return b.extents.y;
        }

        /// <summary>
        /// A cart can despawn (or leave the level) while its vault exists.
        /// Nothing else keeps the contents in place then — so set the vault
        /// free as plain loot rather than letting a haul disappear.
        /// </summary>
        private static void DropOrphanedVaults()
        {
            foreach (int id in _vaults.Keys.ToList())   // ToList: entries get removed inside
            {
                PhotonView view = PhotonView.Find(id);
                // Uses Unity's null check, so a destroyed cart counts as gone.
                if (view != null && view.gameObject != null) continue;

                CartVault v = _vaults[id];
                if (v.Valuable != null)
                {
                    GameObject go = v.Valuable.gameObject;
                    // Colliders come back on and the root body stops being kinematic, so the vault
                    // becomes ordinary loot with its total. The entry is removed either way.
                    foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                        if (col != null) col.enabled = true;
                    Rigidbody rb = go.GetComponent<Rigidbody>();
                    if (rb != null) rb.isKinematic = false;
                    Plugin.Log.LogInfo(string.Format("[LanviVan/CART] Cart {0} is gone — its contents are loose.", id));
                }
                _vaults.Remove(id);
            }
        }

        private static bool ShouldAbsorb(PhysGrabObject pgo)
        {
            return LootFilter.IsLooseCargo(pgo);
        }

        /// <summary>
        /// Value lives in the synced ValuableObject, so set it locally and,
        /// when someone is there to hear it, by RPC.
        /// </summary>
        private static void SetValue(ValuableObject vo, float total)
        {
            if (vo == null) return;
            vo.dollarValueOriginal = total;
            vo.dollarValueCurrent = total;
            vo.dollarValueSet = true;

            try
            {
                PhotonView view = vo.GetComponent<PhotonView>();
                // Set locally first. The RPC goes to Others only when hosting multiplayer. A
                // failed sync is logged and absorption carries on.
                if (view != null && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient)
                    view.RPC("DollarValueSetRPC", RpcTarget.Others, total);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[LanviVan/CART] Value sync failed: " + e.Message);
            }
        }

        private static void Destroy(PhysGrabObject pgo)
        {
            try
            {
                PhotonView view = pgo.GetComponent<PhotonView>();
                // A networked object is removed through Photon so it vanishes for every client;
                // otherwise it is destroyed locally.
                if (view != null && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient)
                    PhotonNetwork.Destroy(view);
                else
                    Object.Destroy(pgo.gameObject);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[LanviVan/CART] Absorb destroy failed: " + e.Message);
            }
        }
    }
}
