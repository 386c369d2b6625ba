/*
 * Harmony patches that change play for the running instance: they block damage and death for
 * protected players, speed up a shop machine's timer, apply flight movement and crouch punishment
 * after each physics step, suppress tumbles, keep batteries full, raise gun damage and chain
 * grenade detonations. Several patches act only while HostGate.Active is true. The two tumble
 * guards on TumbleRequest and TumbleSet need only Plugin.Ready. A prefix that returns false makes
 * Harmony skip the game's method, while a postfix runs after it. The frequently called postfixes
 * wrap their work in PerfTiming.Start/Stop, each under its own slot.
 */
using UnityEngine;
using HarmonyLib;
using Photon.Pun;
using LanviVan.Rules;

namespace LanviVan
{
    /// <summary>
    /// The check runs only on the master client or in singleplayer. It looks at the avatar of the
    /// PlayerHealth the call is made on, and skips HurtOther entirely when that avatar's Steam ID
    /// is protected.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.HurtOther))]
    internal static class PlayerHurtOtherGodPatch
    {
        static bool Prefix(PlayerHealth __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;
            var pa = __instance != null ? __instance.playerAvatar : null;
            if (pa != null && DevActions.IsProtected(SemiFunc.PlayerGetSteamID(pa))) return false;
            return true;
        }
    }

    /// <summary>
    /// Every frame after the machine's own Update, an extra deltaTime * (mult - 1) is taken off
    /// stateTimer. With a multiplier of 3 and a 0.02 s frame, another 0.04 s comes off.
    /// </summary>
    [HarmonyPatch(typeof(CosmeticShopMachine), nameof(CosmeticShopMachine.Update))]
    internal static class TokenSpeedPatch
    {
        static void Postfix(CosmeticShopMachine __instance)
        {
            long t = PerfTiming.Start();
            Body(__instance);
            PerfTiming.Stop(PerfTiming.Slot.TokenSpeed, t);
        }

        static void Body(CosmeticShopMachine __instance)
        {
            if (!HostGate.Active || __instance == null) return;
            float mult = Plugin.TokenSpeed.Value;
            // Multipliers of 1 or less do nothing, so this can only shorten the timer. A timer
            // already at or below zero is left as it is.
            if (mult <= 1f || __instance.stateTimer <= 0f) return;
            __instance.stateTimer -= Time.deltaTime * (mult - 1f);
        }
    }

    /// <summary>
    /// Flight movement runs before the crouch punishment, and the pair is timed as one slot.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.FixedUpdate))]
    internal static class FlightMovementPatch
    {
        static void Postfix(PlayerController __instance)
        {
            long t = PerfTiming.Start();
            FlightController.ApplyMovement(__instance);
            PlayerPunish.ApplyCrouch(__instance);
            PerfTiming.Stop(PerfTiming.Slot.PlayerFixedUpdate, t);
        }
    }

    /// <summary>
    /// Either the game's own godMode flag or a protected Steam ID swallows the hit.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
    internal static class PlayerHurtGodPatch
    {
        static bool Prefix(PlayerHealth __instance)
        {
            if (!HostGate.Active || __instance == null) return true;
            var pa = __instance.playerAvatar;
            if (pa == null) return true;
            bool involved = __instance.godMode || DevActions.IsProtected(SemiFunc.PlayerGetSteamID(pa));
            if (!involved) return true;
            // Health that has already reached zero is restored to maxHealth, with a floor of 1, so
            // a maxHealth of 0 still gives 1.
            if (__instance.health <= 0) __instance.health = Mathf.Max(1, __instance.maxHealth);
            return false;
        }
    }

