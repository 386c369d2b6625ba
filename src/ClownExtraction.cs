/*
 * Spawns a disarmed, pinned, zero-value clown for each activated extraction point and holds the
 * point open until a player grabs it. OnPointActivated picks a spawn pose from the saved offset or
 * a downward floor raycast. Instantiate creates the object: a Photon room object when gameMode is
 * not 0, a local copy otherwise. Register disarms, pins and zeroes the clown and records it in
 * per-point state keyed by the point's PhotonView ID. Tick respawns destroyed clowns, holds or
 * follows the clown, and releases the point once grab and haul allow. ShouldBlockCompletion,
 * OnPointFailed and ForceRelease read or change that same state, and Reset clears it.
 */
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    // -----------------------------------------------------------------------
    // Clown extraction
    //
    // When an extraction point activates, a clown is spawned beside it. The
    // clown is disarmed, pinned in place and worth nothing. While it stands
    // there the point cannot complete.
    //
    // Grabbing the clown releases the point and despawns the clown. If "requires
    // enough" is on, the point must also hold enough haul. A clown that gets
    // destroyed before that is respawned. A failed extraction brings it back.
    // -----------------------------------------------------------------------
    internal static class ClownExtraction
    {
        /// <summary>
        /// Written as the first instantiation-data entry of networked clowns, with the point's view
        /// ID second. RegisterFromTrap adopts only objects whose data starts with this string.
        /// </summary>
        internal const string Marker = "LANVIVAN_CLOWN";

        // The clown spot LanviVan ships with, relative to the extraction point.
        private const float DefaultSpotX = -2.114112f;
        private const float DefaultSpotY = -0.02088949f;
        private const float DefaultSpotZ = 1.469957f;

        /// <summary>
        /// Per-point record. LastPos and LastRot are the pose used for respawns and lock-in-place.
        /// RespawnAt is 0 when no respawn is pending; otherwise it is the Time.time at which to
        /// spawn. NextReport throttles the status log. Released stays true until OnPointFailed
        /// clears it.
        /// </summary>
        private sealed class ClownState
        {
            public int PointViewId;
            public ExtractionPoint Point;
            public GameObject ClownGo;
            public PhysGrabObject Pgo;
            public Rigidbody Rb;
            /// <summary>
            /// Grab state from the previous Tick, so pinning and unpinning happen only on the
            /// change between grabbed and not grabbed.
            /// </summary>
            public bool WasGrabbed;
            public bool Released;
            public Vector3 LastPos;
            public Quaternion LastRot;
            public float RespawnAt;
            public float NextReport;
        }

        /// <summary>
        /// Keyed by the extraction point's PhotonView ViewID. Register uses -1 when network data
        /// carries no int ID, so such clowns share that single entry.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, ClownState> _byPoint = new System.Collections.Generic.Dictionary<int, ClownState>();
        /// <summary>
        /// Traps switched off by Disarm, reported by IsDisarmed. Entries are removed only by Reset.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<ClownTrap> _disarmed = new System.Collections.Generic.HashSet<ClownTrap>();

        private static bool Enabled
        {
            // OnPointActivated, ShouldBlockCompletion, Tick and OnPointFailed do nothing while
            // this is false.
            get { return Plugin.Ready && Plugin.ClownExtractionEnabled.Value; }
        }

        public static void OnPointActivated(ExtractionPoint ep)
        {
            if (!Enabled || ep == null || ep.isShop) return;
            // Only the host or a single-player game spawns clowns. Other clients pick them up
            // through RegisterFromTrap.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (ep.photonView == null) return;

            int pointId = ep.photonView.ViewID;
            // A point that already has state, for instance after a failure or respawn, is not
            // given a second clown.
            if (_byPoint.ContainsKey(pointId)) return;

            // Checked before any state is recorded. A missing prefab therefore leaves no entry
            // with a Point that Tick would keep trying to respawn.
            if (SpawnCatalog.TryGetClownPrefab(out _) == null)
            {
                Plugin.Log.LogWarning("[LanviVan] Clown finish: no clown prefab found in the item/valuable pools.");
                return;
            }

            // Recorded before Instantiate, so that Instantiate and Register find this entry with
            // Point already set and store the spawn pose in it.
            _byPoint[pointId] = new ClownState { PointViewId = pointId, Point = ep };

            // The stored euler angles are applied in both modes. The extra yaw is added only when
            // no spot is saved.
            Quaternion rot = ep.transform.rotation * Quaternion.Euler(SavedEuler);
            if (!Plugin.ClownSpotSaved.Value)
                rot *= Quaternion.Euler(0f, Plugin.ClownYawOffset.Value, 0f);

            Vector3 pos;
            string anchor;
            if (Plugin.ClownSpotSaved.Value)
            {
                // TransformPoint turns the point-local offset into world space, so the spot
                // follows the point's position and facing. For example, offset (0,0,1) lands one
                // unit along the point's forward at unit scale.
                pos = ep.transform.TransformPoint(SavedOffset);
                anchor = "saved";
            }
            else
            {
                // Starts one unit above the safety spawn, or above the point itself, so the ray
                // begins above the floor it should hit.
                Vector3 origin = (ep.safetySpawn != null ? ep.safetySpawn.position : ep.transform.position) + Vector3.up * 1f;
                RaycastHit hit;
                // Every layer except Ignore Raycast.
                if (Physics.Raycast(origin, Vector3.down, out hit, 12f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                {
                    // Lifts the clown 0.3 above the hit so it does not spawn inside the floor. A
                    // hit at y=2.0 gives y=2.3.
                    pos = hit.point + Vector3.up * 0.3f;
                    anchor = "floor";
                }
                else
                {
                    // With no floor within 12 units, the clown spawns at the raised origin itself.
                    pos = origin;
                    anchor = "device-fallback";
                }
            }

            GameObject clown = Instantiate(pointId, pos, rot);
            Plugin.Log.LogInfo(string.Format("[LanviVan] Clown finish: spawned '{0}' at {1} (anchor={2}) for point {3}.",
                clown != null ? clown.name : "null", pos, anchor, pointId));
        }

        /// <summary>
        /// Shared by first spawn, Tick respawn and failure restore. On the Photon path, the clown
        /// is created from the prefab path as a room object carrying Marker and the point ID, so
        /// other clients can register it.
        /// </summary>
        private static GameObject Instantiate(int pointId, Vector3 pos, Quaternion rot)
        {
            string prefabPath;
            GameObject prefab = SpawnCatalog.TryGetClownPrefab(out prefabPath);
            if (prefab == null) return null;

            GameObject clown;
            if (GameManager.instance != null && GameManager.instance.gameMode != 0)
                clown = PhotonNetwork.InstantiateRoomObject(prefabPath, pos, rot, 0, new object[] { Marker, pointId });
            else
                clown = Object.Instantiate(prefab, pos, rot);

            // Registered immediately on the spawning side. The marker data serves the receiving
            // clients.
            Register(clown, pointId);

            ClownState st;
            // Records the requested spawn pose as the pose that later respawns and locked mode
            // return to.
            if (_byPoint.TryGetValue(pointId, out st))
            {
                st.LastPos = pos;
                st.LastRot = rot;
            }
            return clown;
        }

        // Called for clowns that arrive over the network; only those spawned by
        // this mod carry the marker in their instantiation data.
        public static void RegisterFromTrap(ClownTrap trap)
        {
            if (trap == null) return;

            PhotonView pv = trap.GetComponent<PhotonView>();
            object[] data = pv != null ? pv.InstantiationData : null;
            // Needs at least two entries with Marker first. Anything else is an ordinary clown and
            // is left alone.
            if (data == null || data.Length < 2 || (data[0] as string) != Marker) return;

            // A non-int ID becomes -1. Register keys the clown under -1 but never looks up a point
            // for it.
            int pointViewId = data[1] is int id ? id : -1;
            Register(trap.gameObject, pointViewId);
        }

        /// <summary>
        /// Applies the disarm, pin and zero-value steps, then creates or updates the point's state.
        /// Components are searched on the root first, then in children including inactive ones.
        /// </summary>
        private static void Register(GameObject clownGo, int pointViewId)
        {
            if (clownGo == null) return;

            ClownTrap trap = clownGo.GetComponentInChildren<ClownTrap>(true);
            PhysGrabObject pgo = clownGo.GetComponent<PhysGrabObject>() ?? clownGo.GetComponentInChildren<PhysGrabObject>(true);
            Rigidbody rb = clownGo.GetComponent<Rigidbody>() ?? clownGo.GetComponentInChildren<Rigidbody>(true);

            Disarm(trap);
            Pin(rb);
            ZeroValue(clownGo);

            ClownState st;
            if (!_byPoint.TryGetValue(pointViewId, out st))
            {
                st = new ClownState { PointViewId = pointViewId };
                _byPoint[pointViewId] = st;
            }
            st.ClownGo = clownGo;
            st.Pgo = pgo;
            st.Rb = rb;
            // A zero pose means none has been recorded yet, because Instantiate writes it only
            // after this runs. In that case the object's current transform seeds it.
            if (st.LastPos == Vector3.zero)
            {
                st.LastPos = clownGo.transform.position;
                st.LastRot = clownGo.transform.rotation;
            }
            // Clients registering from network data have no ExtractionPoint reference, so it is
            // looked up by view ID. A negative ID skips the lookup.
            if (st.Point == null && pointViewId >= 0)
            {
                PhotonView pointView = PhotonView.Find(pointViewId);
                if (pointView != null)
                    st.Point = pointView.GetComponent<ExtractionPoint>();
            }
        }

        /// <summary>
        /// Marks the trap as triggered and inactive and disables the component, which stops Unity
        /// calling its Update. Membership in the set is what IsDisarmed reports.
        /// </summary>
        private static void Disarm(ClownTrap trap)
        {
            if (trap == null) return;
            _disarmed.Add(trap);
            trap.trapActive = false;
            trap.trapTriggered = true;
            trap.enabled = false;
        }

        /// <summary>
        /// FreezeAll locks every position and rotation axis, holding the clown still until it is
        /// unpinned.
        /// </summary>
        private static void Pin(Rigidbody rb)
        {
            if (rb != null)
                rb.constraints = RigidbodyConstraints.FreezeAll;
        }

        private static void Unpin(Rigidbody rb)
        {
            if (rb != null)
                rb.constraints = RigidbodyConstraints.None;
        }

        /// <summary>
        /// Zeroes the override, original and current values and flags the value as set. The RPC
        /// sends 0 to other clients only when this machine is the multiplayer master. RPC errors
        /// are logged rather than thrown.
        /// </summary>
        private static void ZeroValue(GameObject go)
        {
            ValuableObject valuable = go.GetComponent<ValuableObject>() ?? go.GetComponentInChildren<ValuableObject>(true);
            if (valuable == null) return;

            valuable.dollarValueOverride = 0;
            valuable.dollarValueOriginal = 0f;
            valuable.dollarValueCurrent = 0f;
            valuable.dollarValueSet = true;
            try
            {
                PhotonView pv = valuable.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient)
                    pv.RPC("DollarValueSetRPC", RpcTarget.Others, 0f);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[LanviVan] Clown value zero-sync failed: " + ex.Message);
            }
        }

        public static bool IsDisarmed(ClownTrap trap)
        {
            return trap != null && _disarmed.Contains(trap);
        }

        internal static Vector3 SavedOffset
        {
            get { return new Vector3(Plugin.ClownSpotX.Value, Plugin.ClownSpotY.Value, Plugin.ClownSpotZ.Value); }
        }

        internal static Vector3 SavedEuler
        {
            get { return new Vector3(Plugin.ClownSpotRotX.Value, Plugin.ClownSpotRotY.Value, Plugin.ClownSpotRotZ.Value); }
        }

        /// <summary>
        /// Uses the first live clown with a known point, in dictionary enumeration order, and
        /// reports its point-local position and straight-line distance. If none qualifies, the
        /// outputs stay zero and the result is false.
        /// </summary>
        public static bool TryGetCurrentOffset(out Vector3 local, out float distance)
        {
            local = Vector3.zero;
            distance = 0f;
            foreach (ClownState st in _byPoint.Values)
            {
                if (st.ClownGo == null || st.Point == null) continue;
                Vector3 clownPos = st.ClownGo.transform.position;
                local = st.Point.transform.InverseTransformPoint(clownPos);
                distance = Vector3.Distance(clownPos, st.Point.transform.position);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores the first live clown's pose relative to its point, so later clowns at any point
        /// spawn at the same relative spot. Rotation is made relative with the inverse of the
        /// point's rotation. OnPointActivated reverses this with ep.transform.rotation *
        /// Euler(saved).
        /// </summary>
        public static void SaveCurrentSpot()
        {
            ClownState current = null;
            foreach (ClownState st in _byPoint.Values)
            {
                if (st.ClownGo != null && st.Point != null)
                {
                    current = st;
                    break;
                }
            }
            if (current == null)
            {
                DevActions.Notify("No clown out right now — activate an extraction first.");
                return;
            }

            Transform point = current.Point.transform;
            Vector3 offset = point.InverseTransformPoint(current.ClownGo.transform.position);
            Vector3 euler = (Quaternion.Inverse(point.rotation) * current.ClownGo.transform.rotation).eulerAngles;

            Plugin.ClownSpotX.Value = offset.x;
            Plugin.ClownSpotY.Value = offset.y;
            Plugin.ClownSpotZ.Value = offset.z;
            Plugin.ClownSpotRotX.Value = euler.x;
            Plugin.ClownSpotRotY.Value = euler.y;
            Plugin.ClownSpotRotZ.Value = euler.z;
            // Setting this flag switches OnPointActivated from raycast placement to this offset
            // and drops the yaw offset.
            Plugin.ClownSpotSaved.Value = true;

            DevActions.Notify(string.Format("Saved clown spot ({0:0.00}, {1:0.00}, {2:0.00}) ", offset.x, offset.y, offset.z)
                + string.Format("facing {0:0}° — future clowns spawn here.", euler.y));
            Plugin.Log.LogInfo(string.Format("[LanviVan] Clown spot saved: pos {0}, euler {1}", offset, euler));
        }

        /// <summary>
        /// Decides only once per config, because the applied flag is set first. A saved spot with a
        /// non-zero offset is kept. A saved spot at exactly (0,0,0) counts as unsaved and is
        /// replaced.
        /// </summary>
        internal static void AdoptDefaultSpot()
        {
            if (Plugin.ClownDefaultApplied.Value) return;
            Plugin.ClownDefaultApplied.Value = true;

            if (Plugin.ClownSpotSaved.Value
                && (Plugin.ClownSpotX.Value != 0f || Plugin.ClownSpotY.Value != 0f || Plugin.ClownSpotZ.Value != 0f))
            {
                Plugin.Log.LogInfo("[LanviVan] Keeping your saved clown spot; the shipped one is not applied.");
                return;
            }

            ApplyDefaultSpot();
            Plugin.Log.LogInfo("[LanviVan] Using the clown spot LanviVan ships with. Save your own from the menu to replace it, or clear it for automatic placement.");
        }

        public static void UseDefaultSpot()
        {
            // Proceeds only when DevActions.Allowed(true) passes.
            if (!DevActions.Allowed(true)) return;
            ApplyDefaultSpot();
            DevActions.Notify("Clown spot back to the default.");
        }

        /// <summary>
        /// Also zeroes the saved rotation, so the default faces the same way as the point.
        /// </summary>
        private static void ApplyDefaultSpot()
        {
            Plugin.ClownSpotX.Value = DefaultSpotX;
            Plugin.ClownSpotY.Value = DefaultSpotY;
            Plugin.ClownSpotZ.Value = DefaultSpotZ;
            Plugin.ClownSpotRotX.Value = 0f;
            Plugin.ClownSpotRotY.Value = 0f;
            Plugin.ClownSpotRotZ.Value = 0f;
            Plugin.ClownSpotSaved.Value = true;
        }

        public static string SpotSummary
        {
            get
            {
                if (!Plugin.ClownSpotSaved.Value)
                    return SoloShared.Loc.T("placed automatically");
                // IsDefaultSpot compares position only, so a default offset with a custom rotation
                // still reads as the default spot.
                if (IsDefaultSpot)
                    return SoloShared.Loc.T("the default spot");
                return SoloShared.Loc.F("your spot ({0}, {1}, {2})",
                    Plugin.ClownSpotX.Value.ToString("0.00"),
                    Plugin.ClownSpotY.Value.ToString("0.00"),
                    Plugin.ClownSpotZ.Value.ToString("0.00"));
            }
        }

        public static bool IsDefaultSpot
        {
            get
            {
                return Mathf.Approximately(Plugin.ClownSpotX.Value, DefaultSpotX)
                    && Mathf.Approximately(Plugin.ClownSpotY.Value, DefaultSpotY)
                    && Mathf.Approximately(Plugin.ClownSpotZ.Value, DefaultSpotZ);
            }
        }

        public static void ClearSavedSpot()
        {
            // Only the flag is cleared. The offsets and angles remain in config, and SavedEuler
            // still applies those angles in auto mode.
            Plugin.ClownSpotSaved.Value = false;
            DevActions.Notify("Cleared saved clown spot — back to auto-placement.");
        }

        // The point may not complete while its clown is still out and not released.
        public static bool ShouldBlockCompletion(ExtractionPoint ep)
        {
            if (!Enabled || ep == null || ep.photonView == null) return false;

            ClownState st;
            // Points without state, released points and points whose clown is currently destroyed
            // do not block. While a respawn is pending, the point can complete.
            if (!_byPoint.TryGetValue(ep.photonView.ViewID, out st)) return false;
            if (st.Released) return false;
            return st.ClownGo != null;
        }

        /// <summary>
        /// For each point: a missing clown is respawned on the host after 1.5 seconds. A live clown
        /// is either held at its last pose (locked mode) or unpinned while grabbed and re-pinned on
        /// release. Finally, the host releases the point once it is grabbed and haul allows.
        /// </summary>
        public static void Tick()
        {
            if (!Enabled || _byPoint.Count == 0) return;

            RoundDirector director = RoundDirector.instance;
            bool isHost = SemiFunc.IsMasterClientOrSingleplayer();

            foreach (ClownState st in _byPoint.Values)
            {
                if (st.ClownGo == null)
                {
                    // Destroyed before release: bring it back after a short delay.
                    if (st.Released || !isHost || st.Point == null) continue;
                    // The first pass after the clown disappears only schedules the respawn. For
                    // example, a clown destroyed at time 10.0 returns on the first Tick at or
                    // after 11.5.
                    if (st.RespawnAt <= 0f)
                    {
                        st.RespawnAt = Time.time + 1.5f;
                        Plugin.Log.LogInfo(string.Format("[LanviVan] Clown for point {0} was destroyed — respawning.", st.PointViewId));
                    }
                    else if (Time.time >= st.RespawnAt)
                    {
                        st.RespawnAt = 0f;
                        // Cleared so the new clown starts as not grabbed.
                        st.WasGrabbed = false;
                        Instantiate(st.PointViewId, st.LastPos, st.LastRot);
                    }
                    continue;
                }

                if (st.Pgo == null) continue;

                // Any one of the three grab indicators counts as grabbed.
                bool grabbed = st.Pgo.grabbed || st.Pgo.grabbedLocal
                    || (st.Pgo.playerGrabbing != null && st.Pgo.playerGrabbing.Count > 0);

                if (Plugin.ClownLocked.Value)
                {
                    Pin(st.Rb);
                    if (isHost)
                        st.ClownGo.transform.SetPositionAndRotation(st.LastPos, st.LastRot);
                    st.WasGrabbed = grabbed;
                }
                else
                {
                    // The pose is tracked only while the clown is free, so respawns use its last
                    // resting place rather than a mid-carry position.
                    if (!grabbed)
                    {
                        st.LastPos = st.ClownGo.transform.position;
                        st.LastRot = st.ClownGo.transform.rotation;
                    }
                    if (grabbed && !st.WasGrabbed)
                        Unpin(st.Rb);
                    else if (!grabbed && st.WasGrabbed)
                        Pin(st.Rb);
                    st.WasGrabbed = grabbed;
                }

                // Release logic runs only on the host and stops once the point is released.
                if (!isHost || st.Released || st.Point == null || director == null) continue;

                if (Time.time >= st.NextReport)
                {
                    // Logs the status at most every 5 seconds per point.
                    st.NextReport = Time.time + 5f;
                    Plugin.Log.LogInfo(string.Format("[LanviVan] Extraction {0} held by its clown: ", st.PointViewId)
                        + string.Format("grabbed={0} haul={1}/{2} ", grabbed, st.Point.haulCurrent, st.Point.haulGoal)
                        + string.Format("goalFetched={0} ", st.Point.haulGoalFetched)
                        + string.Format("requiresEnough={0}", Plugin.ClownRequiresEnough.Value));
                }

                if (!grabbed) continue;

                ExtractionPoint point = st.Point;
                // With requires-enough off, any grab releases the point. With it on, the goal must
                // be fetched, positive and met. For example, haul 800 of 1000 keeps the point
                // held, while 1000 of 1000 releases it.
                if (!Plugin.ClownRequiresEnough.Value
                    || (point.haulGoalFetched && point.haulGoal > 0 && point.haulCurrent >= point.haulGoal))
                {
                    // Set before the despawn and state change. ShouldBlockCompletion then already
                    // returns false when Extracting begins, and Tick skips respawning the now-null
                    // clown.
                    st.Released = true;
                    DespawnClown(st);
                    point.StateSet(ExtractionPoint.State.Extracting);
                    Plugin.Log.LogInfo("[LanviVan] Clown grabbed with enough value "
                        + string.Format("({0}/{1}) — finishing extraction {2}.", point.haulCurrent, point.haulGoal, st.PointViewId));
                }
            }
        }

        /// <summary>
        /// Clears Released so Tick resumes respawn and release checks. If the clown is gone, it is
        /// respawned at once at the last pose; a clown still present is left where it is.
        /// </summary>
        public static void OnPointFailed(ExtractionPoint ep)
        {
            if (!Enabled || ep == null || ep.photonView == null) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            ClownState st;
            if (!_byPoint.TryGetValue(ep.photonView.ViewID, out st)) return;

            st.Released = false;
            st.WasGrabbed = false;
            if (st.ClownGo == null)
            {
                st.RespawnAt = 0f;
                Instantiate(st.PointViewId, st.LastPos, st.LastRot);
                Plugin.Log.LogInfo(string.Format("[LanviVan] Extraction {0} failed — clown restored.", st.PointViewId));
            }
        }

        /// <summary>
        /// On the Photon path, only the master client network-destroys the clown; others destroy it
        /// locally. References are cleared even if destroying throws, so the state reads as having
        /// no clown.
        /// </summary>
        private static void DespawnClown(ClownState st)
        {
            if (st == null || st.ClownGo == null) return;
            try
            {
                if (GameManager.instance != null && GameManager.instance.gameMode != 0)
                {
                    PhotonView pv = st.ClownGo.GetComponent<PhotonView>();
                    if (pv != null && PhotonNetwork.IsMasterClient)
                        PhotonNetwork.Destroy(pv);
                    else
                        Object.Destroy(st.ClownGo);
                }
                else
                {
                    Object.Destroy(st.ClownGo);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[LanviVan] Clown despawn failed: " + ex.Message);
            }
            st.ClownGo = null;
            st.Rb = null;
            st.Pgo = null;
        }

        /// <summary>
        /// Releases without checking Enabled, host role, grab or haul. A point that is already
        /// released is left untouched.
        /// </summary>
        public static void ForceRelease(ExtractionPoint ep)
        {
            if (ep == null || ep.photonView == null) return;

            ClownState st;
            if (_byPoint.TryGetValue(ep.photonView.ViewID, out st) && !st.Released)
            {
                st.Released = true;
                DespawnClown(st);
            }
        }

        /// <summary>
        /// Drops all per-point state and disarm records. Clown objects are not destroyed here.
        /// </summary>
        public static void Reset()
        {
            _byPoint.Clear();
            _disarmed.Clear();
        }
    }
}
