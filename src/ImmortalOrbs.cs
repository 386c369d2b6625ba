/*
 * Harmony patches hook game methods to apply the mod's host-side rules and guards: they keep
 * protected items and orbs from breaking, add banked cart value to cart screens, refuse grabs from
 * guests who are out of reach, force valuable drops from killed enemies, and skip or swallow game
 * calls that fail. Most patches first check Plugin.Ready, a config toggle and often
 * HostGate.Active, and return early so the game method runs unchanged when the feature is off. A
 * prefix that returns false skips the original method, and a postfix runs after it to adjust the
 * result or side state. Several hooks wrap their work in PerfTiming.Start and Stop so each hook's
 * cost lands in its own timing slot. ClownExtraction, Wealth and SpinModes are told about game
 * events from here and keep their own state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// Runs after every impact detector's Update and holds indestructibleSpawnTimer at 1 on objects
    /// that count as closed.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Update")]
    internal static class ImmortalOrbPatch
    {
        /// <summary>
        /// Timing sits outside Body so that its early returns are still measured in the
        /// OrbImpactUpdate slot.
        /// </summary>
        private static void Postfix(PhysGrabObjectImpactDetector __instance)
        {
            long t0 = PerfTiming.Start();
            Body(__instance);
            PerfTiming.Stop(PerfTiming.Slot.OrbImpactUpdate, t0);
        }

        private static void Body(PhysGrabObjectImpactDetector __instance)
        {
            // This is the cheapest check, so it comes first: when no protection option is on,
            // nothing else runs for any detector.
            if (!ItemControl.AnyProtectionOn) return;
            if (!HostGate.Active || __instance == null) return;
            var cat = ItemControl.ClassifyCached(__instance.gameObject);
            // An object is closed when ItemControl protects its category, when it is an orb and
            // ImmortalOrbs is on, or when it is a valuable and IndestructibleValuables is on. An
            // orb with ImmortalOrbs off still counts if IsProtected says so.
            var closed = ItemControl.IsProtected(cat)
                      || (cat == ItemControl.Category.Orb && Plugin.ImmortalOrbs.Value)
                      || (cat != ItemControl.Category.Orb && Plugin.IndestructibleValuables.Value
                          && cat == ItemControl.Category.Valuable);
            if (!closed) return;
            // Writing the timer in every postfix overrides whatever the game's Update did to it
            // this frame, so it stays at 1 for as long as the object stays closed.
            __instance.indestructibleSpawnTimer = 1f;
        }
    }

    /// <summary>
    /// Adds the cart's banked amount to the value shown on the cart's screen: the host reads its own
    /// ledger (CartDimension.BankedFor), a guest in a multiplayer game reads the guest ledger
    /// (CartDimension.GuestBankedFor).
    /// </summary>
    [HarmonyPatch(typeof(ValueScreen), "UpdateValue")]
    internal static class CartValueScreenPatch
    {
        /// <summary>
        /// The prefix changes newValue before the original UpdateValue uses it, so the screen shows
        /// the game's figure plus the banked amount.
        /// </summary>
        private static void Prefix(ValueScreen __instance, ref int newValue)
        {
            if (__instance == null || !Plugin.Ready) return;
            bool host = HostGate.Active;
            // The host adds banked value only while CartDimension is enabled.
            if (host && !Plugin.CartDimensionEnabled.Value) return;
            // A non-host adds the guest ledger only in a multiplayer game where it is not the
            // master client. Singleplayer without the host gate adds nothing.
            if (!host && (!SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClientOrSingleplayer())) return;

            var cart = CartDimension.CartOfScreen(__instance);
            if (cart == null) return;
            // For example, a banked 249.6 adds 250 after rounding. A banked amount of zero or less
            // leaves the value untouched.
            float banked = host ? CartDimension.BankedFor(cart) : CartDimension.GuestBankedFor(cart);
            if (banked <= 0f) return;
            newValue += Mathf.RoundToInt(banked);
        }
    }

    /// <summary>
    /// HostOnlyReach: on the host, refuse a guest's grab started from farther away than the
    /// guest's reach allows, and tell the guest to let go.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObject), "GrabStartedRPC")]
    internal static class HostOnlyReachPatch
    {
        /// <summary>
        /// Returning true lets the grab go ahead. A grab is refused only on a multiplayer master
        /// client with HostOnlyReach on and the host gate active.
        /// </summary>
        private static bool Prefix(PhysGrabObject __instance, int playerPhotonID)
        {
            if (!Plugin.Ready || !Plugin.HostOnlyReach.Value || !HostGate.Active || __instance == null)
                return true;
            if (!SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClient()) return true;

            PhotonView view = PhotonView.Find(playerPhotonID);
            var grabber = view != null ? view.GetComponent<PhysGrabber>() : null;
            // Grabs by the local player, or where the grabber or its avatar can't be found, are
            // never refused.
            if (grabber == null || grabber.isLocal || grabber.playerAvatar == null) return true;

            var avatar = grabber.playerAvatar;
            Vector3 head = avatar.transform.position + Vector3.up * 1.5f; // head sits ~1.5 m up
            float dist = float.MaxValue;
            // Distance runs from the head point to the nearest point on the bounding box of each
            // enabled, non-trigger collider, and the smallest one counts. A head inside a box
            // measures 0, so any overlap passes.
            foreach (var col in __instance.GetComponentsInChildren<Collider>())
                if (col != null && col.enabled && !col.isTrigger)
                    dist = Mathf.Min(dist, Vector3.Distance(head, col.bounds.ClosestPoint(head)));
            // An object with no such colliders is let through rather than refused.
            if (dist == float.MaxValue) return true; // nothing to measure

            string steamId = SemiFunc.PlayerGetSteamID(avatar);
            int upgrades = 0;
            // Range upgrades are looked up by the grabber's Steam ID. A missing stats manager, an
            // empty ID or an absent entry leaves upgrades at 0.
            if (StatsManager.instance != null && !string.IsNullOrEmpty(steamId))
                StatsManager.instance.playerUpgradeRange.TryGetValue(steamId, out upgrades);
            if (!LanviVan.Rules.ReachRules.TooFar(dist, upgrades)) return true;

            // The release RPC goes only to the grabber's owner. If sending fails, the failure is
            // logged and the grab is still refused.
            try { grabber.photonView.RPC("ReleaseObjectRPC", grabber.photonView.Owner, false, 0.1f, __instance.photonView.ViewID, -1); }
            catch (Exception e) { Plugin.Log.LogWarning($"[LanviVan] HostOnlyReach: couldn't tell {SemiFunc.PlayerGetName(avatar)} to let go: {e.Message}"); }
            // HashSet.Add returns false for a player already logged, so each Steam ID is logged
            // once. All players without an ID share the single empty-string entry.
            if (_toldAbout.Add(steamId ?? ""))
                Plugin.Log.LogInfo($"[LanviVan] HostOnlyReach: refused {SemiFunc.PlayerGetName(avatar)} a grab from "
                                 + $"{dist:0.0} m (allowed {LanviVan.Rules.ReachRules.Allowed(upgrades):0.0} m). Said once per player.");
            return false; // skip the original grab
        }

        // One log line per player.
        private static readonly HashSet<string> _toldAbout = new HashSet<string>();
    }

    /// <summary>
    /// Returns null instead of letting the game index past the end of inventorySpots.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetSpotByIndex))]
    internal static class InventoryIndexGuard
    {
        /// <summary>
        /// With three spots, for example, index 3 or -1 returns null and skips the game's lookup,
        /// while indexes 0 to 2 run it unchanged. A null inventory or spot list also returns null.
        /// </summary>
        private static bool Prefix(Inventory __instance, int index, ref InventorySpot __result)
        {
            if (__instance == null || __instance.inventorySpots == null
                || index < 0 || index >= __instance.inventorySpots.Count)
            {
                __result = null;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// When a killed enemy despawns, forces its valuable drop and sets its difficulty to the orb tier
    /// for the duration of Despawn; the postfix puts the original difficulty back.
    /// </summary>
    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
    internal static class EnemyOrbDropPatch
    {
        private static void Prefix(EnemyParent __instance, ref EnemyParent.Difficulty __state)
        {
            // The difficulty is captured before any early return, so the postfix always has a
            // value to write back. When nothing was changed, it writes back the same difficulty.
            __state = __instance != null ? __instance.difficulty : default;
            if (!HostGate.Active || !Plugin.AlwaysDropOrbs.Value || __instance == null) return;
            // Only the master client or a singleplayer game changes drops.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            var enemy = __instance.Enemy;
            if (enemy == null || !enemy.HasHealth || enemy.Health == null) return;
            // Only a killed enemy drops.
            if (enemy.Health.healthCurrent > 0) return;
            enemy.Health.spawnValuable = true;
            // The timer rises to at least 10 and keeps any larger value: 4 becomes 10, and 15
            // stays 15.
            __instance.valuableSpawnTimer = Mathf.Max(__instance.valuableSpawnTimer, 10f);
            __instance.difficulty = EnemyOrbs.OrbTierFor(__instance);
        }

        private static void Postfix(EnemyParent __instance, EnemyParent.Difficulty __state)
        {
            // This runs whether or not the prefix changed anything, and restores the value
            // captured in __state.
            if (__instance != null) __instance.difficulty = __state;
        }
    }

    /// <summary>
    /// Applies the spin state while the avatar is being written to the network and restores it
    /// right after.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.OnPhotonSerializeView))]
    internal static class SpinSyncPatch
    {
        /// <summary>
        /// Only a stream being written applies the spin state. Reading leaves the avatar alone.
        /// </summary>
        private static void Prefix(Photon.Pun.PhotonStream stream)
        {
            long t0 = PerfTiming.Start();
            if (Plugin.Ready && stream != null && stream.IsWriting) SpinModes.ApplyForSerialize();
            PerfTiming.Stop(PerfTiming.Slot.SpinSerialize, t0);
        }

        /// <summary>
        /// Restore runs after every serialize, whether reading or writing, and is timed in the same
        /// slot as the apply step.
        /// </summary>
        private static void Postfix()
        {
            long t0 = PerfTiming.Start();
            SpinModes.RestoreAfterSerialize();
            PerfTiming.Stop(PerfTiming.Slot.SpinSerialize, t0);
        }
    }

    // --- Save even when a public lobby made you host -----------------------------------------
    // On the host, add the lobby types the game would otherwise not save in to savedLobbyTypes
    // right before the save is decided.
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SaveFileSave))]
    internal static class SaveInPublicLobbyPatch
    {
        private static void Prefix(StatsManager __instance)
        {
            if (!HostGate.Active || !Plugin.SaveInPublicLobbies.Value) return;
            if (__instance == null) return;
            // A null list is left alone rather than created.
            if (__instance.savedLobbyTypes == null) return;
            // Checking Contains before each Add keeps repeated saves from listing the same lobby
            // type twice.
            if (!__instance.savedLobbyTypes.Contains(GameManager.LobbyTypes.Private))
            {
                __instance.savedLobbyTypes.Add(GameManager.LobbyTypes.Private);
            }
            if (!__instance.savedLobbyTypes.Contains(GameManager.LobbyTypes.Public))
            {
                __instance.savedLobbyTypes.Add(GameManager.LobbyTypes.Public);
            }
        }
    }

    /// <summary>Keeps the map tool from running while the pause or settings page is open.</summary>
    [HarmonyPatch(typeof(MapToolController), "Update")]
    internal static class MapKeyInMenuGuard
    {
        /// <summary>
        /// Body's result decides whether the game's Update runs, and timing wraps it so every
        /// outcome is measured.
        /// </summary>
        private static bool Prefix()
        {
            long t0 = PerfTiming.Start();
            bool run = Body();
            PerfTiming.Stop(PerfTiming.Slot.MapKeyGuard, t0);
            return run;
        }
        private static bool Body()
        {
            if (!Plugin.Ready || !Plugin.BlockMapInMenu.Value) return true;
            var menu = MenuManager.instance;
            if (menu == null || menu.currentMenuPage == null) return true;
            var page = menu.currentMenuPage.menuPageIndex;
            // Update is skipped only on the Pause and Settings pages. Any other page, or no page
            // at all, lets it run.
            return page != MenuPageIndex.Pause && page != MenuPageIndex.Settings;
        }
    }

    /// <summary>Skips the Tumble Wings upgrade's FixedUpdate while its PlayerTumble or PhysGrabObject
    /// is missing, instead of letting it throw every physics frame.</summary>
    [HarmonyPatch(typeof(ItemUpgradePlayerTumbleWingsLogic), "FixedUpdate")]
    internal static class TumbleWingsNullGuard
    {
        private static bool Prefix(ItemUpgradePlayerTumbleWingsLogic __instance)
        {
            if (!Plugin.Ready || !Plugin.GuardPlayerEyes.Value) return true;
            // With GuardPlayerEyes on, the game's FixedUpdate runs only while both references are
            // set.
            return __instance.playerTumble != null && __instance.physGrabObject != null;
        }
    }

    // --- The player's eyes: a missed assignment becomes a skipped frame --------------------
    /// <summary>
    /// Skips LookAtTransform when the target is missing, and swallows any exception it still throws,
    /// logging the first one.
    /// </summary>
    [HarmonyPatch(typeof(PlayerEyes), nameof(PlayerEyes.LookAtTransform))]
    internal static class PlayerEyesNullGuard
    {
        /// <summary>
        /// The flag is static, so only one suppressed error is logged across all PlayerEyes
        /// instances for the life of the process.
        /// </summary>
        private static bool _reported;

        private static bool Prefix(Transform _otherPhysGrabPoint)
        {
            if (!Plugin.Ready || !Plugin.GuardPlayerEyes.Value) return true;
            // A null target skips LookAtTransform for this call.
            return _otherPhysGrabPoint != null;
        }

        /// <summary>
        /// A Harmony finalizer runs after the method even when it throws. Returning null swallows
        /// the exception, and returning the exception rethrows it.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            // With the guard off, any exception passes through unchanged.
            if (!Plugin.Ready || !Plugin.GuardPlayerEyes.Value) return __exception;
            if (__exception != null)
            {
                LogOnce(__exception);
            }
            return null;
        }
        private static void LogOnce(Exception e)
        {
            if (_reported) return;
            _reported = true;
            Plugin.Log.LogWarning($"[LanviVan] Suppressed a PlayerEyes error (looking at something that no longer exists): {e.GetType().Name}. Further ones stay quiet.");
        }
    }

    // --- Ambient light without a room to read ---
    /// <summary>Skips EnvironmentDirector.AmbientLightLogic while the local player has no avatar or no
    /// RoomVolumeCheck, so the ambient light holds steady instead of throwing every frame.</summary>
    [HarmonyPatch(typeof(EnvironmentDirector), "AmbientLightLogic")]
    internal static class AmbientLightNullGuard
    {
        /// <summary>
        /// This warn-once flag belongs to this guard alone, separate from the PlayerEyes one.
        /// </summary>
        private static bool _reported;
        private static bool Prefix()
        {
            long t0 = PerfTiming.Start();
            bool run = Body();
            PerfTiming.Stop(PerfTiming.Slot.AmbientLight, t0);
            return run;
        }
        private static bool Body()
        {
            if (!Plugin.Ready || !Plugin.GuardPlayerEyes.Value) return true;
            var controller = PlayerController.instance;
            var avatar = controller != null ? controller.playerAvatarScript : null;
            // A missing controller, avatar script or RoomVolumeCheck makes the call skip.
            if (avatar != null && avatar.RoomVolumeCheck != null) return true;
            if (!_reported)
            {
                _reported = true;
                Plugin.Log.LogWarning("[LanviVan] No player avatar to read a room from — holding the ambient light steady instead of letting EnvironmentDirector throw every frame. Further ones stay quiet.");
            }
            // Returning false skips only this call. The next call checks again, so the light logic
            // resumes once the avatar is back.
            return false;
        }
    }

    /// <summary>
    /// Before enemy damage is applied, the host or a singleplayer game replaces it with one million
    /// while the one-shot dev toggle is on. Guests leave the damage unchanged.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    internal static class EnemyHurtOneShotPatch
    {
        private static void Prefix(ref int _damage)
        {
            if (DevActions.OneShotEnabled && SemiFunc.IsMasterClientOrSingleplayer()) _damage = 1000000;
        }
    }

    /// <summary>
    /// Tells ClownExtraction when an extraction point becomes active or fails.
    /// </summary>
    [HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.StateSetRPC))]
    internal static class ExtractionActivatePatch
    {
        /// <summary>
        /// Only the Active and Failed states are passed on. With no host check, this runs wherever
        /// StateSetRPC executes.
        /// </summary>
        private static void Postfix(ExtractionPoint __instance, ExtractionPoint.State state)
        {
            if (state == ExtractionPoint.State.Active) ClownExtraction.OnPointActivated(__instance);
            else if (state == ExtractionPoint.State.Failed) ClownExtraction.OnPointFailed(__instance);
        }
    }

    /// <summary>
    /// On the host, blocks a point from entering Holding when ClownExtraction says the completion
    /// should be held back.
    /// </summary>
    [HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.StateSet))]
    internal static class ExtractionHoldPatch
    {
        /// <summary>
        /// A false result skips StateSet, so the point keeps its current state until a later change
        /// to Holding is allowed.
        /// </summary>
        private static bool Prefix(ExtractionPoint __instance, ExtractionPoint.State newState)
        {
            if (!HostGate.Active) return true;
            if (newState != ExtractionPoint.State.Holding) return true;
            return !ClownExtraction.ShouldBlockCompletion(__instance);
        }
    }

    /// <summary>Registers every clown trap with ClownExtraction when it starts.</summary>
    [HarmonyPatch(typeof(ClownTrap), "Start")]
    internal static class ClownTrapStartPatch
    {
        /// <summary>
        /// This runs after the game's Start, so the trap's own setup is done before it is
        /// registered.
        /// </summary>
        private static void Postfix(ClownTrap __instance)
        {
            ClownExtraction.RegisterFromTrap(__instance);
        }
    }

    /// <summary>A disarmed trap does not activate.</summary>
    [HarmonyPatch(typeof(ClownTrap), nameof(ClownTrap.TrapActivate))]
    internal static class ClownTrapActivatePatch
    {
        private static bool Prefix(ClownTrap __instance) => !ClownExtraction.IsDisarmed(__instance);
    }

    /// <summary>A disarmed trap does not run TrapStop either.</summary>
    [HarmonyPatch(typeof(ClownTrap), nameof(ClownTrap.TrapStop))]
    internal static class ClownTrapStopPatch
    {
        private static bool Prefix(ClownTrap __instance) => !ClownExtraction.IsDisarmed(__instance);
    }

    // --- Wealth overflow ---------------------------------------------------------------------
    /// <summary>Postfix: a new run starts with no remembered wealth.</summary>
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.RunStartStats))]
    internal static class WealthRunStartPatch
    {
        /// <summary>
        /// Clearing Wealth here keeps an earlier overflow from showing in the currency label.
        /// </summary>
        private static void Postfix() => Wealth.Forget();
    }

    /// <summary>Postfix: a loaded game starts with no remembered wealth.</summary>
    [HarmonyPatch(typeof(StatsManager), "LoadGame")]
    internal static class WealthLoadPatch
    {
        /// <summary>
        /// The same reset runs after LoadGame, so the label doesn't carry a figure from before the
        /// load.
        /// </summary>
        private static void Postfix() => Wealth.Forget();
    }

    /// <summary>
    /// While Wealth reports an overflow, rewrites the currency label with Wealth's own formatted figure.
    /// </summary>
    [HarmonyPatch(typeof(CurrencyUI))]
    internal static class CurrencyUIBigNumberPatch
    {
        // Rewrites the label after both Update and FetchCurrency.
        [HarmonyPostfix]
        [HarmonyPatch(nameof(CurrencyUI.Update))]
        private static void AfterUpdate(CurrencyUI __instance)
        {
            long t0 = PerfTiming.Start();
            Rewrite(__instance);
            PerfTiming.Stop(PerfTiming.Slot.CurrencyUI, t0);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(CurrencyUI.FetchCurrency))]
        private static void AfterFetch(CurrencyUI __instance) => Rewrite(__instance);

        private static void Rewrite(CurrencyUI ui)
        {
            // When Wealth isn't overflowing this returns at once, and the game's own text stands.
            if (ui == null || !Wealth.Overflowing) return;
            var text = ui.Text;
            if (text != null) text.text = "$" + Wealth.Format(Wealth.Currency) + "K";
        }
    }
}