    /// <summary>
    /// Only requests to start tumbling that didn't come from player input are checked here. Those
    /// requests are dropped when the avatar is tumble-blocked.
    /// </summary>
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleRequestRPC))]
    internal static class TumbleRequestGuard
    {
        static bool Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
        {
            if (!HostGate.Active || !_isTumbling || _playerInput) return true;
            return !PlayerPunish.IsTumbleBlocked(__instance != null ? __instance.playerAvatar : null);
        }
    }

    // Tumbles that aren't the player's own input are checked against local flight or noclip
    // and against tumble blocking.
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleRequest))]
    internal static class FlightTumbleGuard
    {
        static bool Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
        {
            if (!Plugin.Ready || !_isTumbling || _playerInput) return true;
            var pa = __instance != null ? __instance.playerAvatar : null;
            if (pa == null) return true;
            // Flight and noclip only count for the local player's own avatar.
            bool flying = pa.isLocal && (FlightController.Flying || FlightController.Noclip);
            // The first two arguments are always true and false here because of the early return
            // above. The final decision belongs to TumbleRules.Allow.
            return TumbleRules.Allow(_isTumbling, _playerInput, flying,
                                     HostGate.Active, PlayerPunish.IsTumbleBlocked(pa));
        }
    }

    /// <summary>
    /// When the avatar is neither flying nor blocked, the tumble goes through. When it is, the
    /// tumble goes through only for a disabled or dead avatar.
    /// </summary>
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSet))]
    internal static class TumbleSetGuard
    {
        static bool Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
        {
            if (!Plugin.Ready || !_isTumbling || _playerInput) return true;
            var pa = __instance != null ? __instance.playerAvatar : null;
            if (pa == null) return true;
            bool flying = pa.isLocal && (FlightController.Flying || FlightController.Noclip);
            bool blocked = HostGate.Active && PlayerPunish.IsTumbleBlocked(pa);
            if (!flying && !blocked) return true;
            return pa.isDisabled || pa.deadSet;
        }
    }

    // Protected players don't die; their health is brought back to at least 1.
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeath))]
    internal static class PlayerDeathGodPatch
    {
        static bool Prefix(PlayerAvatar __instance)
        {
            if (!HostGate.Active || __instance == null) return true;
            if (!DevActions.IsProtected(SemiFunc.PlayerGetSteamID(__instance))) return true;
            if (__instance.playerHealth != null && __instance.playerHealth.health <= 0)
                __instance.playerHealth.health = Mathf.Max(1, __instance.playerHealth.maxHealth);
            // The death is skipped even when health was still positive.
            return false;
        }
    }

    /// <summary>
    /// Batteries below 100 are refilled after each Update in two cases: the item is the configured
    /// gun, or its last grabber has infinite energy.
    /// </summary>
    [HarmonyPatch(typeof(ItemBattery), nameof(ItemBattery.Update))]
    internal static class InfiniteItemEnergyPatch
    {
        static void Postfix(ItemBattery __instance)
        {
            long t = PerfTiming.Start();
            Body(__instance);
            PerfTiming.Stop(PerfTiming.Slot.BatteryUpdate, t);
        }

        static void Body(ItemBattery __instance)
        {
            if (__instance == null || __instance.batteryLife >= 100f) return;
            var attr = __instance.GetComponent<ItemAttributes>();
            // The gun counts as a match when the configured display name equals the item's
            // instanceName or itemName, ignoring case. An empty name never matches.
            bool isBoomstick = HostGate.Active && Plugin.BoomstickNoEnergy.Value
                && attr != null
                && !string.IsNullOrEmpty(Plugin.GunDisplayName.Value)
                && (Plugin.GunDisplayName.Value.Equals(attr.instanceName, System.StringComparison.OrdinalIgnoreCase)
                    || Plugin.GunDisplayName.Value.Equals(attr.itemName, System.StringComparison.OrdinalIgnoreCase));
            bool protectedItem = false;
            // The PhysGrabObject lookup is skipped when the gun matched or nobody has infinite
            // energy.
            if (!isBoomstick && DevActions.InfiniteEnergy.Count > 0)
            {
                var pog = __instance.GetComponent<PhysGrabObject>();
                protectedItem = DevActions.HasInfiniteEnergy(pog != null ? pog.lastPlayerGrabbing : null);
            }
            if (isBoomstick || protectedItem) __instance.batteryLife = 100f;
        }
    }

    /// <summary>
    /// After each shot RPC on the configured gun, the hurt collider's enemy damage is set to
    /// 1000000. The value isn't restored afterwards.
    /// </summary>
    [HarmonyPatch(typeof(ItemGun), nameof(ItemGun.ShootBulletRPC))]
    internal static class BoomstickOneShotPatch
    {
        static void Postfix(ItemGun __instance)
        {
            if (!HostGate.Active || !Plugin.BoomstickOneShot.Value || __instance == null) return;
            if (__instance.hurtCollider == null) return;
            var attr = __instance.GetComponent<ItemAttributes>();
            var wanted = Plugin.GunDisplayName.Value;
            if (attr == null || string.IsNullOrEmpty(wanted)) return;
            if (!wanted.Equals(attr.instanceName, System.StringComparison.OrdinalIgnoreCase)
                && !wanted.Equals(attr.itemName, System.StringComparison.OrdinalIgnoreCase))
                return;
            __instance.hurtCollider.enemyDamage = 1000000;
        }
    }

    /// <summary>
    /// Grenade chain reaction.
    /// </summary>
    [HarmonyPatch(typeof(ItemGrenade), nameof(ItemGrenade.TickEndRPC))]
    internal static class GrenadeChainPatch
    {
        /// <summary>
        /// Number of grenades lit during the current chain window. It is capped by GrenadeChainMax.
        /// </summary>
        static int _chainCount;
        /// <summary>
        /// Time.time after which the chain state resets. Each grenade lit pushes it 5 s ahead.
        /// </summary>
        static float _chainEndsAt;
        /// <summary>
        /// Instance IDs of grenades already part of the current chain, so none is lit twice.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<int> _chained
            = new System.Collections.Generic.HashSet<int>();

        static void Postfix(ItemGrenade __instance)
        {
            if (!HostGate.Active || !Plugin.GrenadeChainReaction.Value || __instance == null) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // If the last grenade was lit at t = 10, the next explosion after t = 15 starts a
            // fresh chain.
            if (Time.time > _chainEndsAt) { _chained.Clear(); _chainCount = 0; }
            int max = Plugin.GrenadeChainMax.Value;
            if (_chainCount >= max) return;

            float radius = Plugin.GrenadeChainRadius.Value;
            float delay = Plugin.GrenadeChainDelay.Value;
            Vector3 origin = __instance.transform.position;
            // The exploding grenade is recorded too, so a later explosion can't relight it.
            _chained.Add(__instance.GetInstanceID());

            foreach (var other in SceneScan.All<ItemGrenade>(2f))
            {
                if (_chainCount >= max) break;
                // Grenades that are already active are left alone.
                if (other == null || other == __instance || other.isActive) continue;
                if (_chained.Contains(other.GetInstanceID())) continue;
                // Squared distances are compared, so with a radius of 4 a grenade counts when it
                // is within 16 units squared.
                if ((other.transform.position - origin).sqrMagnitude > radius * radius) continue;

                _chained.Add(other.GetInstanceID());
                _chainCount++;
                _chainEndsAt = Time.time + 5f;

                // Light the grenade, leaving it the configured delay before it goes off.
                other.TickStart();
                // With a tickTime of 3 and a delay of 0.5 the timer starts at 2.5. A delay longer
                // than tickTime clamps the timer to 0.
                other.grenadeTimer = Mathf.Max(0f, other.tickTime - delay);
            }
        }
    }
}
