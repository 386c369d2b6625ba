// Stand-in for SoloSeek (another mod: hide and seek, tag and freeze tag rounds). Only the types and
// members LanviVan's SeekBridge reaches by reflection, holding their state: the plug-in's config
// entries (on/off, mode, random draw, caught players turning seeker), the modes engine (phase,
// headline, rounds, roles, tally), the hunter picks and chosen map, and the kill allowances.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SoloSeek
{
    public enum GameMode { HideAndSeek, Tag, FreezeTag }

    [BepInPlugin("com.solo.repo.soloseek", "SoloSeek", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<GameMode> Mode;
        public static ConfigEntry<int> SeekerCount;
        public static ConfigEntry<bool> TaggedBecomeSeekers;
        internal static BepInEx.Logging.ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", false, "Party games on.");
            Mode = Config.Bind("General", "Mode", GameMode.HideAndSeek, "The game a round plays.");
            SeekerCount = Config.Bind("Round", "SeekerCount", 1, "Hunters the random draw picks when nobody is picked.");
            TaggedBecomeSeekers = Config.Bind("Round", "TaggedBecomeSeekers", false, "Caught players become seekers.");
        }
    }

    public static class HideAndSeek
    {
        public static string ChosenMap = "";
        static readonly HashSet<string> picked = new HashSet<string>();

        public static string[] MapNames() =>
            RunManager.instance == null ? new string[0] : RunManager.instance.levels.Select(l => l.name).ToArray();

        public static bool IsPreselected(string steamId) => picked.Contains(steamId);

        public static void TogglePreselected(string steamId) { if (!picked.Remove(steamId)) picked.Add(steamId); }

        public static void ClearPreselected() => picked.Clear();

        /// <summary>Goes on to the next run level.</summary>
        public static void NextLevel()
        {
            if (RunManager.instance == null) return;
            Plugin.Log.LogInfo("Next map.");
            RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.RunLevel);
        }
    }

    public static class Modes
    {
        static readonly Dictionary<string, string> roles = new Dictionary<string, string>();
        static int rounds;

        public static string Phase => RoundRunning ? "Running" : "Idle";
        public static string Headline { get; private set; } = "";
        public static bool RoundRunning { get; private set; }

        public static string Tally() => rounds == 0 ? "" : "Rounds played: " + rounds;

        public static string RoleNameOf(string steamId) => steamId != null && roles.TryGetValue(steamId, out var r) ? r : "";

        /// <summary>The picked hunters seek, or a random draw of SeekerCount when nobody is picked; the rest hide.</summary>
        public static void StartRound()
        {
            var ids = SemiFunc.PlayerGetAll().Select(SemiFunc.PlayerGetSteamID).Where(id => !string.IsNullOrEmpty(id)).ToList();
            var seekers = ids.Where(HideAndSeek.IsPreselected).ToList();
            if (seekers.Count == 0)
                seekers = ids.OrderBy(_ => Random.Range(0, 1000)).Take(Plugin.SeekerCount.Value).ToList();
            roles.Clear();
            foreach (var id in ids) roles[id] = seekers.Contains(id) ? "Seeker" : "Hider";
            RoundRunning = true;
            rounds++;
            Headline = Plugin.Mode.Value + ": " + seekers.Count + " seeker(s), " + (ids.Count - seekers.Count) + " hider(s)";
            Plugin.Log.LogInfo("Round " + rounds + " started (" + Headline + "); seekers " + string.Join(", ", seekers) + ".");
        }

        public static void StopRound(string reason)
        {
            RoundRunning = false;
            roles.Clear();
            Headline = reason ?? "";
            Plugin.Log.LogInfo("Round stopped: " + reason);
        }
    }

    public static class Enforcement
    {
        static readonly Dictionary<string, float> allowed = new Dictionary<string, float>();

        /// <summary>Lets one player's death through for a few seconds.</summary>
        public static void AllowKill(string steamId, float seconds)
        {
            if (steamId != null) allowed[steamId] = Time.time + seconds;
        }
    }
}
