using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanviVan
{
    [HarmonyPatch(typeof(ItemBattery), "Update")]
    internal static class InfiniteItemEnergyPatch
    {
        private static void Postfix(ItemBattery __instance)
        {
            // Only a battery below 100 is touched, and it is refilled straight to 100.
            if (!HostGate.Active || __instance == null || __instance.batteryLife >= 100f) return;
            var att = __instance.GetComponent<ItemAttributes>();
            // The gun is matched by instance name or item name, ignoring case. An empty configured
            // name turns off this path.
            bool globalGun = Plugin.BoomstickNoEnergy.Value && att != null
                && !string.IsNullOrEmpty(Plugin.GunDisplayName.Value)
                && (Plugin.GunDisplayName.Value.Equals(att.instanceName, StringComparison.OrdinalIgnoreCase)
                 || Plugin.GunDisplayName.Value.Equals(att.itemName, StringComparison.OrdinalIgnoreCase));
            bool specific = false;
            // The grabber lookup runs only when some player has infinite energy. It uses the last
            // player grabbing, so an item that has been put down still follows its last holder.
            if (!globalGun && DevActions.InfiniteEnergy.Count > 0)
            {
                var item = __instance.GetComponent<PhysGrabObject>();
                specific = DevActions.HasInfiniteEnergy(item != null ? item.lastPlayerGrabbing : null);
            }
            if (globalGun || specific)
                __instance.batteryLife = 100f;
        }
    }

    /// <summary>
    /// One-shot gun: after a shot from the configured gun, its hurt collider deals overwhelming
    /// damage to enemies.
    /// </summary>
    [HarmonyPatch(typeof(ItemGun), "ShootBulletRPC")]
    internal static class BoomstickOneShotPatch
    {
        private static void Postfix(ItemGun __instance)
        {
            if (!HostGate.Active || !Plugin.BoomstickOneShot.Value || __instance == null) return;
            if (__instance.hurtCollider == null) return;

            var att = __instance.GetComponent<ItemAttributes>();
            string name = Plugin.GunDisplayName.Value;
            if (att == null || string.IsNullOrEmpty(name)) return;
            if (!(name.Equals(att.instanceName, StringComparison.OrdinalIgnoreCase)
               || name.Equals(att.itemName, StringComparison.OrdinalIgnoreCase))) return;
            // The damage value stays on the collider after the shot. Nothing here resets it.
            __instance.hurtCollider.enemyDamage = 1000000;
        }
    }

    /// <summary>
    /// Chain reaction: when a grenade goes off on the host, idle grenades within the configured radius
    /// are started with their fuse shortened. Each cascade is capped and time-limited.
    /// </summary>
    [HarmonyPatch(typeof(ItemGrenade), "TickEndRPC")]
    internal static class GrenadeChainPatch
    {
        private static readonly HashSet<int> _chained = new HashSet<int>();
        private static int _chainCount;
        private static float _chainEndsAt;

        private static void Postfix(ItemGrenade __instance)
        {
            if (!HostGate.Active || !Plugin.GrenadeChainReaction.Value || __instance == null) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // The first trigger, and any trigger more than 5 s after the last chain link, starts a
            // fresh cascade with an empty set and a zero count.
            if (Time.time > _chainEndsAt) { _chained.Clear(); _chainCount = 0; }
            int max = Plugin.GrenadeChainMax.Value;
            // The cap counts every grenade started across the whole cascade, not per exploding
            // grenade. A cap of 0 turns chaining off.
            if (_chainCount >= max) return;

            float radius = Plugin.GrenadeChainRadius.Value;
            float keepFor = Plugin.GrenadeChainDelay.Value;
            Vector3 center = __instance.transform.position;
            _chained.Add(__instance.GetInstanceID());   // never re-trigger the grenade that is already detonating

            foreach (var other in SceneScan.All<ItemGrenade>(2f))
            {
                if (_chainCount >= max) break;
                if (other == null || other == __instance) continue;
                if (other.isActive) continue;                                   // already ticking — it will go off on its own
                if (_chained.Contains(other.GetInstanceID())) continue;
                // Compares squared distances, so a radius of 3 tests against 9.
                if ((other.transform.position - center).sqrMagnitude > radius * radius) continue;

                _chained.Add(other.GetInstanceID());
                _chainCount++;
                _chainEndsAt = Time.time + 5f;                                  // window for this cascade
                other.TickStart();
                // TickStart runs first, and the timer is then overwritten. For example, tickTime 3
                // and delay 1 leave a timer of 2.
                other.grenadeTimer = Mathf.Max(0f, other.tickTime - keepFor);   // 0 => detonates right now
            }
        }
    }

    /// <summary>
    /// Keeps protected items, orbs (when enabled) and valuables (when enabled) from breaking by holding
    /// the impact detector's indestructible timer up.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Update")]
    internal static class ImmortalOrbPatch
    {
        private static void Postfix(PhysGrabObjectImpactDetector __instance)
        {
            if (!HostGate.Active || __instance == null) return;
            var cat = ItemControl.Classify(__instance.gameObject);
            bool immortal = ItemControl.IsProtected(cat)
                         || (cat == ItemControl.Category.Orb && Plugin.ImmortalOrbs.Value);
            // Orbs are guarded only by protection or ImmortalOrbs, never by
            // IndestructibleValuables.
            bool guard = immortal
                      || (cat != ItemControl.Category.Orb && Plugin.IndestructibleValuables.Value && cat == ItemControl.Category.Valuable);
            // Set back to 1 every frame, so the timer never runs out while the guard applies. Once
            // the setting is off, it counts down normally.
            if (guard) __instance.indestructibleSpawnTimer = 1f;
        }
    }

    /// <summary>
    /// Adds the value banked for a cart to what its value screen shows.
    /// </summary>
    [HarmonyPatch(typeof(ValueScreen), "UpdateValue")]
    internal static class CartValueScreenPatch
    {
        private static void Prefix(ValueScreen __instance, ref int newValue)
        {
            if (!HostGate.Active || !Plugin.CartDimensionEnabled.Value || __instance == null) return;
            var cart = __instance.GetComponentInParent<PhysGrabCart>();
            if (cart == null) return;
            float banked = CartDimension.BankedFor(cart);
            // The prefix changes newValue before UpdateValue uses it. Banked 1499.6 shows as 1500
            // extra, and zero or less adds nothing.
            if (banked > 0f) newValue += Mathf.RoundToInt(banked);
        }
    }

    /// <summary>
    /// For the local grabber of a guest, puts the grab range back to the vanilla range plus the
    /// player's range upgrades, after the listed range mods have run.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabber), "Update")]
    [HarmonyAfter("com.kimo.unlimitedrange", "zichen.latejoinnow")]
    internal static class HostOnlyReachPatch
    {
        private const float VanillaGrabRange = 4f;

        private static void Postfix(PhysGrabber __instance)
        {
            if (!HostGate.Active || !Plugin.HostOnlyReach.Value || __instance == null) return;
            if (!__instance.isLocal) return;
            // The host and single player keep whatever range the other mods set. Only a guest's
            // local grabber is reset.
            if (SemiFunc.IsMasterClientOrSingleplayer()) return;

            float upgrade = 0f;
            var stats = StatsManager.instance;
            if (stats != null && __instance.playerAvatar != null)
            {
                string steamId = SemiFunc.PlayerGetSteamID(__instance.playerAvatar);
                if (!string.IsNullOrEmpty(steamId) && stats.playerUpgradeRange != null
                    && stats.playerUpgradeRange.TryGetValue(steamId, out int level))
                    upgrade = level * 1f;
            }
            // Written every frame after the listed mods' postfixes, so a larger range they set is
            // overridden.
            __instance.grabRange = VanillaGrabRange + upgrade;
        }
    }

    /// <summary>Returns null instead of throwing for an inventory spot index out of range.</summary>
    [HarmonyPatch(typeof(Inventory), "GetSpotByIndex")]
    internal static class InventoryIndexGuard
    {
        private static bool Prefix(Inventory __instance, int index, ref InventorySpot __result)
        {
            // A null list and a negative or too-large index all return null, so callers get null
            // instead of an exception.
            if (__instance == null || __instance.inventorySpots == null || index < 0 || index >= __instance.inventorySpots.Count)
            {
                __result = null;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// On a host kill, makes the enemy drop an orb and picks the orb's tier for this despawn only;
    /// the enemy's own difficulty is restored afterwards.
    /// </summary>
    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    internal static class EnemyOrbDropPatch
    {
        private static void Prefix(EnemyParent __instance, ref EnemyParent.Difficulty __state)
        {
            // __state is captured before any early return, so the Postfix always writes back the
            // difficulty the enemy had on entry.
            __state = __instance != null ? __instance.difficulty : default;
            if (!HostGate.Active || !Plugin.AlwaysDropOrbs.Value || __instance == null) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;   // host only
            var enemy = __instance.Enemy;
            if (enemy == null || !enemy.HasHealth || enemy.Health == null) return;
            // Only a despawn at zero health or below counts as a kill.
            if (enemy.Health.healthCurrent > 0) return;             // not a kill — don't force it
            enemy.Health.spawnValuable = true;
            // Max keeps a longer timer already set and raises a shorter one to 10.
            __instance.valuableSpawnTimer = Mathf.Max(__instance.valuableSpawnTimer, 10f);
            __instance.difficulty = EnemyOrbs.OrbTierFor(__instance);
        }

        private static void Postfix(EnemyParent __instance, EnemyParent.Difficulty __state)
        {
            // Put the authored difficulty back so a pooled enemy respawns with it.
            if (__instance != null) __instance.difficulty = __state;
        }
    }

    /// <summary>
    /// Lets SpinModes adjust what is written when the avatar serialises, and undoes it afterwards.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), "OnPhotonSerializeView")]
    internal static class SpinSyncPatch
    {
        private static void Prefix(PhotonStream stream)
        {
            // Only outgoing writes are adjusted. RestoreAfterSerialize still runs after every
            // call, including reads, so it has to cope with nothing having been applied.
            if (Plugin.Ready && stream != null && stream.IsWriting)
                SpinModes.ApplyForSerialize();
        }
        private static void Postfix() => SpinModes.RestoreAfterSerialize();
    }

    /// <summary>Lets the run be saved in non-private lobbies too.</summary>
    [HarmonyPatch(typeof(StatsManager), "SaveFileSave")]
    internal static class SaveInPublicLobbyPatch
    {
        private static void Prefix(StatsManager __instance)
        {
            if (!HostGate.Active || !Plugin.SaveInPublicLobbies.Value || __instance == null) return;
            if (__instance.savedLobbyTypes == null) return;
            // The lobby types are added before the original save runs and stay in the list
            // afterwards. The Contains checks keep repeated saves from adding duplicates.
            if (!__instance.savedLobbyTypes.Contains(GameManager.LobbyTypes.Public))
                __instance.savedLobbyTypes.Add(GameManager.LobbyTypes.Public);
            if (!__instance.savedLobbyTypes.Contains(GameManager.LobbyTypes.Friends))
                __instance.savedLobbyTypes.Add(GameManager.LobbyTypes.Friends);
        }
    }

    /// <summary>Keeps the map tool from reacting while the pause or settings menu is open.</summary>
    [HarmonyPatch(typeof(MapToolController), "Update")]
    internal static class MapKeyInMenuGuard
    {
        private static bool Prefix()
        {
            if (!Plugin.Ready || !Plugin.BlockMapInMenu.Value) return true;
            var menu = MenuManager.instance;
            if (menu == null || menu.currentMenuPage == null) return true;
            var page = menu.currentMenuPage.menuPageIndex;
            // Only the Escape and Settings pages skip Update. On other menu pages the map tool
            // still runs.
            return page != MenuPageIndex.Escape && page != MenuPageIndex.Settings;
        }
    }
}
