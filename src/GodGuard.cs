/*
 * Keeps the players that DevActions marks as god alive, but only on the master client or in single
 * player. Tick runs each frame and skips all work when no one is protected. It first runs the void
 * rescue, at most every 0.25 s, and then the health top-up, at most every 0.2 s. While a god
 * player stands above the configured depth, the rescue pass records their last navmesh point by
 * Steam ID. Once they drop below it, it teleports them back to that point. The top-up heals living
 * god players to full and can revive dead ones at the same remembered point.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LanviVan;

internal static class GodGuard
{
    /// <summary>
    /// Time.time deadlines for the two throttled passes; both start at zero, so the first Tick
    /// after load runs both passes.
    /// </summary>
    private static float _nextHeal;
    private static float _nextRescue;
    /// <summary>
    /// Last safe ground per Steam ID. RescueFromTheVoid writes and reads it, and Raise reads it.
    /// Entries stay until Forget clears them all.
    /// </summary>
    private static readonly Dictionary<string, Vector3> _safe = new();

    /// <summary>Called every frame by <see cref="Plugin"/>'s update.</summary>
    public static void Tick()
    {
        if (!Plugin.Ready || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (DevActions.ProtectedPlayers.Count == 0) return;
        RescueFromTheVoid();
        TopUp();
    }

    private static void TopUp()
    {
        if (!Plugin.GodFullHealth.Value || Time.time < _nextHeal) return;
        // The next pass is 0.2 s later: a pass at t=10.0 sets the deadline to 10.2, so there are
        // at most five passes per second.
        _nextHeal = Time.time + 0.2f;

        foreach (var p in SemiFunc.PlayerGetAll())
        {
            if (p == null || !DevActions.IsPlayerGod(p)) continue;

            if (p.deadSet)
            {
                // A dead player is never healed. They are revived only when auto-revive is on, and
                // the loop moves on either way.
                if (Plugin.GodAutoRevive.Value) Raise(p);
                continue;
            }
            if (p.isDisabled) continue;

            var health = p.playerHealth;
            if (health == null || health.health >= health.maxHealth) continue;

            try
            {
                // The local player, or anyone in single player, heals directly; remote players go
                // through HealOther. Exceptions go to Faults.Note, so one failing player does not
                // stop the loop.
                if (p.isLocal || !SemiFunc.IsMultiplayer())
                    health.Heal(health.maxHealth, true);
                else
                    health.HealOther(health.maxHealth, true);
            }
            catch (System.Exception e) { Faults.Note(e); }
        }
    }

    /// <summary>
    /// A protected player who drops below the configured depth is put back on the
    /// last navmesh ground they stood on, or at the truck's safety spawn point.
    /// </summary>
    private static void RescueFromTheVoid()
    {
        if (!Plugin.GodVoidRescue.Value || Time.time < _nextRescue) return;
        _nextRescue = Time.time + 0.25f;
        float depth = Plugin.GodVoidDepth.Value;

        foreach (var p in SemiFunc.PlayerGetAll())
        {
            if (p == null || !DevActions.IsPlayerGod(p)) continue;
            string id = SemiFunc.PlayerGetSteamID(p);
            if (string.IsNullOrEmpty(id)) continue;

            // Remember somewhere safe while we're still standing on it.
            if (p.LastNavMeshPositionTimer < 0.5f && p.transform.position.y > depth)
            {
                _safe[id] = p.LastNavmeshPosition;
                continue;
            }
            // A player above the depth who is not on fresh navmesh is left alone, and no new point
            // is stored for them.
            if (p.transform.position.y > depth) continue;

            // Fallback order: the remembered spot, then the truck's safety spawn, then the
            // player's own position.
            Vector3 where = _safe.TryGetValue(id, out var last)
                ? last
                : TruckSafetySpawnPoint.instance != null
                    ? TruckSafetySpawnPoint.instance.transform.position
                    : p.transform.position;

            // The player lands half a unit above the chosen point; the message is logged only when
            // RaiseSpawn reports success.
            if (Teleport(p, where + Vector3.up * 0.5f))
                Plugin.Log.LogInfo($"[LanviVan] Caught {SemiFunc.PlayerGetName(p)} falling out of the world — godmode.");
        }
    }

    private static bool Teleport(PlayerAvatar target, Vector3 where)
    {
        try
        {
            // A tumbling player's physics body is moved as well and its velocities are zeroed, so
            // it does not keep its falling speed.
            if (target.isTumbling && target.tumble != null && target.tumble.physGrabObject != null)
            {
                target.tumble.physGrabObject.Teleport(where, target.tumble.transform.rotation);
                if (target.tumble.physGrabObject.rb != null)
                {
                    target.tumble.physGrabObject.rb.velocity = Vector3.zero;
                    target.tumble.physGrabObject.rb.angularVelocity = Vector3.zero;
                }
            }
            return DevActions.RaiseSpawn(target, where, target.transform.rotation);
        }
        catch (System.Exception e)
        {
            // Any exception is reported as false, so the caller logs no rescue.
            Plugin.Log.LogWarning($"[LanviVan] Void rescue failed: {e.Message}");
            return false;
        }
    }

    private static void Raise(PlayerAvatar p)
    {
        // A player who is being punished is not revived.
        if (PlayerPunish.IsLooping(p)) return;
        try
        {
            var head = p.playerDeathHead;
            if (head == null) return;

            // The death head is moved 0.4 above the remembered spot only when one exists;
            // otherwise the revive happens where the head lies.
            var phys = head.physGrabObject;
            string id = SemiFunc.PlayerGetSteamID(p);
            if (phys != null && !string.IsNullOrEmpty(id) && _safe.TryGetValue(id, out var spot))
                phys.Teleport(spot + Vector3.up * 0.4f, phys.transform.rotation);

            p.Revive(false);
        }
        catch (System.Exception e) { Faults.Note(e); }
    }

    /// <summary>
    /// Drops every remembered spot; after this, a rescue falls back to the truck spawn until new
    /// ground is recorded.
    /// </summary>
    public static void Forget() => _safe.Clear();
}
