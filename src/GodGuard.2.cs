using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// The two things that ruin a protected player's run: being allowed to die and falling out
    /// of the world.
    ///
    /// Godmode stops the *killing*, not the *downing*, so any protected player who is disabled
    /// or dead is raised again. One who drops below the void depth is put back on the last safe
    /// ground he stood on.
    /// </summary>
    internal static class GodGuard
    {
        /// <summary>
        /// Heals are paced at 0.2 s and rescues at 0.25 s, each on its own timer.
        /// </summary>
        private static float _nextHeal;
        private static float _nextRescue;

        public static void Tick()
        {
            if (!Plugin.Ready || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (DevActions.ProtectedPlayers.Count == 0) return;

            // The rescue runs before the heal pass so a safe spot recorded this frame is already
            // there when Raise moves a head onto it.
            RescueFromTheVoid();
            TopUp();
        }

        private static void TopUp()
        {
            if (!Plugin.GodFullHealth.Value || Time.time < _nextHeal)
                return;
            _nextHeal = Time.time + 0.2f;

            foreach (var p in SemiFunc.PlayerGetAll())
            {
                if (p == null || !DevActions.IsPlayerGod(p)) continue;
                if (p.isDisabled || p.deadSet)
                {
                    if (Plugin.GodAutoRevive.Value) Raise(p);
                }
                else
                {
                    var h = p.playerHealth;
                    if (h == null || h.health >= h.maxHealth) continue;
                    try
                    {
                        // Heal acts on the local avatar, while a remote player's health goes
                        // through HealOther.
                        if (p.isLocal || !SemiFunc.IsMultiplayer())
                            h.Heal(h.maxHealth, true);
                        else
                            h.HealOther(h.maxHealth, true);
                    }
                    catch { }
                }
            }
        }

        private static void RescueFromTheVoid()
        {
            if (!Plugin.GodVoidRescue.Value || Time.time < _nextRescue) return;
            _nextRescue = Time.time + 0.25f;
            var voidY = Plugin.GodVoidDepth.Value;

            foreach (var p in SemiFunc.PlayerGetAll())
            {
                if (p == null || !DevActions.IsPlayerGod(p)) continue;
                string sid = SemiFunc.PlayerGetSteamID(p);
                if (string.IsNullOrEmpty(sid)) continue;

                var y = p.transform.position.y;
                // He counts as on solid ground only while his navmesh position is fresh (timer
                // under 0.5 s) and he is above the void depth. That fresh position becomes his
                // safe spot.
                bool standingOnSolid = p.LastNavMeshPositionTimer < 0.5f && y > voidY;
                if (standingOnSolid) { _safe[sid] = p.LastNavmeshPosition; continue; }
                // Above the void depth but off the navmesh, as in mid-jump, nothing is done and
                // the old safe spot stays.
                if (y > voidY) continue;

                // Last safe ground first, then the truck, and only then where he is.
                Vector3 dest;
                if (_safe.TryGetValue(sid, out var safeNav))
                    dest = safeNav;
                else if (TruckSafetySpawnPoint.instance != null)
                    dest = TruckSafetySpawnPoint.instance.transform.position;
                else
                    dest = p.transform.position;

                // Lifted 0.5 above the spot so he lands on it rather than inside it.
                if (Teleport(p, dest + Vector3.up * 0.5f))
                {
                    Plugin.Log.LogInfo("[LanviVan] Caught " + SemiFunc.PlayerGetName(p) +
                        " falling out of the world — godmode.");
                }
            }
        }

        /// <summary>
        /// Host teleport: moves a tumbling body's grab object along, then respawns the avatar at
        /// the spot through <c>SpawnRPC</c> on every client.
        /// </summary>
        private static bool Teleport(PlayerAvatar target, Vector3 where)
        {
            try
            {
                // A tumbling player's body is its own physics object. It is moved first and
                // stopped so it doesn't carry its fall speed to the new spot.
                if (target.isTumbling && target.tumble != null && target.tumble.physGrabObject != null)
                {
                    var body = target.tumble.physGrabObject;
                    body.Teleport(where, target.tumble.transform.rotation);
                    if (body.rb != null)
                    {
                        body.rb.velocity = Vector3.zero;
                        body.rb.angularVelocity = Vector3.zero;
                    }
                }

                // Singleplayer calls the RPC method directly with an empty message info.
                // Multiplayer sends it to all, the host included. With no photon view nothing can
                // be sent, so the rescue reports failure without logging.
                if (!SemiFunc.IsMultiplayer())
                    target.SpawnRPC(where, target.transform.rotation, default(PhotonMessageInfo));
                else if (target.photonView != null)
                    target.photonView.RPC("SpawnRPC", RpcTarget.All, where, target.transform.rotation);
                else
                    return false;
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[LanviVan] Void rescue failed: " + ex.Message);
                return false;
            }
        }

        private static void Raise(PlayerAvatar p)
        {
            // Players that PlayerPunish is looping are left down.
            if (PlayerPunish.IsLooping(p))
                return;
            try
            {
                var head = p.playerDeathHead;
                var headBody = head != null ? head.physGrabObject : null;
                string sid = SemiFunc.PlayerGetSteamID(p);
                // Put the head on safe ground first so he doesn't come back in the void.
                if (headBody != null && !string.IsNullOrEmpty(sid) && _safe.TryGetValue(sid, out var spot))
                    headBody.Teleport(spot + Vector3.up * 0.4f, headBody.transform.rotation);
                // Revive runs whether or not a safe spot was known. Without one the head stays
                // where it lies.
                p.Revive(false);
            }
            catch { }
        }

        /// <summary>
        /// Safe spots are keyed by Steam ID, so they outlive a respawned avatar, and are removed
        /// only here.
        /// </summary>
        public static void Forget() => _safe.Clear();

        private static readonly Dictionary<string, Vector3> _safe = new Dictionary<string, Vector3>();
    }
}
