using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LanviVan
{
    internal static class MapPicker
    {
        /// <summary>
        /// True only while debugLevel holds a level set by Apply, so non-level changes clear only
        /// that override.
        /// </summary>
        private static bool _oursIsSet;

        /// <summary>
        /// Stay on the chosen map for every level after this one, rather than
        /// for exactly one.
        /// </summary>
        public static bool Sticky
        {
            // Reads as false, and writes are dropped, while the config entry is null.
            get => Plugin.MapPickSticky != null && Plugin.MapPickSticky.Value;
            set
            {
                if (Plugin.MapPickSticky != null)
                    Plugin.MapPickSticky.Value = value;
            }
        }

        /// <summary>The map chosen for the next level, "" for none.</summary>
        public static string Chosen { get; set; } = "";

        /// <summary>The maps this run can play, by name: its level list without
        /// the lobby, menus, tutorial, recording, splash screen, shops and
        /// arenas.</summary>
        public static string[] Names()
        {
            var rm = RunManager.instance;
            if (rm == null || rm.levels == null)
                return new string[0];
            // Distinct shows levels with the same display name once; Apply then uses the first
            // match.
            return rm.levels
                .Where(l => l != null && IsPlayable(rm, l))
                .Select(Pretty)
                .Distinct()
                .ToArray();
        }

        private static bool IsPlayable(RunManager rm, Level level)
        {
            if (level == rm.levelLobby || level == rm.levelLobbyMenu ||
                level == rm.levelMainMenu || level == rm.levelTutorial ||
                level == rm.levelRecording || level == rm.levelSplashScreen)
                return false;
            if (rm.levelShop != null && rm.levelShop.Contains(level))
                return false;
            if (rm.levelArena != null && rm.levelArena.Contains(level))
                return false;
            return true;
        }

        /// <summary>
        /// "Level - Foo" becomes "Foo"; names without the prefix stay as they are.
        /// </summary>
        private static string Pretty(Level level) => level.name.Replace("Level - ", "");

        /// <summary>Advance to the next map in the list, "" wrapping to none.</summary>
        public static void Cycle()
        {
            var names = Names();
            if (names.Length == 0)
                return;
            // With names [A, B, C]: "" goes to A, A to B, C to "" (none), and a name not in the
            // list to A.
            int i = Array.IndexOf(names, Chosen);
            Chosen = i < 0 ? names[0] : (i + 1 >= names.Length ? "" : names[i + 1]);
        }

        public static void Clear() => Chosen = "";

        public static void Choose(string name)
        {
            // An empty or unknown name clears the choice rather than keeping the previous one.
            if (string.IsNullOrEmpty(name) || Array.IndexOf(Names(), name) < 0)
                Chosen = "";
            else
                Chosen = name;
        }

        /// <summary>Take the run to another map at the same point in the loop,
        /// right now.</summary>
        public static void GoNow()
        {
            if (!DevActions.Allowed(true))
                return;
            var rm = RunManager.instance;
            if (rm == null)
            {
                DevActions.Notify("No run in progress.");
                return;
            }
            rm.previousRunLevel = rm.levelCurrent;
            // Goes through the patched ChangeLevel, so Apply pins Chosen if one is set.
            rm.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
            DevActions.Notify(string.IsNullOrEmpty(Chosen) ? "Another map, same point in the run…" : $"{Chosen}, same point in the run…");
        }

        /// <summary>Whether this change builds a run level: always for a run
        /// level change, and for a normal change only when leaving the lobby.</summary>
        private static bool LandsOnALevel(RunManager rm, RunManager.ChangeLevelType type)
        {
            if (type == RunManager.ChangeLevelType.RunLevel)
                return true;
            // A normal change from the lobby starts a run level; other normal changes don't.
            return type == RunManager.ChangeLevelType.Normal && rm.levelCurrent == rm.levelLobby;
        }

        internal static void Apply(RunManager rm, RunManager.ChangeLevelType type)
        {
            if (rm == null)
                return;
            // Minigame levels and arenas build their own level in code.
            if (MiniGames.Active || SemiFunc.RunIsArena())
                return;

            // With no choice, any debugLevel is cleared, including one not set here.
            if (string.IsNullOrEmpty(Chosen))
            {
                // A leftover override would otherwise keep pinning a level.
                if (rm.debugLevel != null)
                {
                    Plugin.Log.LogInfo($"[LanviVan] Clearing a leftover level override ('{rm.debugLevel.name}').");
                    rm.debugLevel = null;
                }
                _oursIsSet = false;
                return;
            }
            if (!LandsOnALevel(rm, type))
            {
                // A debugLevel not set here is left alone on changes that build no run level.
                if (_oursIsSet)
                {
                    rm.debugLevel = null;
                    _oursIsSet = false;
                }
                return;
            }
            // Case-insensitive match on the display name; the first match is used.
            var level = rm.levels?.FirstOrDefault(l => l != null && Pretty(l).Equals(Chosen, StringComparison.OrdinalIgnoreCase));
            if (level == null)
            {
                Plugin.Log.LogWarning($"[LanviVan] Map '{Chosen}' isn't in this run's level list.");
                // Chosen is kept, so the next level change tries again.
                return;
            }

            // debugLevel pins the level the change builds.
            rm.debugLevel = level;
            _oursIsSet = true;

            // One-off: the choice is used up. debugLevel stays set until the next change, where an
            // empty Chosen clears it.
            if (!Sticky)
            {
                Plugin.Log.LogInfo($"[LanviVan] Next level forced to '{Chosen}' (one-off).");
                Chosen = "";
            }
            else
            {
                Plugin.Log.LogInfo($"[LanviVan] Every level forced to '{Chosen}'.");
            }
        }
    }

    /// <summary>Apply the chosen map whenever a level change starts, on the
    /// host or in singleplayer.</summary>
    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    internal static class MapPickerPatch
    {
        private static void Prefix(RunManager __instance, RunManager.ChangeLevelType _changeLevelType)
        {
            if (!Plugin.Ready)
                return;
            // Runs on every level change, clients included, before the host check.
            SpawnCatalog.Forget();
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;
            try
            {
                MapPicker.Apply(__instance, _changeLevelType);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[LanviVan] Map pick failed: {e.Message}");
            }
        }
    }
}
