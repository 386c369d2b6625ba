using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LanviVan
{
    // Map Picker: the chosen map is handed to the run manager as its debugLevel when a level
    // change lands on a level. One-off unless sticky.
    internal static class MapPicker
    {
        public static bool Sticky
        {
            get => Plugin.MapPickSticky != null && Plugin.MapPickSticky.Value;
            // Reads as false and ignores writes while the config entry isn't bound.
            set { if (Plugin.MapPickSticky != null) Plugin.MapPickSticky.Value = value; }
        }

        // Named without the "Level - " prefix — "Factory", not "Level - Factory".
        public static string[] Names()
        {
            var rm = RunManager.instance;
            if (rm == null || rm.levels == null) return new string[0];
            // Distinct collapses levels that share a shown name, so each name appears once.
            return rm.levels.Where(l => l != null && IsPlayable(rm, l)).Select(Pretty)
                .Distinct().ToArray();
        }

        // Not pickable: the special maps the run manager keeps — lobby, shop, arena, and friends.
        private static bool IsPlayable(RunManager rm, Level level)
        {
            if (level == rm.levelLobby || level == rm.levelLobbyMenu || level == rm.levelMainMenu ||
                level == rm.levelTutorial || level == rm.levelRecording || level == rm.levelSplashScreen) return false;
            if (rm.levelShop != null && rm.levelShop.Contains(level)) return false;
            if (rm.levelArena != null && rm.levelArena.Contains(level)) return false;
            return true;
        }

        /// <summary>
        /// Replace removes "Level - " wherever it appears, not only at the start.
        /// </summary>
        private static string Pretty(Level level) => level.name.Replace("Level - ", "");

        public static void Cycle()
        {
            var list = Names();
            if (list.Length == 0) return;
            var i = Array.IndexOf(list, Chosen);
            // With [A, B, C]: no pick or an unknown one goes to A, A goes to B, and C goes to ""
            // (automatic). The lookup is case-sensitive.
            Chosen = i < 0 ? list[0] : (i + 1 >= list.Length ? "" : list[i + 1]); // last one wraps to auto
        }

        public static void Clear() => Chosen = "";

        // Only a name the game has counts; anything else clears the pick.
        public static void Choose(string name)
        {
            // Must match a listed name exactly, including case.
            if (string.IsNullOrEmpty(name) || Array.IndexOf(Names(), name) < 0)
                name = "";
            Chosen = name;
        }

        public static void GoNow()   // travel to the chosen map now (same point in the run)
        {
            if (!DevActions.Allowed(true)) return;
            var rm = RunManager.instance;
            if (rm == null) { DevActions.Notify("No run in progress."); return; }
            // No point queuing a second change while the run is already moving between levels.
            if (DevActions.LevelChangeBusy()) return;
            // Recorded before the change, so the run keeps its place.
            rm.previousRunLevel = rm.levelCurrent;                   // so "go back" still works
            string pick = Chosen;   // a one-off pick is cleared inside ChangeLevel
            rm.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
            DevActions.NotifyF(string.IsNullOrEmpty(pick) ? "Another map, same point in the run…" : "{0}, same point in the run…", pick);
        }

        // A change to a run level, or a normal change away from the lobby, lands on a level.
        private static bool LandsOnALevel(RunManager rm, RunManager.ChangeLevelType type)
            => type == RunManager.ChangeLevelType.RunLevel
               || (type == RunManager.ChangeLevelType.Normal && rm.levelCurrent == rm.levelLobby);

        // Runs in the RunManager.ChangeLevel prefix and sets debugLevel only for changes that
        // land on a level.
        internal static void Apply(RunManager rm, RunManager.ChangeLevelType type)
        {
            if (rm == null) return;
            // Minigames and the arena leave debugLevel exactly as it is.
            if (MiniGames.Active || SemiFunc.RunIsArena()) return;
            if (string.IsNullOrEmpty(Chosen))
            {
                // With no pick, any override is cleared, even one this code didn't set. This is
                // how a one-off pick is undone on the next change.
                if (rm.debugLevel != null) { Plugin.Log.LogInfo($"[LanviVan] Clearing a leftover level override ('{rm.debugLevel.name}')."); rm.debugLevel = null; }
                _oursIsSet = false;
                return;
            }
            if (!LandsOnALevel(rm, type)) // clear our leftover value without a warning
            {
                // Only clears an override this code set. The pick itself is kept for a later
                // change.
                if (_oursIsSet) { rm.debugLevel = null; _oursIsSet = false; }
                return;
            }
            var level = rm.levels?.FirstOrDefault(l => l != null && Pretty(l).Equals(Chosen, StringComparison.OrdinalIgnoreCase));
            // Nothing is set and the pick stays, so a later level list may still match it.
            if (level == null) { Plugin.Log.LogWarning($"[LanviVan] Map '{Chosen}' isn't in this run's level list."); return; } // keep pick — maybe it appears later
            rm.debugLevel = level;
            _oursIsSet = true;
            // A one-off clears the pick right away, so the next ChangeLevel finds it empty and
            // clears debugLevel.
            if (!Sticky) { Plugin.Log.LogInfo($"[LanviVan] Next level forced to '{Chosen}' (one-off)."); Chosen = ""; }
            else Plugin.Log.LogInfo($"[LanviVan] Every level forced to '{Chosen}'.");
        }

        private static bool _oursIsSet;
        public static string Chosen { get; set; } = "";
    }

    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    internal static class MapPickerPatch
    {
        /// <summary>
        /// Harmony binds this argument by name, so it must match the game's own parameter name.
        /// </summary>
        private static void Prefix(RunManager __instance, RunManager.ChangeLevelType _changeLevelType)
        {
            if (!Plugin.Ready) return;
            if (__instance != null && __instance.restarting) return;
            // Runs before the host check, so clients also drop their cached names.
            SpawnCatalog.Forget(); // about to change level — names cached from here no longer hold
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            try { MapPicker.Apply(__instance, _changeLevelType); }
            catch (Exception e) { Plugin.Log.LogWarning($"[LanviVan] Map pick failed: {e.Message}"); }
        }
    }
}
