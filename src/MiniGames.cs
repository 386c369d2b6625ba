using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using SoloShared;

namespace LanviVan
{
    // Side games from the arenas: Race, Sumo or Battle Royale. The host can
    // take the run into one and back, and when a run is lost one of them is
    // picked as the endgame.
    internal static class MiniGames
    {
        static bool _arrived;
        static Level _returnTo;

        public static bool Active { get; private set; }

        // ----- what exists to play -----

        public static List<Level> Levels()
        {
            var rm = RunManager.instance;
            if (rm == null || rm.levelArena == null) return new List<Level>();
            // An empty list, never null, when there is no run or no arena list. Null entries are
            // skipped.
            return rm.levelArena.Where(l => l != null).ToList();
        }

        public static string PrettyName(Level level)
        {
            // Example: "Level - Arena X" gives "X".
            return level == null ? "?" : level.name.Replace("Level - ", "").Replace("Arena ", "");
        }

        static string LoadoutFor(Level arena, bool sumo)
        {
            return sumo ? Plugin.SumoLoadout.Value :
                   IsRace(arena) ? Plugin.RaceLoadout.Value :
                   Plugin.ArenaLoadout.Value;
        }

        public static bool IsRace(Level arena)
        {
            return arena != null &&
                   arena.name.IndexOf("race", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ----- choosing an endgame (ChangeLevel patch) -----

        // The configured pool is used for "Random" or an empty choice;
        // otherwise the single chosen game. Race takes the first race arena,
        // Sumo and BattleRoyale the first other arena.
        internal static bool ChooseEndgame(RunManager rm)
        {
            string choice = (Plugin.EndgameChoice.Value ?? "").Trim();
            // Duplicate names weight the draw. "Race,Race,Sumo" picks Race two times in three.
            var picks = choice.Length <= 0 || choice.Equals("Random", System.StringComparison.OrdinalIgnoreCase)
                ? (Plugin.EndgamePool.Value ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList()
                : new List<string> { choice };
            if (picks.Count == 0) return false;

            List<Level> list = Levels();
            // Race uses the first race arena, and Sumo and BattleRoyale share the first other
            // arena. The bool in each pair marks Sumo.
            Level race = list.FirstOrDefault(IsRace);
            Level arena = list.FirstOrDefault(a => !IsRace(a));
            var pool = new List<KeyValuePair<Level, bool>>();
            foreach (string pick in picks)
            {
                if (pick.Equals("Race", System.StringComparison.OrdinalIgnoreCase) && race != null)
                {
                    pool.Add(new KeyValuePair<Level, bool>(race, false));
                    continue;
                }
                if (pick.Equals("Sumo", System.StringComparison.OrdinalIgnoreCase) && arena != null)
                {
                    pool.Add(new KeyValuePair<Level, bool>(arena, true));
                    continue;
                }
                if (pick.Equals("BattleRoyale", System.StringComparison.OrdinalIgnoreCase) && arena != null)
                {
                    pool.Add(new KeyValuePair<Level, bool>(arena, false));
                    continue;
                }
                Plugin.Log.LogWarning("[LanviVan] Endgame pool: '" + pick + "' is not a game here.");
            }
            // Returning false leaves debugLevel alone, so the level change goes on unchanged.
            if (pool.Count == 0) return false;

            // The int overload excludes the upper bound, so every index can come up.
            KeyValuePair<Level, bool> endgame = pool[UnityEngine.Random.Range(0, pool.Count)];
            rm.debugLevel = endgame.Key;
            ArenaRules.BeginEndgame(endgame.Value ? Plugin.SumoLoadout.Value :
                                    IsRace(endgame.Key) ? Plugin.RaceLoadout.Value :
                                    Plugin.ArenaLoadout.Value,
                                    endgame.Value);

            Plugin.Log.LogInfo("[LanviVan] Run over — endgame is " +
                (endgame.Value ? "Sumo" : PrettyName(endgame.Key)) + ".");
            return true;
        }

        // A failed level change out of a playable level (not the lobby, not
        // a shop, not an arena already) with more than one player.
        internal static bool IsEndgameEntry(RunManager rm, bool levelFailed)
        {
            if (!levelFailed || rm == null || rm.levelCurrent == null) return false;
            if (rm.levelCurrent == rm.levelLobby || SemiFunc.IsLevelShop(rm.levelCurrent)) return false;
            if (SemiFunc.IsLevelArena(rm.levelCurrent)) return false;
            // Never with one player.
            return SemiFunc.PlayerGetAll().Count > 1;
        }

        // Stores the choice if it names one of EndgameChoices.
        public static void SetEndgameChoice(string choice)
        {
            int i = System.Array.FindIndex(EndgameChoices,
                x => x.Equals(choice, System.StringComparison.OrdinalIgnoreCase));
            if (i >= 0) Plugin.EndgameChoice.Value = EndgameChoices[i];
        }

        public static void CycleEndgameChoice()
        {
            int i = System.Array.FindIndex(EndgameChoices,
                x => x.Equals(Plugin.EndgameChoice.Value, System.StringComparison.OrdinalIgnoreCase));
            // Example: an unknown stored value gives index -1, and (-1 + 1 + 4) % 4 = 0 gives
            // "Random". "Sumo" wraps to "Random" as well.
            Plugin.EndgameChoice.Value = EndgameChoices[(i + 1 + EndgameChoices.Length) % EndgameChoices.Length];
        }

        // ----- playing one (the dev action) -----

        // Take the run into the arena: save it first, remember where to
        // return, arm the arena rules and change level.
        public static void Play(Level arena, bool sumo = false)
        {
            if (!DevActions.Allowed(true)) return;
            RunManager rm = RunManager.instance;
            if (rm == null || arena == null) { DevActions.Notify("No run in progress."); return; }
            if (SemiFunc.RunIsArena()) { DevActions.Notify("Already in a mini-game."); return; }

            DevActions.SaveRunNow(true);   // leaving levels mid-wave: don't lose it
            _returnTo = ChooseReturn(rm);
            // These are set before ChangeLevel, whose patched prefix reads Active. Outside an
            // arena InterceptExit does nothing, so the trip in is not redirected.
            Active = true;
            _arrived = false;

            string label = sumo ? "Sumo" : PrettyName(arena);
            ArenaRules.Begin(LoadoutFor(arena, sumo), sumo);
            // The arena is set as debugLevel just before the change, and InterceptExit sets
            // debugLevel the same way for the trip back.
            rm.debugLevel = arena;
            rm.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
            Plugin.Log.LogInfo("[LanviVan] Mini-game: " + label +
                "; returning to " + (_returnTo != null ? _returnTo.name : "the shop") + " afterwards.");
            DevActions.Notify(label + " — the run is waiting for you.");
        }

        public static void Leave()
        {
            if (!DevActions.Allowed(true)) return;
            RunManager rm = RunManager.instance;
            if (rm == null || !SemiFunc.RunIsArena()) { DevActions.Notify("Not in a mini-game."); return; }
            DevActions.Notify("Back to the run…");
            // The prefix sends this change to the remembered return level through InterceptExit.
            rm.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        }

        // Prefer the shop levels — the game's own "between waves" spots, with
        // vendors in them — else the lobby.
        static Level ChooseReturn(RunManager rm)
        {
            // Exact and case-sensitive: only "Lobby" picks the lobby.
            if (Plugin.MiniGameReturn.Value == "Lobby") return rm.levelLobby;
            if (rm.levelShop != null && rm.levelShop.Count > 0)
                return rm.levelShop[UnityEngine.Random.Range(0, rm.levelShop.Count)];
            return rm.levelLobby;
        }

        // A cleared arena is treated as success, whatever it passes in.
        internal static bool InterceptExit(RunManager rm, ref bool levelFailed)
        {
            if (!Active || rm == null || !SemiFunc.RunIsArena()) return false;
            // Cleared before the prefix returns, so the original ChangeLevel sees a success.
            levelFailed = false;
            // Falls back to a fresh choice when no return level is stored.
            Level dest = _returnTo ?? ChooseReturn(rm);
            rm.debugLevel = dest;
            Plugin.Log.LogInfo("[LanviVan] Mini-game over — returning to " + dest?.name + ".");
            DevActions.Notify("Mini-game over — back to the run.");
            return true;
        }

        // Per frame: notice arrival and the return to the run, then close the
        // arena's extensions out — after the room is gone.
        public static void Tick()
        {
            if (!Active || RunManager.instance == null) return;
            if (SemiFunc.RunIsArena())
            {
                _arrived = true;
                return;
            }
            // Until the arena has been reached, not being in one means the move has not happened
            // yet.
            if (!_arrived) return;          // still in the level we left
            ArenaRules.End();               // arena cleanup now, not at arrival
            Forget();
            // Clears the override, so later level changes are no longer sent to the arena or the
            // return level.
            RunManager.instance.debugLevel = null;
            Plugin.Log.LogInfo("[LanviVan] Mini-game session closed — back in the run.");
        }

        public static void Forget()
        {
            Active = false;
            _arrived = false;
            _returnTo = null;
        }

        // "Random" plus each endgame by name.
        internal static readonly string[] EndgameChoices = { "Random", "BattleRoyale", "Race", "Sumo" };
    }

    // Runs before every level change on the host: leaving an active
    // mini-game goes back to the run, and a lost run picks an endgame.
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    static class MiniGameExitPatch
    {
        static void Prefix(RunManager __instance, ref bool _levelFailed,
                           RunManager.ChangeLevelType _changeLevelType)
        {
            // Only the master client or a single player decides where a level change goes.
            if (!Plugin.Ready || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            try
            {
                // The arena exit is handled first. It clears levelFailed, so leaving an arena
                // never starts an endgame.
                if (MiniGames.InterceptExit(__instance, ref _levelFailed)) return;
                if (MiniGames.IsEndgameEntry(__instance, _levelFailed))
                    MiniGames.ChooseEndgame(__instance);
            }
            catch (System.Exception e)
            {
                // Errors are logged and swallowed. The prefix returns void, so the original
                // ChangeLevel always runs.
                Plugin.Log.LogWarning("[LanviVan] Mini-game hook failed: " + e.Message);
            }
        }
    }
}
