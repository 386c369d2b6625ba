/*
 * Keeps spawns working when Photon's view-ID ranges fill up. Instantiate serves the mod's own
 * spawns: ViewIdBudget weighs the free IDs of the room pool (owner 0) against the host's own pool,
 * then Instantiate spawns from the chosen pool or refuses. OverflowPatch intercepts the game's own
 * room-object spawns and turns them into host-owned spawns when the room range is nearly full.
 * View counts per prefab are cached for the whole session. Free IDs are recounted from every live
 * PhotonView on each call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using LanviVan.Rules;

namespace LanviVan
{
    internal static class NetSpawn
    {
        /// <summary>
        /// These counters only ever grow. They count refused mod spawns, mod spawns from the host
        /// pool, game spawns moved to the host pool and game spawns that had no IDs left.
        /// </summary>
        internal static int Refused;
        internal static int HostPoolSpawns;
        internal static int GameOverflows, GameFailures;
        /// <summary>
        /// Real-time threshold that keeps the on-screen warning to at most one every 15 seconds.
        /// </summary>
        private static float _nextGameNotice;

        /// <summary>
        /// Keyed by the prefab object and never cleared.
        /// </summary>
        private static readonly Dictionary<GameObject, int> _views = new Dictionary<GameObject, int>();
        /// <summary>
        /// Reused on every FreeIds call so that the live ID list isn't reallocated each time.
        /// </summary>
        private static readonly List<int> _ids = new List<int>(1024);

        /// <summary>
        /// Photon views one instance of the prefab brings (at least one), cached per prefab.
        /// </summary>
        internal static int ViewsIn(GameObject prefab)
        {
            if (prefab == null) return 1;
            if (!_views.TryGetValue(prefab, out int n))
            {
                // Inactive children are counted too, and a prefab without any PhotonView still
                // counts as one view.
                n = Math.Max(1, prefab.GetComponentsInChildren<PhotonView>(true).Length);
                _views[prefab] = n;
            }
            return n;
        }

        /// <summary>
        /// Free view ids in an owner's pool, counted from the views that are live right now.
        /// </summary>
        internal static int FreeIds(int owner)
        {
            _ids.Clear();
            foreach (var v in PhotonNetwork.PhotonViewCollection)
                if (v != null) _ids.Add(v.ViewID);
            return ViewIdBudget.Free(_ids, owner, PhotonNetwork.MAX_VIEW_IDS);
        }

        /// <summary>
        /// -1 when there is no local player. Every caller then treats the host pool as unavailable.
        /// </summary>
        private static int HostOwner => PhotonNetwork.LocalPlayer != null
            ? PhotonNetwork.LocalPlayer.ActorNumber : -1;

        internal static int Capacity(GameObject prefab, bool hostPool) =>
            ViewIdBudget.Capacity(FreeIds(0), HostOwner > 0 ? FreeIds(HostOwner) : 0,
                                  ViewsIn(prefab), hostPool && HostOwner > 0);

        /// <summary>
        /// Spawns as a room object or from the host's own ids, whichever pool the budget picks.
        /// Returns null and counts a refusal when neither pool can take it.
        /// </summary>
        internal static GameObject Instantiate(string resourcePath, GameObject prefab,
                                               Vector3 pos, Quaternion rot, bool hostPool = false,
                                               object[] data = null)
        {
            int owner = HostOwner;
            // The host pool is offered only when the caller asked for it and the local actor
            // number is positive.
            var choice = ViewIdBudget.Choose(FreeIds(0), owner > 0 ? FreeIds(owner) : 0,
                                             ViewsIn(prefab), hostPool && owner > 0);
            try
            {
                switch (choice)
                {
                    case ViewIdBudget.Pool.Room:
                        return PhotonNetwork.InstantiateRoomObject(resourcePath, pos, rot, 0, data);
                    case ViewIdBudget.Pool.Host:
                        var o = PhotonNetwork.Instantiate(resourcePath, pos, rot, 0, data);
                        HostPoolSpawns++;
                        return o;
                }
            }
            catch (Exception e) when (e.Message.Contains("AllocateViewID"))
            {
                Plugin.Log.LogWarning($"[LanviVan] Spawn refused by Photon although {choice} looked free: {e.Message}");
            }
            // This line is reached when the budget picked neither pool or when Photon refused the
            // allocation.
            Refused++;
            return null;
        }

        // View counts of the game's own spawns, per prefab name. The prefab is looked up in the
        // game's multiplayer pool first, then in Resources.
        private static readonly Dictionary<string, int> _viewsByName = new Dictionary<string, int>();

        private static int ViewsByName(string prefabName)
        {
            // 4 is the fallback for an empty name or one that doesn't resolve. The fallback isn't
            // cached, so the lookup is retried next time.
            if (string.IsNullOrEmpty(prefabName)) return 4;
            if (_viewsByName.TryGetValue(prefabName, out int n)) return n;
            GameObject prefab = null;
            var pool = RunManager.instance != null ? RunManager.instance.multiplayerPool : null;
            pool?.ResourceCache.TryGetValue(prefabName, out prefab);
            // Paths under AssetBundles/ aren't tried through Resources.Load.
            if (prefab == null && !prefabName.StartsWith("AssetBundles/"))
                prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null) return 4;   // unknown here: the overflow needs a name that resolves
            n = ViewsIn(prefab);
            _viewsByName[prefabName] = n;
            return n;
        }

        [HarmonyPatch]
        internal static class OverflowPatch
        {
            /// <summary>
            /// The overload is chosen by its exact parameter types.
            /// </summary>
            static System.Reflection.MethodBase TargetMethod() =>
                AccessTools.Method(typeof(PhotonNetwork), nameof(PhotonNetwork.NetworkInstantiate),
                                   new[] { typeof(InstantiateParameters), typeof(bool), typeof(bool) });

            /// <param name="roomObject">Set to false when the room's ids are full but the host's own
            /// pool can take the spawn.</param>
            static void Prefix(InstantiateParameters parameters, ref bool roomObject,
                               bool instantiateEvent)
            {
                try
                {
                    // Only room-object spawns that the local master client starts itself are
                    // considered. Spawns arriving through an instantiate event are not.
                    if (!roomObject || instantiateEvent) return;
                    if (!PhotonNetwork.IsMasterClient) return;
                    var creator = parameters.creator;
                    if (creator == null || !creator.IsLocal) return;
                    int want = ViewsByName(parameters.prefabName);
                    const int reserve = 1;
                    // Fast path: with a limit of 1000 and a reserve of 1, nothing happens while
                    // ViewCount + want stays below 999.
                    if (PhotonNetwork.ViewCount + want < PhotonNetwork.MAX_VIEW_IDS - reserve) return;
                    int owner = PhotonNetwork.LocalPlayer.ActorNumber;
                    if (ViewIdBudget.GameOverflow(FreeIds(0), FreeIds(owner), want,
                                                  Plugin.SpawnUseHostPool.Value,
                                                  out bool room))
                    {
                        // Clearing the ref flag makes Photon allocate the IDs from the host's own
                        // range.
                        roomObject = false;
                        // The post-increment logs on the 1st, 51st, 101st overflow and so on.
                        if (GameOverflows++ % 50 == 0)
                            Plugin.Log.LogInfo(
                                $"[LanviVan] Room network IDs are full: '{parameters.prefabName}' " +
                                $"spawned from the host's own IDs ({GameOverflows} so far).");
                    }
                    else if (!room)
                    {
                        // When GameOverflow returns false but room is true, nothing is done and
                        // the spawn stays a room object.
                        GameFailures++;
                        Plugin.Log.LogWarning(
                            $"[LanviVan] '{parameters.prefabName}' can't spawn: no network IDs left " +
                            $"(UseHostPool={Plugin.SpawnUseHostPool.Value}, {GameFailures} so far).");
                        if (Time.realtimeSinceStartup >= _nextGameNotice)
                        {
                            _nextGameNotice = Time.realtimeSinceStartup + 15f;
                            DevActions.Notify(Plugin.SpawnUseHostPool.Value
                                ? "Something the game spawned (an orb or an item) didn't appear: every " +
                                  "network ID is in use. Kill or clear some spawned enemies."
                                : "Something the game spawned (an orb or an item) didn't appear: every " +
                                  "network ID is in use. Turn on Double the limit in the Spawn tab, or kill " +
                                  "or clear some spawned enemies.");
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[LanviVan] Network ID check skipped: {e.Message}"); }
            }
        }
    }
}
