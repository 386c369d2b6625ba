using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using LanviVan.Rules;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// The cart dimension.
    ///
    /// Every cart gets its own vault: one valuable that holds the value of
    /// everything loose put into that cart.
    /// - The vault rides along HIDDEN INSIDE the cart: laid flat, centred in
    ///   the cargo bed and reached a little into it, with its colliders and
    ///   physics switched off.
    /// - Loose cargo that lands in the cart is removed and its value is added
    ///   to the vault.
    /// - When a cart disappears, its vault is made visible and physical again.
    /// </summary>
    internal static class CartDimension
    {
        private sealed class CartVault
        {
            public PhysGrabCart Cart;
            public ValuableObject Valuable;             // our counter for this cart
            public PhysGrabObjectImpactDetector Impact; // game wants to delete the odd out-of-bounds valuable
            public float Total;
            // Sized for THIS vault: see OwnSize / LieFlatRotation.
            public MeshFilter[] Meshes;
            public Quaternion LieFlat;
        }

        /// <summary>
        /// How far the top of a vault reaches above the bottom of the cargo bed.
        /// </summary>
        internal const float ReachIntoCargo = 0.015f;

        /// <summary>
        /// Marks cart-contents objects in their Photon instantiation data so
        /// every peer can recognise them.
        /// </summary>
        internal const string ContentsTag = "LanviVan.CartContents";

        private static readonly Dictionary<int, CartVault> _vaults = new Dictionary<int, CartVault>();
        private static float _nextScan;

        public static float BankedTotalMirror;
        private static bool _warnedNoPrefab;
        private static bool _warnedFallbackPreset;
        private static bool _warnedSpawnFailed;

        /// <summary>
        /// Everything banked across all cart vaults.
        /// </summary>
        public static float TotalBanked
        {
            get
            {
                float sum = 0f;
                foreach (CartVault v in _vaults.Values) sum += v.Total;
                return sum;
            }
        }

        /// <summary>
        /// Per-level reset: forgets all vaults and the once-per-level warnings.
        /// </summary>
        public static void Reset()
        {
            _vaults.Clear();
            BankedTotalMirror = 0f;
            _warnedNoPrefab = false;
            _warnedFallbackPreset = false;
            _warnedSpawnFailed = false;
        }

        // ---------------------------------------------------------------
        // Host tick: vault upkeep and absorbing
        // ---------------------------------------------------------------

        /// <summary>
        /// Host only: keeps vaults in place, and twice a second makes sure
        /// every cart has a vault, absorbs its loose cargo and frees the
        /// vaults of carts that are gone.
        /// </summary>
        public static void Tick()
        {
            if (!Plugin.Ready || !Plugin.CartDimensionEnabled.Value) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Runs as its own pass because GetVault and DropOrphanedVaults change _vaults, and
            // changing a dictionary while it is enumerated throws.
            foreach (var kv in _vaults)
                if (kv.Value.Cart != null)
                    MaintainVault(kv.Value.Cart, kv.Key);

            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 0.5f;

            foreach (var cart in SceneScan.All<PhysGrabCart>(5f))
            {
                if (cart == null) continue;
                int cartId = cart.GetInstanceID();
                // Creates the vault even for an empty cart, so a vault exists before any cargo
                // arrives.
                GetVault(cart, cartId);
                AbsorbInto(cart, cartId);
            }
            DropOrphanedVaults();
        }

        private static void AbsorbInto(PhysGrabCart cart, int cartId)
        {
            var items = cart.itemsInCart;
            if (items == null || items.Count == 0) return;

            // Walks backwards because absorbed entries are removed from the cart's list inside the
            // loop.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var pgo = items[i];
                if (pgo == null || !ShouldAbsorb(pgo)) continue;

                var vo = pgo.GetComponent<ValuableObject>() ?? pgo.GetComponentInChildren<ValuableObject>(true);
                if (vo == null) continue;

                var v = GetVault(cart, cartId);
                // The vault sits in the cart too; without this check it would absorb itself and
                // double its own total.
                if (v == null || vo == v.Valuable) continue;

                float value = vo.dollarValueCurrent;
                // Worthless or negative loot is left in the cart and stays in its item list.
                if (value <= 0f) continue;

                // Order matters: the vault's value is raised and synced before the item is removed
                // from the list and destroyed, so the value is never lost between steps.
                v.Total += value;
                SetValue(v.Valuable, v.Total);
                items.RemoveAt(i);
                Destroy(pgo);
                Plugin.Log.LogInfo(string.Format("[LanviVan/CART] Absorbed ${0:0} from '{1}' ", value, pgo.name)
                                   + string.Format("(cart {0} contents now ${1:0}).", cartId, v.Total));
            }
        }

        private static CartVault GetVault(PhysGrabCart cart, int cartId)
        {
            // An entry whose valuable was destroyed is replaced by a fresh vault that starts at
            // zero.
            if (_vaults.TryGetValue(cartId, out var existing) && existing.Valuable != null)
                return existing;

            var prefab = PickContentsPrefab();
            if (prefab == null)
            {
                // With an empty catalog there is nothing to warn about; the warning below only
                // fires when valuables exist but none is usable.
                if (SpawnCatalog.Valuables.Count == 0) return null;
                if (!_warnedNoPrefab)
                {
                    _warnedNoPrefab = true;
                    Plugin.Log.LogWarning("[LanviVan/CART] No valuable prefab available for cart contents in this level. Cart banking is off here; said once per level.");
                }
                return null;
            }

            var spawnAt = cart.inCart != null ? cart.inCart.position : cart.transform.position;
            GameObject go;
            try
            {
                // A non-zero game mode spawns a Photon room object carrying ContentsTag in its
                // instantiation data, so guests can recognise it; otherwise the copy is local
                // only.
                go = GameManager.instance != null && GameManager.instance.gameMode != 0
                    ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, spawnAt, cart.transform.rotation, 0, new object[] { ContentsTag })
                    : UnityEngine.Object.Instantiate(prefab.Prefab, spawnAt, cart.transform.rotation);
            }
            catch (Exception ex)
            {
                if (!_warnedSpawnFailed)
                {
                    _warnedSpawnFailed = true;
                    Plugin.Log.LogWarning("[LanviVan/CART] Cart contents can't spawn yet: " + ex.Message + " Banking waits for this cart; said once per level.");
                }
                return null;
            }

            var vo = go != null ? go.GetComponent<ValuableObject>() : null;
            if (vo == null)
            {
                Plugin.Log.LogWarning("[LanviVan/CART] Cart contents valuable failed to spawn.");
                return null;
            }

            go.name = "Cart Contents";
            var attributes = go.GetComponent<ItemAttributes>();
            if (attributes != null)
            {
                attributes.instanceName = "Cart Contents";
                attributes.itemName = "Cart Contents";
            }

            var v = new CartVault
            {
                Cart = cart,
                Valuable = vo,
                Impact = go.GetComponent<PhysGrabObjectImpactDetector>(),
                Total = 0f,
                Meshes = DrawnMeshes(go)
            };
            // OwnSize measures in the object's own axes, so the spawn rotation does not affect
            // LieFlat; it is computed once per vault.
            v.LieFlat = LieFlatRotation(OwnSize(go, v.Meshes));
            _vaults[cartId] = v;
            PhysicsIsolate(go);
            // Clears the prefab's own value so the total starts at zero.
            SetValue(vo, 0f);
            Plugin.Log.LogInfo(string.Format("[LanviVan/CART] Created contents valuable for cart {0}.", cartId));
            return v;
        }

        /// <summary>
        /// The configured contents props, first from the level presets, then
        /// from the spawn catalog; failing both, the cheapest valuable.
        /// </summary>
        private static PrefabRef PickContentsPrefab()
        {
            // Empty entries survive the split; FindPreset rejects them.
            foreach (string entry in Plugin.CartContentsPrefab.Value.Split(',', StringSplitOptions.None))
            {
                var preset = FindPreset(entry.Trim());
                if (preset != null)
                {
                    Plugin.Log.LogInfo("[LanviVan/CART] Cart contents will ride in '" + preset.PrefabName + "'.");
                    return preset;
                }
            }

            SpawnCatalog.EnsureBuilt();
            var valuables = SpawnCatalog.Valuables;
            if (valuables.Count == 0) return null;

            foreach (string entry in Plugin.CartContentsPrefab.Value.Split(',', StringSplitOptions.None))
            {
                string name = entry.Trim();
                if (name.Length == 0) continue;
                foreach (var e in valuables)
                {
                    // A catalog entry matches on its display name alone or prefixed with "Valuable
                    // ".
                    if (!e.Display.Equals(name, StringComparison.OrdinalIgnoreCase)
                        && !("Valuable " + e.Display).Equals(name, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var prefab = e.Payload as PrefabRef;
                    if (prefab != null && prefab.Prefab != null)
                    {
                        Plugin.Log.LogInfo("[LanviVan/CART] Cart contents will ride in '" + e.Display + "'.");
                        return prefab;
                    }
                }
            }

            if (!_warnedFallbackPreset)
            {
                _warnedFallbackPreset = true;
                Plugin.Log.LogWarning("[LanviVan/CART] None of the configured contents props are in this level's presets — falling back to its cheapest valuable. Said once per level.");
            }
            // Walks the catalog from its end and takes the first entry with a loaded prefab.
            for (int i = valuables.Count - 1; i >= 0; i--)
            {
                var prefab = valuables[i].Payload as PrefabRef;
                if (prefab != null && prefab.Prefab != null) return prefab;
            }
            return null;
        }

        private static PrefabRef FindPreset(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var run = RunManager.instance;
            if (run == null || run.levels == null) return null;

            foreach (var level in new[] { run.levelCurrent })
            {
                if (level == null || level.ValuablePresets == null) continue;
                foreach (var preset in level.ValuablePresets)
                {
                    if (preset == null) continue;
                    var lists = new List<PrefabRef>[]
                    {
                        preset.tiny, preset.small, preset.medium, preset.big,
                        preset.wide, preset.tall, preset.veryTall
                    };
                    foreach (var list in lists)
                    {
                        if (list == null) continue;
                        foreach (var prefab in list)
                        {
                            if (prefab == null || !prefab.IsValid()) continue;
                            string prefabName = prefab.PrefabName ?? "";
                            // Nine is the length of "Valuable ": "Valuable Vase" also matches the
                            // entry "Vase".
                            string shortName = prefabName.StartsWith("Valuable ") ? prefabName.Substring(9) : prefabName;
                            if (shortName.Equals(name, StringComparison.OrdinalIgnoreCase)
                                || prefabName.Equals(name, StringComparison.OrdinalIgnoreCase))
                                return prefab.Prefab != null ? prefab : null;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The contents' own size along its local axes, from its drawn meshes.
        /// </summary>
        private static UnityEngine.Vector3 OwnSize(UnityEngine.GameObject go,
                                                    UnityEngine.MeshFilter[] meshes)
        {
            var toLocal = go.transform.worldToLocalMatrix;
            var min = UnityEngine.Vector3.positiveInfinity;
            var max = UnityEngine.Vector3.negativeInfinity;
            foreach (var f in meshes)
            {
                if (f == null || f.sharedMesh == null) continue;
                var b = f.sharedMesh.bounds;
                // Maps mesh-local corners into the object's local space, so child transforms count
                // but the object's own rotation and scale do not.
                var filterToLocal = toLocal * f.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    var p = filterToLocal.MultiplyPoint3x4(Corner(b, i));
                    min = UnityEngine.Vector3.Min(min, p);
                    max = UnityEngine.Vector3.Max(max, p);
                }
            }
            // No usable mesh yields a unit cube. Example: one mesh with extents (0.5, 0.1, 0.2)
            // gives a size of (1, 0.2, 0.4).
            return float.IsInfinity(min.x)
                ? UnityEngine.Vector3.one
                : max - min;
        }

        private static Vector3 Corner(Bounds b, int i)
        {
            // Bit 0 picks the x sign, bit 1 y and bit 2 z; i = 5 gives (+x, −y, +z).
            return b.center + Vector3.Scale(b.extents, new Vector3(
                (i & 1) == 0 ? -1f : 1f,
                (i & 2) == 0 ? -1f : 1f,
                (i & 4) == 0 ? -1f : 1f));
        }

        /// <summary>
        /// The cart-local axes that make this vault as flat as it will go (see
        /// CartLayout.FlatAxes). LookRotation puts its FIRST argument on the bed
        /// normal: that is what decides which way the squash points.
        /// </summary>
        internal static UnityEngine.Quaternion LieFlatRotation(UnityEngine.Vector3 ownSize)
        {
            CartLayout.FlatAxes(ownSize.x, ownSize.y, ownSize.z, out int thin, out int fwd);
            // `thin` and `fwd` must differ, or LookRotation gets parallel arguments and has no
            // defined roll.
            var axis = UnityEngine.Vector3.zero; axis[thin] = 1f;
            var planeAxis = UnityEngine.Vector3.zero; planeAxis[fwd] = 1f;
            // The inverse turns the object's local `fwd` axis onto local z and its `thin` axis onto
            // local y. Place then applies the cart's rotation, so `fwd` ends up along the cart's
            // forward and `thin` along the cart's up.
            return UnityEngine.Quaternion.Inverse(
                UnityEngine.Quaternion.LookRotation(planeAxis, axis));
        }

        // ---------------------------------------------------------------
        // Reading a cart off the world (the HUD's cart bar)
        // ---------------------------------------------------------------

        /// <summary>
        /// The cart whose cargo <paramref name="screen"/> reports, found by
        /// searching the carts first and the screen's parents second.
        /// </summary>
        public static PhysGrabCart CartOfScreen(ValueScreen screen)
        {
            if (screen == null) return null;
            foreach (var cart in SceneScan.All<PhysGrabCart>(5f))
                if (cart != null && cart.valueScreen == screen)
                    return cart;
            // A screen not assigned to any cart falls back to the cart it is parented under, if
            // any.
            return screen.GetComponentInParent<PhysGrabCart>();
        }

        /// <summary>
        /// The PHYSICAL part of a cart valuable: colliders and rigidbodies off,
        /// so nothing can push it out of the cart.
        /// </summary>
        private static void PhysicsIsolate(UnityEngine.GameObject go)
        {
            foreach (var c in go.GetComponentsInChildren<UnityEngine.Collider>(true))
                if (c != null) c.enabled = false;
            foreach (var rb in go.GetComponentsInChildren<UnityEngine.Rigidbody>(true))
            {
                if (rb == null) continue;
                // Velocities are cleared while the body is still dynamic; once kinematic, only
                // Place moves it.
                if (!rb.isKinematic)
                {
                    rb.velocity = UnityEngine.Vector3.zero;
                    rb.angularVelocity = UnityEngine.Vector3.zero;
                    rb.isKinematic = true;
                }
                rb.useGravity = false;
                rb.interpolation = UnityEngine.RigidbodyInterpolation.None;
                rb.Sleep();
            }
        }

        /// <summary>
        /// A vault must stay physically dead even when the game's cart rescue,
        /// respawn, or out-of-bounds path yanks its transform back.
        /// </summary>
        private static void MaintainVault(PhysGrabCart cart, int cartId)
        {
            if (!_vaults.TryGetValue(cartId, out var v) || v.Valuable == null) return;
            var obj = v.Valuable.gameObject;
            Place(cart, v);
            PhysicsIsolate(obj);
            SetShown(obj, false);
            if (v.Impact != null)
                v.Impact.indestructibleSpawnTimer = 1f; // never destroy as "out of bounds"
        }

        // ---------------------------------------------------------------
        // Positioning
        // ---------------------------------------------------------------

        /// <summary>
        /// Keeps vaults on their carts between the tick's absorb scans.
        /// </summary>
        public static void FollowCarts()
        {
            if (!Plugin.Ready || !Plugin.CartDimensionEnabled.Value) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return; // Tick does the same

            foreach (var kv in _vaults)
            {
                var v = kv.Value;
                if (v.Cart == null || v.Valuable == null) continue;
                Place(v.Cart, v);
            }
        }

        /// <summary>
        /// Rides along with the cart, HIDDEN INSIDE it: laid flat in the cart's
        /// rotation and placed by <see cref="InsideCart"/>.
        /// </summary>
        private static void Place(PhysGrabCart cart, CartVault v)
        {
            var t = v.Valuable.transform;
            // The rotation must be set before InsideCart, which measures the mesh corners from the
            // vault's current pose.
            t.rotation = cart.transform.rotation * v.LieFlat;
            t.position = InsideCart(cart, v.Valuable.gameObject, v.Meshes);
        }

        /// <summary>
        /// Where the contents go: centred over the bottom of the cargo bed
        /// along the cart's right and forward axes, with its top reaching
        /// <see cref="ReachIntoCargo"/> above that bottom.
        /// </summary>
        private static Vector3 InsideCart(PhysGrabCart cart, GameObject contents, MeshFilter[] meshes)
        {
            var bed = cart.inCart;
            if (bed == null) return cart.transform.position;

            var cartTransform = cart.transform;
            var up = cartTransform.up;
            var right = cartTransform.right;
            var forward = cartTransform.forward;

            // The bed is treated as a unit box scaled by its localScale.
            var halfSize = bed.localScale * 0.5f;
            // The half-height of that box measured along the cart's up. Example: a bed aligned
            // with the cart and scaled (1, 0.6, 1.4) gives 0.3.
            float bedHalfDepth = Mathf.Abs(Vector3.Dot(bed.right, up)) * halfSize.x
                               + Mathf.Abs(Vector3.Dot(bed.up, up)) * halfSize.y
                               + Mathf.Abs(Vector3.Dot(bed.forward, up)) * halfSize.z;

            var origin = contents.transform.position;
            float minRight = float.MaxValue, maxRight = float.MinValue;
            float minForward = float.MaxValue, maxForward = float.MinValue;
            float top = float.MinValue;
            foreach (var f in meshes)
            {
                if (f == null || f.sharedMesh == null) continue;
                var b = f.sharedMesh.bounds;
                var toWorld = f.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Corners are taken relative to the vault's origin, so the sums below are
                    // offsets to cancel.
                    var p = toWorld.MultiplyPoint3x4(Corner(b, i)) - origin;
                    float r = Vector3.Dot(p, right);
                    float fw = Vector3.Dot(p, forward);
                    minRight = Mathf.Min(minRight, r);
                    maxRight = Mathf.Max(maxRight, r);
                    minForward = Mathf.Min(minForward, fw);
                    maxForward = Mathf.Max(maxForward, fw);
                    top = Mathf.Max(top, Vector3.Dot(p, up));
                }
            }

            var bedBottom = bed.position - up * bedHalfDepth;
            // With no meshes, the origin goes straight to the bed bottom.
            if (top == float.MinValue) return bedBottom;
            // Raises the top to ReachIntoCargo above the bed bottom and centres the footprint.
            // Example: with top = 0.2, the origin lands 0.185 below the bed bottom, so only 0.015
            // of the vault reaches into the cargo space.
            return bedBottom
                 + up * (ReachIntoCargo - top)
                 - right * ((minRight + maxRight) * 0.5f)
                 - forward * ((minForward + maxForward) * 0.5f);
        }

        /// <summary>
        /// Mesh filters that are actually rendered; all of them if none are.
        /// </summary>
        private static MeshFilter[] DrawnMeshes(GameObject go)
        {
            var all = go.GetComponentsInChildren<MeshFilter>(true);
            var drawn = all.Where(m => m != null && m.GetComponent<Renderer>() != null).ToArray();
            return drawn.Length == 0 ? all : drawn;
        }

        /// <summary>
        /// Vaults whose cart is gone become ordinary, visible, physical
        /// valuables again.
        /// </summary>
        private static void DropOrphanedVaults()
        {
            // Snapshots the keys because entries are removed during the loop.
            foreach (int cartId in _vaults.Keys.ToList())
            {
                if (_vaults[cartId].Cart != null) continue;
                if (_vaults[cartId].Valuable != null)
                {
                    var go = _vaults[cartId].Valuable.gameObject;
                    foreach (var c in go.GetComponentsInChildren<Collider>(true))
                        if (c != null) c.enabled = true;
                    var rb = go.GetComponent<Rigidbody>();
                    // Only the root rigidbody is made dynamic again.
                    if (rb != null) rb.isKinematic = false;
                    SetShown(go, true);
                    Plugin.Log.LogInfo(string.Format("[LanviVan/CART] Cart {0} is gone — its contents are loose.", cartId));
                }
                // The entry is dropped whether or not its valuable still exists.
                _vaults.Remove(cartId);
            }
        }

        private static void SetShown(GameObject go, bool shown)
        {
            if (go == null) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.enabled != shown) r.enabled = shown;
            foreach (var l in go.GetComponentsInChildren<Light>(true))
                if (l != null && l.enabled != shown) l.enabled = shown;
        }

        // ---------------------------------------------------------------
        // Recognising contents
        // ---------------------------------------------------------------

        internal static bool IsHeldContents(GameObject go)
        {
            if (go == null) return false;
            // Looks through parents first, then children, so a collider or mesh child of a vault
            // also counts.
            var vo = go.GetComponentInParent<ValuableObject>() ?? go.GetComponentInChildren<ValuableObject>(true);
            if (vo != null)
            {
                // The host recognises its own vaults even when they were spawned locally without
                // the tag.
                foreach (var v in _vaults.Values)
                    if (v.Valuable != null && v.Valuable == vo) return true;
            }
            return IsContents(go) || (vo != null && IsContents(vo.gameObject));
        }

        internal static bool IsContents(GameObject go)
        {
            var view = go != null ? go.GetComponent<PhotonView>() : null;
            var data = view != null ? view.InstantiationData : null;
            // A non-string first element never matches.
            return data != null && data.Length != 0 && data[0] as string == ContentsTag;
        }

        /// <summary>
        /// Guests: contents near a cart are hidden and untouchable, contents
        /// away from every cart are shown and solid.
        /// </summary>
        public static void TickGuest()
        {
            // Guests have no vault registry; they go by the tag and by distance to a cart.
            if (!Plugin.Ready || !SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClientOrSingleplayer()) return;

            foreach (var vo in SceneScan.All<ValuableObject>(2f))
            {
                if (vo == null || !IsContents(vo.gameObject)) continue;
                bool inCart = false;
                foreach (var cart in SceneScan.All<PhysGrabCart>(5f))
                {
                    if (cart == null) continue;
                    // 2.25 is 1.5 squared, so "near" means within 1.5 m of the cart's origin,
                    // compared without a square root.
                    if ((cart.transform.position - vo.transform.position).sqrMagnitude < 2.25f)
                    {
                        inCart = true;
                        break;
                    }
                }
                // Colliders follow visibility so hidden contents cannot be grabbed on guests.
                SetShown(vo.gameObject, !inCart);
                foreach (var c in vo.GetComponentsInChildren<Collider>(true))
                    if (c != null) c.enabled = !inCart;
            }
        }

        private static bool ShouldAbsorb(PhysGrabObject pgo)
        {
            return LootFilter.IsLooseCargo(pgo);
        }

        private static void SetValue(ValuableObject vo, float total)
        {
            if (vo == null) return;
            vo.dollarValueOriginal = total;
            vo.dollarValueCurrent = total;
            vo.dollarValueSet = true;
            try
            {
                var view = vo.GetComponent<PhotonView>();
                if (view != null && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient)
                    view.RPC("DollarValueSetRPC", RpcTarget.Others, total);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LanviVan/CART] Value sync failed: " + ex.Message);
            }
        }

        private static void Destroy(PhysGrabObject pgo)
        {
            try
            {
                var view = pgo.GetComponent<PhotonView>();
                // Networked objects are destroyed through Photon so every peer loses them; others
                // are destroyed locally.
                if (view != null && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient)
                    PhotonNetwork.Destroy(view);
                else
                    UnityEngine.Object.Destroy(pgo.gameObject);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LanviVan/CART] Absorb destroy failed: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // Cart readouts
        // ---------------------------------------------------------------

        /// <summary>
        /// Guest view of a cart's banked value: the value of contents objects
        /// within 1.5 m of the cart whose colliders are all off.
        /// </summary>
        public static float GuestBankedFor(PhysGrabCart cart)
        {
            if (cart == null) return 0f;
            float sum = 0f;
            foreach (var vo in SceneScan.All<ValuableObject>(2f))
            {
                if (vo == null || !IsContents(vo.gameObject)) continue;
                // Uses the same 1.5 m radius as TickGuest.
                if ((cart.transform.position - vo.transform.position).sqrMagnitude >= 2.25f)
                    continue;
                bool anyColliderOn = false;
                foreach (var c in vo.GetComponentsInChildren<Collider>(true))
                    if (c != null && c.enabled) { anyColliderOn = true; break; }
                if (!anyColliderOn) sum += vo.dollarValueCurrent;
            }
            return sum;
        }

        /// <summary>
        /// The value banked in this cart's vault; zero without a live vault.
        /// </summary>
        public static float BankedFor(PhysGrabCart cart)
        {
            if (cart == null) return 0f;
            // Keyed by the cart's instance ID, which is the same key Tick uses.
            return _vaults.TryGetValue(cart.GetInstanceID(), out var v) && v.Valuable != null
                ? v.Total : 0f;
        }
    }
}
