/*
 * Starts the plugin. It binds every setting to the plugin's BepInEx configuration file and keeps
 * each one in an internal static field, so other code can read Plugin.SomeSetting.Value. Then it
 * creates a runtime object that survives scene loads, initialises translations, applies every
 * Harmony patch in the assembly and the relay's, and logs the patched methods. Awake turns
 * automatic saving off around the setup, so the binds write the file once in a finally block
 * instead of once each. Inside AwakeBody the order matters: logging comes first, the binds come
 * before ModToggle.ApplyPending and Ready, and Loc comes before PatchAll. With the timing harness
 * on, timestamps between the stages are logged as boot spans.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace LanviVan
{
    /// <summary>
    /// BepInEx reads the plugin's identity from these three constants. The Guid is used again as
    /// the Harmony instance id in AwakeBody.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also passed to new Harmony(Guid). Every patch this plugin applies is registered under
        /// this id, and the instance's GetPatchedMethods lists only methods patched under it.
        /// </summary>
        public const string Guid = "com.solo.repo.lanvivan";
        /// <summary>
        /// Used in the plugin attribute, handed to Loc.Init as the plugin's name, and printed in
        /// the load line.
        /// </summary>
        public const string Name = "LanviVan";
        public const string Version = "1.3.0";

        /// <summary>
        /// Assigned from BaseUnityPlugin.Logger at the top of AwakeBody, before any other step.
        /// Later boot code and the delegates handed to Loc.Init can then log through it. Being
        /// static, it is reachable from code that holds no Plugin reference.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Stays null until AwakeBody assigns it, after PatchAll has returned and just before
        /// Relay.Install. The instance's own Config refers to the same file earlier than that.
        /// </summary>
        internal static ConfigFile Cfg;
        /// <summary>
        /// Becomes true only after ModToggle.ApplyPending returns, not right after the last bind.
        /// Nothing in this class sets it back to false.
        /// </summary>
        internal static bool Ready;          // set once the settings are bound
        /// <summary>
        /// The loaded plugin component. Stored first thing in AwakeBody, before any setting is
        /// bound.
        /// </summary>
        internal static Plugin Instance;

        /// <summary>
        /// Each entry holds the value read from the file, or its default on a first run. .Value
        /// follows any later edits. Entries bound with an AcceptableValueRange are clamped by
        /// BepInEx: a file value of 20 for ThirdPersonDistance is read back as 10.
        /// </summary>
        internal static ConfigEntry<bool> ThirdPerson;
        internal static ConfigEntry<float> ThirdPersonDistance;
        internal static ConfigEntry<float> ThirdPersonHeight;
        /// <summary>
        /// A plain string with no acceptable-value list, so BepInEx stores whatever text is in the
        /// file. The names in its description are not enforced when it is bound.
        /// </summary>
        internal static ConfigEntry<string> EyeEffect;
        internal static ConfigEntry<string> FlashlightColor;
        internal static ConfigEntry<bool> WingsAlwaysShow;
        /// <summary>
        /// Also an unvalidated string. Only its default, Off, is fixed here.
        /// </summary>
        internal static ConfigEntry<string> SpinMode;
        internal static ConfigEntry<float> SpinSpeed;
        internal static ConfigEntry<bool> SpinFreeze;
        /// <summary>
        /// Uses the Key enum of the Unity Input System. BepInEx writes enum entries into the file
        /// by name, so the file holds Backquote rather than a number.
        /// </summary>
        internal static ConfigEntry<Key> MenuKey;
        internal static ConfigEntry<bool> MenuGameStyle;
        /// <summary>
        /// Clamped to 0.05–1, so the menu background can never be set fully transparent from the
        /// file.
        /// </summary>
        internal static ConfigEntry<float> MenuOpacity;
        /// <summary>
        /// One scale for the whole menu, clamped to 0.75–3 with a default of 2.
        /// </summary>
        internal static ConfigEntry<float> MenuScale;
        internal static ConfigEntry<float> MenuWidth;    // remembered window size, drag the corner grip
        internal static ConfigEntry<float> MenuHeight;
        internal static ConfigEntry<float> MenuX;        // remembered window position
        internal static ConfigEntry<float> MenuY;
        /// <summary>
        /// Defaults to false, so a map pick is used for one level change unless this is turned on.
        /// </summary>
        internal static ConfigEntry<bool> MapPickSticky;    // keep the map pick across level changes (off = one-shot)
        internal static ConfigEntry<bool> ShowMenuKeyInSettings; // the key row in the game's own Controls settings
        internal static ConfigEntry<string> MenuKeyRowLabel;
        /// <summary>
        /// One string holding every pair. Editing it replaces the whole default, so adding a
        /// language means keeping the existing pairs in the same text.
        /// </summary>
        internal static ConfigEntry<string> MenuKeyRowTranslations; // label per language, code=text|code=text
        /// <summary>
        /// Clamped to 50–5000.
        /// </summary>
        internal static ConfigEntry<int> SpawnListMax;    // how many rows the spawn lists draw, and the truncation notice
        /// <summary>
        /// Both overscan axes accept −400 to 800. A negative value shrinks the area the window may
        /// use instead of growing it.
        /// </summary>
        internal static ConfigEntry<float> MenuOverscanX;  // extra reach past the game's screen size, per axis
        internal static ConfigEntry<float> MenuOverscanY;
        internal static ConfigEntry<bool> ClownExtractionEnabled;
        internal static ConfigEntry<bool> ClownRequiresEnough;   // grab only finishes if value covers goal
        /// <summary>
        /// Defaults to true, paired with the shipped coordinates below, so a first run already has
        /// a saved spot.
        /// </summary>
        internal static ConfigEntry<bool> ClownSpotSaved;       // is there a saved clown position?
        internal static ConfigEntry<float> ClownSpotX;          // saved position of the clown
        internal static ConfigEntry<float> ClownSpotY;
        internal static ConfigEntry<float> ClownSpotZ;
        /// <summary>
        /// Stored as Euler angles in three separate floats, the same way as the position.
        /// </summary>
        internal static ConfigEntry<float> ClownSpotRotX;       // saved rotation (euler)
        internal static ConfigEntry<float> ClownSpotRotY;
        internal static ConfigEntry<float> ClownSpotRotZ;

        // The spot this ships with, so a fresh install has a working spot without
        // anyone having to stand somewhere and save one first. Only ever a default.
        internal const float DefaultClownSpotX = -2.114112f;
        /// <summary>
        /// These three constants are the bind defaults for ClownSpotX/Y/Z. A value already in the
        /// file wins, so changing them only affects a file that lacks those keys.
        /// </summary>
        internal const float DefaultClownSpotY = -0.02088949f;
        internal const float DefaultClownSpotZ = 1.469957f;
        internal static ConfigEntry<float> ClownYawOffset; // extra turn applied to the clown (degrees)
        internal static ConfigEntry<bool> ClownLocked;          // bolt the clown so it can't be moved
        /// <summary>
        /// Defaults to false, while ClownSpotSaved defaults to true.
        /// ClownExtraction.AdoptDefaultSpot runs at boot after both are bound and before any patch.
        /// </summary>
        internal static ConfigEntry<bool> ClownDefaultApplied;  // whether the shipped spot above has been handed out once
        /// <summary>
        /// Clamped to 1–25. 1 is described as the unchanged speed.
        /// </summary>
        internal static ConfigEntry<float> TokenSpeed;
        internal static ConfigEntry<bool> CartDimensionEnabled;
        /// <summary>
        /// Comma-separated names, tried best first against the current level's valuables.
        /// </summary>
        internal static ConfigEntry<string> CartContentsPrefab;
        /// <summary>
        /// The loot and orb switches below are separate boolean entries in two sections, Orbs and
        /// Protection. Each is bound, read and saved on its own.
        /// </summary>
        internal static ConfigEntry<bool> ImmortalOrbs;
        internal static ConfigEntry<bool> IndestructibleValuables;
        internal static ConfigEntry<bool> ProtectValuables;
        internal static ConfigEntry<bool> ProtectOrbs;
        internal static ConfigEntry<bool> ProtectWeapons;
        internal static ConfigEntry<bool> ProtectCarts;
        internal static ConfigEntry<bool> ProtectCrates;
        /// <summary>
        /// The interval and the batch size together set how fast a category is moved. With the
        /// defaults of 5 objects every 0.1 s, 100 objects need 20 batches, about two seconds.
        /// </summary>
        internal static ConfigEntry<float> ItemTeleportInterval;
        internal static ConfigEntry<int> ItemTeleportBatch;
        internal static ConfigEntry<bool> InfiniteChargingStation;
        internal static ConfigEntry<bool> ChargingStationHeals;
        /// <summary>
        /// An int clamped to 1–100 health per second. At the default 5, a 50-point deficit takes
        /// ten seconds inside the 3 m radius.
        /// </summary>
        internal static ConfigEntry<int> ChargingStationHealRate;
        internal static ConfigEntry<float> ChargingStationHealRadius;
        /// <summary>
        /// Host-side check. Going by its description, a guest with two Range upgrades may reach 4 +
        /// 2 = 6 m plus some lag slack.
        /// </summary>
        internal static ConfigEntry<bool> HostOnlyReach;
        internal static ConfigEntry<bool> GodFullHealth;
        internal static ConfigEntry<bool> GodVoidRescue;
        /// <summary>
        /// Clamped to −200–0. The default −25 is well above the −100 named in the description, so
        /// this rescue acts first.
        /// </summary>
        internal static ConfigEntry<float> GodVoidDepth;
        internal static ConfigEntry<bool> GodAutoRevive;
        /// <summary>
        /// Shares the key name AutoRevive with the Godmode entry, but the sections differ
        /// (Moderation and Godmode), so they are two independent settings.
        /// </summary>
        internal static ConfigEntry<bool> AutoRevive;
        internal static ConfigEntry<float> AutoReviveDelay;
        internal static ConfigEntry<string> AutoReviveWhere;
        /// <summary>
        /// Uses Name:Limit with a colon, unlike the mini-game loadouts, which use Name=Level.
        /// </summary>
        internal static ConfigEntry<string> UpgradeLimits;
        internal static ConfigEntry<bool> BigMoney;
        /// <summary>
        /// An int clamped to 1000–2,000,000,000, which sits under int.MaxValue of 2,147,483,647, so
        /// the configured figure itself can never wrap.
        /// </summary>
        internal static ConfigEntry<int> FillMoney;
        internal static ConfigEntry<int> FillMaxObjects;
        internal static ConfigEntry<float> FillGap;
        internal static ConfigEntry<float> FillHeight;
        internal static ConfigEntry<bool> FillFullHeight;
        /// <summary>
        /// Comma-separated rarity names. An empty string is a valid value meaning no crates.
        /// </summary>
        internal static ConfigEntry<string> FillCrateTypes;
        internal static ConfigEntry<bool> LateRepoHostOnly;
        internal static ConfigEntry<bool> LockOtherPlayers;
        internal static ConfigEntry<bool> GameToolsGuests;
        internal static ConfigEntry<bool> ClearPowersForGames;
        internal static ConfigEntry<bool> DumpTranslationList;
        internal static ConfigEntry<bool> RestorePowersAfterGames;
        /// <summary>
        /// Written as id:1|id:0 pairs and empty by default.
        /// </summary>
        internal static ConfigEntry<string> GuestAccessList;
        internal static ConfigEntry<bool> ShareBanList;
        internal static ConfigEntry<string> MiniGameReturn;
        /// <summary>
        /// Plain string. Only Random defers to EndgamePool; any other value is used as named.
        /// </summary>
        internal static ConfigEntry<string> EndgameChoice;
        internal static ConfigEntry<string> EndgamePool;
        internal static ConfigEntry<string> ArenaLoadout;
        internal static ConfigEntry<string> SumoLoadout;
        internal static ConfigEntry<string> RaceLoadout;
        internal static ConfigEntry<bool> SumoNoItems;
        /// <summary>
        /// Extra lives on top of the one the game gives: the default 2 means three lives each in
        /// sumo.
        /// </summary>
        internal static ConfigEntry<int> SumoExtraLives;
        internal static ConfigEntry<int> BrawlExtraLives;
        internal static ConfigEntry<float> ArenaRespawnHeight;
        internal static ConfigEntry<float> ArenaRespawnDelay;
        internal static ConfigEntry<bool> SaveInPublicLobbies;
        /// <summary>
        /// Clamped to 1–20 with a default of 6.
        /// </summary>
        internal static ConfigEntry<int> MaxPlayers;
        /// <summary>
        /// Defaults to true. Its description names flight and noclip as the only exceptions.
        /// </summary>
        internal static ConfigEntry<bool> HostOnlyEverything;
        internal static ConfigEntry<bool> BlockMapInMenu;
        internal static ConfigEntry<bool> GuardPlayerEyes;
        internal static ConfigEntry<bool> RunInBackground;
        internal static ConfigEntry<bool> VoiceMonitorEnabled;
        /// <summary>
        /// Compared against a smoothed loudness level. Clamped to 0.02–1.
        /// </summary>
        internal static ConfigEntry<float> VoiceLoudThreshold;
        internal static ConfigEntry<float> VoicePeakDecay;
        internal static ConfigEntry<bool> VoiceNotify;
        internal static ConfigEntry<float> VoiceNotifySeconds;
        internal static ConfigEntry<bool> PhysicsTuningEnabled;
        internal static ConfigEntry<float> PhysicsSleepThreshold;
        internal static ConfigEntry<float> PhysicsMaxDeltaTime;
        internal static ConfigEntry<int> PhysicsSolverIterations;
        internal static ConfigEntry<int> PhysicsSolverVelocityIterations;
        /// <summary>
        /// Steps per second, clamped to 20–60. As arithmetic, 50 steps is 0.02 s each and 40 steps
        /// is 0.025 s.
        /// </summary>
        internal static ConfigEntry<float> PhysicsTickRate;
        internal static ConfigEntry<bool> PhysicsSleepDistant;
        internal static ConfigEntry<float> PhysicsSleepDistance;
        /// <summary>
        /// F3 by default. The other performance entries below are booleans and intervals that this
        /// key does not change.
        /// </summary>
        internal static ConfigEntry<Key> PerfOverlayKey;
        internal static ConfigEntry<bool> PerfLogging;
        /// <summary>
        /// Counting stops at 4096 levels, per its description.
        /// </summary>
        internal static ConfigEntry<bool> CapUpgradeLoops;
        internal static ConfigEntry<bool> SteadyAimAtHighFps;
        internal static ConfigEntry<float> PerfLogInterval;
        internal static ConfigEntry<bool> PerfFrameTimings;
        internal static ConfigEntry<bool> PerfTimingHarness;   // dev-only per-hook timing log (PerfTiming), for measuring
        internal static ConfigEntry<bool> SharedUpgradesEnabled;
        internal static ConfigEntry<bool> MapUpgradesEnabled;
        /// <summary>
        /// Clamped to 0–30. With MapUpgradesRandom on, this is the upper bound of the roll, not a
        /// fixed count.
        /// </summary>
        internal static ConfigEntry<int> MapUpgradesCount;
        internal static ConfigEntry<bool> MapUpgradesRandom;
        internal static ConfigEntry<string> MapUpgradesExclude;
        internal static ConfigEntry<bool> UpgradeCapsEnabled;
        internal static ConfigEntry<float> UpgradeCapRevertDelay;
        internal static ConfigEntry<float> FlightSpeed;
        /// <summary>
        /// Metres per tow tick. At the described 15 ticks a second, the default 2.5 caps towing at
        /// 37.5 m/s, and the 20 maximum at 300 m/s.
        /// </summary>
        internal static ConfigEntry<float> TowStep;
        internal static ConfigEntry<float> PunishInterval;
        /// <summary>
        /// Stamina levels granted by the toggle. Going by its description, 500 levels at +10 energy
        /// each make a 5000-point bar.
        /// </summary>
        internal static ConfigEntry<int> InfiniteSprintAmount;
        internal static ConfigEntry<bool> AntiCheatEnabled;
        internal static ConfigEntry<bool> AntiCheatNotify;
        /// <summary>
        /// The two speed limits are separate ranges, 6–60 and 20–500. The file decides how they
        /// relate.
        /// </summary>
        internal static ConfigEntry<float> AntiCheatMaxSpeed;
        internal static ConfigEntry<float> AntiCheatTeleportSpeed;
        internal static ConfigEntry<int> AntiCheatUpgradeJump;
        /// <summary>
        /// Key.None by default, so this action has no hotkey until one is set. The other hotkeys
        /// default to F7–F10.
        /// </summary>
        internal static ConfigEntry<Key> MaxUpgradesKey;
        internal static ConfigEntry<Key> GodModeKey;
        internal static ConfigEntry<Key> OneShotKey;
        internal static ConfigEntry<Key> FlightKey;
        internal static ConfigEntry<Key> NoclipKey;
        /// <summary>
        /// The three Amounts entries are starting figures for menu actions. Only UpgradeAmount and
        /// TargetLevel are range-checked. CashAmount accepts any int.
        /// </summary>
        internal static ConfigEntry<int> UpgradeAmount;
        internal static ConfigEntry<int> TargetLevel;
        internal static ConfigEntry<int> CashAmount;
        /// <summary>
        /// Matched as a substring of item names, so the default "gun" selects any item whose name
        /// contains it.
        /// </summary>
        internal static ConfigEntry<string> GunItemName;
        internal static ConfigEntry<string> GunDisplayName;
        internal static ConfigEntry<bool> BoomstickNoEnergy;
        internal static ConfigEntry<bool> BoomstickOneShot;
        /// <summary>
        /// Radius, fuse and cap below shape one chain. The cap limits its size, and each grenade
        /// joins a chain once.
        /// </summary>
        internal static ConfigEntry<bool> GrenadeChainReaction;
        internal static ConfigEntry<float> GrenadeChainRadius;
        internal static ConfigEntry<float> GrenadeChainDelay;
        internal static ConfigEntry<int> GrenadeChainMax;
        internal static ConfigEntry<bool> SpawnEnemiesPermanent;
        internal static ConfigEntry<int> SpawnCount;
        /// <summary>
        /// Defaults to true. Its description limits it to multiplayer.
        /// </summary>
        internal static ConfigEntry<bool> SpawnUseHostPool;
        internal static ConfigEntry<bool> AlwaysDropOrbs;
        internal static ConfigEntry<int> SpawnRateMultiplier;
        /// <summary>
        /// Comma-separated name=Size pairs. The name is matched anywhere in a monster's name, so
        /// one entry covers every variant.
        /// </summary>
        internal static ConfigEntry<string> OrbSizeOverrides;
        /// <summary>
        /// Defaults to false. When on, the 4 key swaps with the third slot rather than adding a
        /// slot.
        /// </summary>
        internal static ConfigEntry<bool> FourthInventorySlot;

        /// <summary>
        /// Unity calls this once when BepInEx creates the plugin component.
        /// </summary>
        private void Awake()
        {
            // Every config bind below defines a fresh, default-valued entry and would mark the
            // file for saving on its own. Save once at the end instead.
            Config.SaveOnConfigSet = false;
            // If AwakeBody throws partway, the finally block still saves the entries bound so far
            // and turns auto-saving back on. The exception then continues on to BepInEx.
            try { AwakeBody(); }
            finally
            {
                // Taken right before the save, so the logged span measures Config.Save alone.
                long save = Stopwatch.GetTimestamp();
                // One write for the whole boot. On a first run this produces a complete file
                // holding every default.
                Config.Save();
                // Turns per-change saving back on, so settings changed after boot are written to
                // disk immediately.
                Config.SaveOnConfigSet = true;
                // PerfTiming.On was copied from the harness setting inside AwakeBody. If AwakeBody
                // threw before that copy, On keeps whatever it held before.
                if (PerfTiming.On)
                    PerfTiming.LogSpan("boot: single config save", save, Stopwatch.GetTimestamp());
            }
        }
        /// <summary>
        /// Does all of the setup. It is kept apart from Awake so that Awake can wrap it in the
        /// single-save try/finally.
        /// </summary>
        private void AwakeBody()
        {
            // Start of both the config-binds span and the Awake-total span logged at the end.
            long tBindStart = Stopwatch.GetTimestamp();
            // Instance and Log are set before any bind, so anything reached during the rest of
            // boot can already use them.
            Instance = this;
            Log = Logger;

            // Configuration is read from and written to BepInEx/config/com.solo.repo.lanvivan.cfg.
            ThirdPerson = Config.Bind("Visuals", "ThirdPerson", false,
                "Pull the camera back behind you and render your own body. Only your own screen changes; "
                + "nobody else sees anything different.");
            // Clamped to 0.5–10. Height below accepts −2–5, so the camera can also sit below head
            // level.
            ThirdPersonDistance = Config.Bind("Visuals", "ThirdPersonDistance", 2.5f,
                new ConfigDescription("How far behind you the camera sits.", new AcceptableValueRange<float>(0.5f, 10f)));
            ThirdPersonHeight = Config.Bind("Visuals", "ThirdPersonHeight", 0.5f,
                new ConfigDescription("How far above you the camera sits.", new AcceptableValueRange<float>(-2f, 5f)));
            EyeEffect = Config.Bind("Visuals", "EyeEffect", "None",
                "Permanent eye override: None, Red, Green, Love, CeilingEye or Inverted. "
                + "This one the game syncs itself, so other players do see it.");
            FlashlightColor = Config.Bind("Visuals", "FlashlightColor", "Default",
                "Flashlight colour: Default, White, Red, Green, Blue, Purple, Orange, Pink, Cyan, Yellow.");
            // Going by its description, the pose is written into the rotation this client already
            // broadcasts, so other players see it.
            SpinMode = Config.Bind("Visuals", "SpinMode", "Off",
                "Spin, nod or upside-down pose. Written into the rotation your client already broadcasts, "
                + "so teammates see it whether or not they have the mod.");
            // Turns per second, clamped to 0.1–5. SpinFreeze below holds the angle rather than
            // zeroing the speed.
            SpinSpeed = Config.Bind("Visuals", "SpinSpeed", 0.3f,
                new ConfigDescription("Turns per second for the spinning poses.", new AcceptableValueRange<float>(0.1f, 5f)));
            SpinFreeze = Config.Bind("Visuals", "SpinFreeze", false,
                "Hold the current angle instead of continuing to turn.");
            WingsAlwaysShow = Config.Bind("Visuals", "WingsAlwaysShow", false,
                "Keep the tumble wings visible all the time instead of only while gliding.");
            MenuScale = Config.Bind("Menu", "Scale", 2f, new ConfigDescription(
                "Size of the whole menu: the text, and the buttons and spacing around it, together. One setting for "
                + "every tab. Also on the A- / A+ buttons along the bottom of the menu and the slider under "
                + "Settings > Menu, which applies when you let go of it.",
                new AcceptableValueRange<float>(0.75f, 3f)));
            // Width and height have separate ranges (300–8000 and 220–6000). A saved size below
            // them is raised to the minimum on load.
            MenuWidth = Config.Bind("Menu", "Width", 1400f, new ConfigDescription(
                "Remembered menu width in pixels; drag the corner grip to change it. Anything bigger than the screen "
                + "is drawn screen-sized.", new AcceptableValueRange<float>(300f, 8000f)));
            MenuHeight = Config.Bind("Menu", "Height", 950f, new ConfigDescription(
                "Remembered menu height in pixels; drag the corner grip to change it.", new AcceptableValueRange<float>(220f, 6000f)));
            MapPickSticky = Config.Bind("Menu", "MapPickSticky", false,
                "Keep the chosen map for every level change instead of spending it on the next one. Off by default "
                + "because a permanent pick is a trap: one made for a single round then holds the run on that level "
                + "for the rest of the evening, and the only way off is remembering to set it back to Random.");
            ShowMenuKeyInSettings = Config.Bind("Menu", "ShowKeyInGameSettings", true,
                "Add the menu key to the bottom of the game's own Controls settings, styled like the rest. It is a "
                + "copy of one of the game's rows rather than a real binding: our key is a mod setting, and registering "
                + "it properly would mean writing into the file the game rewrites and resets when somebody presses "
                + "Reset Controls.");
            MenuKeyRowLabel = Config.Bind("Menu", "KeyRowLabel", "LanviVan Menu",
                "What the row in the game's Controls settings is called, when there is no translation for the "
                + "language in use.");
            // The default is one long literal joined at compile time. Matching goes full code,
            // then language alone, then KeyRowLabel.
            MenuKeyRowTranslations = Config.Bind("Menu", "KeyRowLabelTranslations",
                "zh-Hans=LanviVan 菜单|zh-Hant=LanviVan 選單|ja=LanviVan メニュー|ko=LanviVan 메뉴|de=LanviVan-Menü|"
                + "fr=Menu LanviVan|es=Menú LanviVan|pt=Menu LanviVan|pt-BR=Menu LanviVan|it=Menu LanviVan|"
                + "ru=Меню LanviVan|uk=Меню LanviVan|pl=Menu LanviVan|nl=LanviVan-menu|sv=LanviVan-meny|"
                + "da=LanviVan-menu|nb=LanviVan-meny|no=LanviVan-meny|fi=LanviVan-valikko|cs=Nabídka LanviVan|"
                + "hu=LanviVan menü|ro=Meniu LanviVan|tr=LanviVan Menüsü|el=Μενού LanviVan|th=เมนู LanviVan|"
                + "vi=Menu LanviVan|id=Menu LanviVan|ar=قائمة LanviVan|he=תפריט LanviVan",
                "Translations of that row, as code=text separated by |, for example \"fr=Menu LanviVan\". "
                + "The game's language code is matched first in full (zh-Hans), then by its language alone (zh), "
                + "then it falls back to KeyRowLabel. The codes your copy of the game actually offers are written to "
                + "the log once, so anything missing or wrong here can be corrected. LanviVan is a name and is left "
                + "alone; only the word for menu is translated.");
            // The limit applies to the rows drawn, not to what a search matches. The description
            // says the list reports the overflow.
            SpawnListMax = Config.Bind("Menu", "SpawnListMax", 800, new ConfigDescription(
                "How many entries the Enemies, Items and Valuables lists will draw at once. Every one is a button laid "
                + "out every frame, so a few thousand is a visible stutter. When a search matches more than this the "
                + "list says so instead of leaving the rest out without a word.",
                new AcceptableValueRange<int>(50, 5000)));
            // Position ranges start at 0, so a window dragged to a negative coordinate is stored
            // as 0 the next time it is set.
            MenuX = Config.Bind("Menu", "X", 24f, new ConfigDescription(
                "Remembered menu position; drag the title bar to change it.", new AcceptableValueRange<float>(0f, 6000f)));
            MenuY = Config.Bind("Menu", "Y", 24f, new ConfigDescription(
                "Remembered menu position; drag the title bar to change it.", new AcceptableValueRange<float>(0f, 6000f)));
            // Bound before OverscanX, but the two are independent entries with identical ranges.
            MenuOverscanY = Config.Bind("Menu", "OverscanY", 0f, new ConfigDescription(
                "Extra height the menu is allowed to use, beyond what the game says the screen is. The window is kept "
                + "inside Screen.height so the resize grip and scrollbars stay reachable, but that figure doesn't "
                + "always match what you can actually see: a letterboxed or scaled display leaves room the game "
                + "doesn't report. Raise this until the menu reaches the bottom of your monitor. Also on the +/- "
                + "buttons along the bottom of the menu, which is easier because you can watch it move.",
                new AcceptableValueRange<float>(-400f, 800f)));
            MenuOverscanX = Config.Bind("Menu", "OverscanX", 0f, new ConfigDescription(
                "The same for width.", new AcceptableValueRange<float>(-400f, 800f)));
            MenuKey = Config.Bind("Menu", "MenuKey", Key.Backquote, "Key that opens/closes the LanviVan dev menu (default is the backtick / tilde key, left of 1).");
            MenuGameStyle = Config.Bind("Menu", "GameArtStyle", true, "Skin the menu like the game's CRT terminal (dark panel, phosphor green). Turn off for the plain Unity look.");
            // Only the background follows this value. Its description says text and borders stay
            // opaque.
            MenuOpacity = Config.Bind("Menu", "Opacity", 0.55f,
                new ConfigDescription("How solid the menu background is. Lower = more see-through. Text and borders "
                    + "stay fully visible either way. Applies live.", new AcceptableValueRange<float>(0.05f, 1f)));
            // Off by default. The four clown entries after it only matter once this is on.
            ClownExtractionEnabled = Config.Bind("Extraction", "ClownExtractionEnabled", false,
                "When an extraction point is activated, the host spawns a frozen, disarmed clown at it. "
                + "Grab the clown once to FINISH that extraction. While the clown is present the point won't "
                + "auto-complete, so it never 'goes off' the moment you pass the goal.");
            ClownRequiresEnough = Config.Bind("Extraction", "ClownRequiresEnough", true,
                "Only let a clown grab finish the extraction when there is already enough value in it to complete; "
                + "grabbing while short does nothing.");
            ClownSpotSaved = Config.Bind("Extraction", "ClownSpotSaved", true,
                "Whether a clown spot has been saved. True out of the box, using the spot this mod ships with; saving "
                + "your own from the menu overwrites it, and clearing it goes back to automatic placement.");
            // The shipped constants become the defaults here. ClownSpotSaved is already true by
            // default, so they take effect without a save from the menu.
            ClownSpotX = Config.Bind("Extraction", "ClownSpotX", DefaultClownSpotX, "Saved clown position, across the extraction point.");
            ClownSpotY = Config.Bind("Extraction", "ClownSpotY", DefaultClownSpotY, "Saved clown position, above the extraction point's floor.");
            ClownSpotZ = Config.Bind("Extraction", "ClownSpotZ", DefaultClownSpotZ, "Saved clown position, along the extraction point.");
            ClownSpotRotX = Config.Bind("Extraction", "ClownSpotRotX", 0f, "Saved clown facing, pitch.");
            ClownSpotRotY = Config.Bind("Extraction", "ClownSpotRotY", 0f, "Saved clown facing, yaw.");
            ClownSpotRotZ = Config.Bind("Extraction", "ClownSpotRotZ", 0f, "Saved clown facing, roll.");
            // Bound after the spot itself. It marks whether the shipped spot has been handed out,
            // so a later clear stays cleared.
            ClownDefaultApplied = Config.Bind("Extraction", "ClownDefaultApplied", false,
                "Whether the shipped clown spot has already been offered to this install. Set once, so clearing your "
                + "spot afterwards stays cleared rather than being filled in again.");
            // Clamped to ±180 degrees, clockwise seen from above. Only used for automatic
            // placement.
            ClownYawOffset = Config.Bind("Extraction", "ClownYawOffset", 0f,
                new ConfigDescription("Extra turn applied to the clown, in degrees clockwise seen from above. Only used "
                + "for automatic placement. A saved spot already stores the exact facing you set.",
                new AcceptableValueRange<float>(-180f, 180f)));
            ClownLocked = Config.Bind("Extraction", "ClownLocked", true,
                "Bolt the clown down so it can't be pushed or carried. Turn this OFF if you want to reposition it and save "
                + "a new spot.");
            ProtectValuables = Config.Bind("Protection", "Valuables", false, "Loot can't be broken. The strongest anti-grief switch there is, at the cost of removing all fragility from the run.");
            ProtectOrbs = Config.Bind("Protection", "Orbs", false, "Enemy orbs can't be broken.");
            ProtectWeapons = Config.Bind("Protection", "Weapons", false, "Guns, melee, grenades and mines can't be broken.");
            ProtectCarts = Config.Bind("Protection", "Carts", false, "Carts and vehicles can't be broken.");
            ProtectCrates = Config.Bind("Protection", "Crates", false, "Cosmetic crates can't be broken.");
            // Clamped to 0.02–2 seconds. Lower intervals move a category faster, at the cost of
            // the physics spike the queue exists to avoid.
            ItemTeleportInterval = Config.Bind("Items", "TeleportInterval", 0.1f,
                new ConfigDescription("Gap between batches when teleporting a category of objects. Moving a whole level "
                    + "at once spikes the physics step hard enough to stall the game, so they go in a queue.", new AcceptableValueRange<float>(0.02f, 2f)));
            // Objects per batch, 1–50.
            ItemTeleportBatch = Config.Bind("Items", "TeleportBatch", 5, new ConfigDescription("How many objects move per batch.", new AcceptableValueRange<int>(1, 50)));
            InfiniteChargingStation = Config.Bind("Station", "InfiniteCharge", false,
                "Charging stations stay permanently full, so no crystals are needed.");
            ChargingStationHeals = Config.Bind("Station", "HealsPlayers", false,
                "Standing at a charging station heals you. Applied from the host, so teammates without the mod are healed too.");
            // An int, so healing comes in whole health points per second.
            ChargingStationHealRate = Config.Bind("Station", "HealPerSecond", 5,
                new ConfigDescription("Health restored per second while in range.", new AcceptableValueRange<int>(1, 100)));
            // A float radius in metres, clamped to 0.5–15.
            ChargingStationHealRadius = Config.Bind("Station", "HealRadius", 3f,
                new ConfigDescription("How close you must be to the station to be healed, in metres.",
                new AcceptableValueRange<float>(0.5f, 15f)));
            IndestructibleValuables = Config.Bind("Orbs", "IndestructibleValuables", false,
                "No loot can ever be broken. The strongest anti-grief switch there is (nobody can smash the run's value), at the cost of removing all fragility from the game.");
            HostOnlyReach = Config.Bind("Moderation", "HostOnlyReach", false,
                "Refuse guests' grabs from further away than the game allows (4m plus 1m per Range upgrade they bought, "
                + "with a little slack for lag). Stops reach mods such as Unlimited Range working for anyone but you. "
                + "Checked on your machine as host, so it works on guests without LanviVan.");
            // An AcceptableValueList. A file value outside the five names is replaced by the first
            // one, InPlace.
            AutoReviveWhere = Config.Bind("Moderation", "AutoReviveWhere", "InPlace",
                new ConfigDescription("Where an auto-revived player is put. Reviving alone leaves them where they died, which after a "
                + "death deep in the level means walking all the way out again.",
                new AcceptableValueList<string>("InPlace", "Truck", "Extraction", "Cart", "Me")));
            // The first of three godmode backstops: full health, void rescue and auto-revive. Each
            // can be turned off on its own.
            GodFullHealth = Config.Bind("Godmode", "AlwaysFullHealth", true,
                "Hold a protected player at full health continuously. This is what makes godmode mean anything for "
                + "someone without the mod: their own client applies the damage and we cannot refuse it, but healing "
                + "them IS relayed to them, so it can be undone. Surviving then depends on no single hit exceeding "
                + "their whole bar.");
            GodVoidRescue = Config.Bind("Godmode", "VoidRescue", true,
                "Lift a protected player out of the void before the fall becomes a death. They go back to where they "
                + "were last stood on solid ground, which the game already works out for every player on the host.");
            // Must be at or below 0. A level with real floor lower than the value here would count
            // that floor as void.
            GodVoidDepth = Config.Bind("Godmode", "VoidDepth", -25f,
                new ConfigDescription(
                    "How far below the level counts as falling out of it. The game has its own rescue at -100, which is "
                    + "well past every death pit that would have killed them on the way down. This catches them first. "
                    + "Lower it if a level has legitimate ground below this depth.",
                    new AcceptableValueRange<float>(-200f, 0f)));
            // Godmode's own revive, separate from the Moderation AutoRevive bound just below.
            GodAutoRevive = Config.Bind("Godmode", "AutoRevive", true,
                "Put a protected player straight back up if something killed them anyway. The backstop rather than the "
                + "plan. A kill you asked for on purpose is left alone.");
            AutoRevive = Config.Bind("Moderation", "AutoRevive", false,
                "Automatically bring dead teammates back. Uses the game's own revive, so it works on players without the mod. "
                + "Anyone under the kill/revive punishment loop is skipped.");
            // Seconds between sweeps, clamped to 1–60.
            AutoReviveDelay = Config.Bind("Moderation", "AutoReviveDelay", 5.0f,
                new ConfigDescription("Seconds between auto-revive sweeps.", new AcceptableValueRange<float>(1f, 60f)));
            // Limits are parsed from text, so a misspelled name is simply one more pair in the
            // string. Names left out stay uncapped.
            UpgradeLimits = Config.Bind("UpgradeCaps", "Limits", "Speed:5, Strength:15",
                "Per-upgrade ceilings as Name:Limit pairs, comma separated. Any of the thirteen upgrades can be capped: "
                + "Health, Stamina, ExtraJump, Launch, TumbleClimb, TumbleWings, Speed, CrouchRest, Strength, Throw, "
                + "Range, MapPlayerCount, DeathHeadBattery. Leave a name out to keep it uncapped.");
            ImmortalOrbs = Config.Bind("Orbs", "Immortal", false,
                "Enemy orbs can never be destroyed. Pairs with EnemyOrbMerge, which prefers keeping indestructible orbs when it merges them.");
            // The default lists one prop per map theme, tried in order against the current level's
            // valuables.
            CartContentsPrefab = Config.Bind("Cart", "ContentsPrefab", "Arctic Keycard, Wizard Small Gem, Museum Fish, Manor Emerald Bracelet",
                "Comma-separated props a cart's absorbed loot may ride in, best first. Each default is themed to one "
                + "map, and the list is matched against the CURRENT level's valuable presets, so the right one is picked "
                + "per map without naming the map anywhere. Names are as the spawn menu shows them, with or without the "
                + "\"Valuable \" prefix. If none are present, the level's cheapest valuable is used instead.");
            CartDimensionEnabled = Config.Bind("Cart", "AbsorbValuables", false,
                "Carts swallow the valuables placed in them the way the hauler does: the item is removed and its value "
                + "banked into the cart, which makes it grief-proof but also irreversible. Drones and player heads are "
                + "never absorbed.");
            // On by default. Going by its description, this changes nothing until the balance no
            // longer fits in an int.
            BigMoney = Config.Bind("Money", "BeyondInt", true,
                "Keep the run's balance in 64 bits, so it can pass the $2,147,483,647 the game's own int stops at "
                + "instead of wrapping round to a negative. Below that ceiling this changes nothing: the game's figure "
                + "is the balance until it stops fitting. "
                + "Your friends' screens still read from the game's int, so past the ceiling they see it stuck at "
                + "$2,000,000K while yours keeps going.");
            // The cap of 2,000,000,000 keeps the configured amount inside a signed int.
            FillMoney = Config.Bind("Fill", "Money", 50000,
                new ConfigDescription("Total cash value placed inside the extraction by the Fill button, in dollars. "
                + "One extraction cannot pay out more than about two billion whatever this says: "
                + "RoundDirector.currentHaul counts in dollars and is an int. Press it again after each extraction to "
                + "stack more. That part is 64-bit and does not cap.",
                new AcceptableValueRange<int>(1000, 2000000000)));
            // A float distance per tick, not a speed. The time to tow follows from the distance
            // divided by this step and the tick rate.
            TowStep = Config.Bind("Moderation", "TowStep", 2.5f,
                new ConfigDescription("Furthest a towed player is moved per tow tick (15 a second). Towing steps them "
                + "toward you instead of teleporting the whole way, because a single long jump outruns physics and "
                + "leaves them desynced or stuck in geometry. Larger values tow faster but start to reintroduce that.",
                new AcceptableValueRange<float>(0.5f, 20f)));
            VoiceMonitorEnabled = Config.Bind("Voice", "Enabled", true,
                "Measure how loud each player is, so a soundboard or a screamer can be spotted. Reads the "
                + "loudness the game already computes for every voice you receive, so it needs nothing from "
                + "their end.");
            // The 0.02–1 range spans the speech and shouting levels listed in the description.
            VoiceLoudThreshold = Config.Bind("Voice", "LoudThreshold", 0.22f,
                new ConfigDescription("Loudness counted as too loud, measured on a level smoothed over about half a "
                + "second so a laugh or a mic bump doesn't count. Ordinary speech sits well under 0.1; shouting is "
                + "around 0.15-0.25; a soundboard or a blown-out mic goes well above. Higher is less sensitive. "
                + "Also on the slider under Players > Everyone.",
                new AcceptableValueRange<float>(0.02f, 1f)));
            // A per-second fall rate for the peak reading, clamped to 0.005–1.
            VoicePeakDecay = Config.Bind("Voice", "PeakDecay", 0.05f,
                new ConfigDescription("How fast the peak reading falls back, per second. Without decay one shout would "
                + "brand someone for the rest of the round.",
                new AcceptableValueRange<float>(0.005f, 1f)));
            VoiceNotify = Config.Bind("Voice", "Notify", false,
                "Put a banner at the top of the screen when someone is loud for a sustained stretch. It shows over "
                + "loading screens too. Loud stretches are listed under Players > Everyone either way.");
            // Seconds over the threshold before a banner, clamped to 0.25–30. Only used while
            // Notify is on.
            VoiceNotifySeconds = Config.Bind("Voice", "NotifyAfterSeconds", 2f,
                new ConfigDescription("How long someone must stay over the threshold before it is worth mentioning. "
                + "A brief spike is a laugh; a sustained one is a soundboard.",
                new AcceptableValueRange<float>(0.25f, 30f)));
            // On by default. It covers several of the game's own null-reference loops under one
            // switch.
            GuardPlayerEyes = Config.Bind("Compatibility", "GuardPlayerEyes", true,
                "Stop a family of the game's own null-reference storms: PlayerEyes tracking something destroyed, "
                + "EnvironmentDirector reading the room the player was in after their avatar is gone, and the "
                + "tumble-wings upgrade running on a player or item that has been cleaned up. Each dereferences "
                + "without checking first, so one destroyed object produces an exception every frame for the rest "
                + "of the level, which is enough on its own to feel like the game seizing up.");
            // On by default. Per its description, turning it off lets the game pause its loop
            // while the window is unfocused.
            RunInBackground = Config.Bind("Compatibility", "RunInBackground", true,
                "Keep the game running when its window loses focus. R.E.P.O. never sets this itself, so "
                + "alt-tabbing stops the loop that drains Photon's outgoing queue; the send buffer fills, WinSock "
                + "returns 10055, and the connection drops with the reason reported only as \"Exception\". As host "
                + "that can end the lobby, not just your own session. Turn it off if you would rather the machine "
                + "idle while you are in another window.");
            // On by default. It only affects the map key while the escape or settings menu is
            // open.
            BlockMapInMenu = Config.Bind("Menu", "BlockMapInMenu", true,
                "Ignore the map key while the escape or settings menu is open. The map tool reads its key directly "
                + "and doesn't care what else is on screen, so Tab in the pause menu opens the map behind it and "
                + "leaves both fighting for the screen.");
            // One switch for the whole toolkit, defaulting to true. Flight and noclip are the
            // stated exceptions.
            HostOnlyEverything = Config.Bind("Host", "HostOnlyEverything", true,
                "Nothing in this toolkit works, the menu included, unless you are hosting or playing alone. "
                + "Flight and noclip are the only exceptions, since they move nothing but your own body on your "
                + "own machine. "
                + "One switch rather than a check per feature, so anything added later can't end up working for "
                + "guests by default.");
            // Reapplied continuously, per its description, because lobby creation and level
            // changes reset it.
            MaxPlayers = Config.Bind("Host", "MaxPlayers", 6,
                new ConfigDescription("How many players your lobby accepts. The game already supports up to twenty; "
                + "six is just its default. Reapplied continuously, since creating a lobby and "
                + "changing level both reset it.",
                new AcceptableValueRange<int>(1, 20)));
            // On by default. It concerns runs hosted in public or matchmaking lobbies.
            SaveInPublicLobbies = Config.Bind("Host", "SaveInPublicLobbies", true,
                "Save runs hosted in public or matchmaking lobbies. The game only saves lobby types listed in "
                + "savedLobbyTypes, which contains Private alone, so a public run is thrown away with no warning "
                + "and nothing written.");
            // The starting rule for guests not yet in GuestAccess. A per-person entry from the
            // Players tab takes precedence.
            LockOtherPlayers = Config.Bind("Host", "LockOtherPlayers", false,
                "The starting point for guests you haven't decided about: false lets a new guest's copy of "
                + "LanviVan use its shared-state features (spawning, teleporting, round control), true blocks them "
                + "until you allow that person. Set per person from the Players tab, which overrides this. "
                + "Things that only change your own screen (third person, poses, torch colour) always work.");
            // Applied through the other tool's own prohibit switch on each guest, according to its
            // description.
            GameToolsGuests = Config.Bind("Host", "GameToolsGuests", true,
                "Whether guests may use Varek's GameTools (the F4 menu) in your lobby. Off turns it off on every "
                + "guest's copy, through GameTools' own Prohibit Others switch, whether or not you have GameTools "
                + "yourself. GameTools still leaves a guest its third-person key and infinite stamina.");
            // Paired with RestorePowersAfterGames. Only powers switched off by this setting are
            // switched back on afterwards.
            ClearPowersForGames = Config.Bind("MiniGames", "ClearPowersForGames", true,
                "When an arena game starts (the end-of-run fights and the mini-games) or a SoloSeek round begins, switch off "
                + "every player's godmode, flight, noclip, towing, infinite sprint, no tumble, forced crouch, no crouch, "
                + "kill loops and banishment. Infinite item battery is left on. Nothing is switched back on afterwards.");
            RestorePowersAfterGames = Config.Bind("MiniGames", "RestorePowersAfterGames", true,
                "When the arena game or party round is over, switch back on exactly what was switched off for it "
                + "(godmode, flight, noclip, towing, infinite sprint, no tumble, crouch, kill loops and banishment) for "
                + "whoever is still in the lobby. Anything switched on during the game is left alone.");
            // Empty by default, which means no one has yet been allowed or blocked individually.
            GuestAccessList = Config.Bind("Host", "GuestAccess", "",
                "Who you have allowed or blocked, by Steam ID, as id:1|id:0. Written by the Players tab, so there "
                + "is no need to edit it by hand.");
            // A plain string. A value other than Random bypasses EndgamePool entirely.
            EndgameChoice = Config.Bind("MiniGames", "EndgameChoice", "Random",
                "Which game a failed run drops into: Random, BattleRoyale, Race or Sumo. "
                + "Anything but Random is taken exactly as named and EndgamePool is not consulted. If you have chosen "
                + "the game you want to end on, you should get it rather than get it one time in three. "
                + "Also on the button beside the mini-games in the Cheats tab.");
            // Comma-separated names, drawn from evenly. An empty string hands the choice back to
            // the game.
            EndgamePool = Config.Bind("MiniGames", "EndgamePool", "BattleRoyale, Race, Sumo",
                "Which games a FAILED run can drop into, drawn from evenly. The game itself only knows the two levels "
                + "it ships, and Sumo is not a level (it is the battle royale with different rules), so the choice is "
                + "made here and applied through the game's own level override. Valid: BattleRoyale, Race, Sumo. "
                + "Leave it empty to let the game choose the way it always did.");
            // Levels are absolute, and any upgrade not named is set to 0. Real upgrades are saved
            // on entry and restored on exit.
            ArenaLoadout = Config.Bind("MiniGames", "ArenaLoadout",
                "Health=3, Range=2, Strength=2, Throw=2, TumbleWings=1, TumbleClimb=1",
                "Upgrades everyone is set to for the ordinary battle royale, as Name=Level pairs. Levels are absolute, "
                + "and anything not named is set to 0. The point is that a run somebody has been buying upgrades in "
                + "all evening does not decide the mini-game. Your real upgrades are saved on the way in and given "
                + "back on the way out.");
            // Same Name=Level format. Speed and jumps are absent here, so they are set to 0 for
            // sumo.
            SumoLoadout = Config.Bind("MiniGames", "SumoLoadout",
                "Strength=8, Throw=8, Range=4, TumbleClimb=6, Stamina=16, TumbleWings=1, Launch=2",
                "Upgrades everyone is set to for sumo. These four are the ones that do anything when the only move "
                + "is picking somebody up: Strength decides how much you can shift them, Throw how far they go, "
                + "Range how close you have to get, and TumbleClimb lets you haul yourself back over an edge. "
                + "Stamina is in there for the climbing rather than for running: hauling yourself up spends energy, "
                + "so without it a long climb stops half way. TumbleWings is kept low on purpose: some recovery "
                + "makes it a fight, lots of it makes nobody ever fall. Speed and jumps stay at 0, since you can "
                + "do neither while tumbled.");
            // An empty loadout is valid and sets every upgrade to 0 for the race.
            RaceLoadout = Config.Bind("MiniGames", "RaceLoadout", "",
                "Upgrades for the race. Empty means every upgrade set to 0, which is the point: it is a race, and "
                + "it should be won by driving rather than by what you bought. Your real upgrades come back when "
                + "the mini-game ends.");
            SumoNoItems = Config.Bind("MiniGames", "SumoNoItems", true,
                "Clear weapons and everything else loose out of a sumo round, repeatedly, since the arena hands "
                + "things out as it goes. The whole point is that the only thing you can do to somebody is pick "
                + "them up and throw them.");
            // Clamped to 0–20. 0 keeps the game's single life, and 2 gives three lives in total.
            SumoExtraLives = Config.Bind("MiniGames", "SumoExtraLives", 2,
                new ConfigDescription("Extra goes each player gets in sumo before they are out for good. 0 is the "
                + "game's own rule of one life. Being thrown off is the entire game here, so one mistake ending "
                + "somebody's round makes for very short ones.",
                new AcceptableValueRange<int>(0, 20)));
            // The same range as sumo, but 0 by default.
            BrawlExtraLives = Config.Bind("MiniGames", "BattleRoyaleExtraLives", 0,
                new ConfigDescription("The same for the battle royale. 0 by default, because that arena is built "
                + "around one life each and hands out weapons to end it with.",
                new AcceptableValueRange<int>(0, 20)));
            // Respawn height in metres above the platform, 1–40.
            ArenaRespawnHeight = Config.Bind("MiniGames", "ArenaRespawnHeight", 6f,
                new ConfigDescription("How far above the platform someone comes back, in metres. High enough to be "
                + "clear of whoever threw them off, low enough that the drop doesn't take all day.",
                new AcceptableValueRange<float>(1f, 40f)));
            // Seconds out before returning, 0–30. At 0 a thrown-off player comes straight back.
            ArenaRespawnDelay = Config.Bind("MiniGames", "ArenaRespawnDelay", 2.5f,
                new ConfigDescription("How long someone stays out before coming back. This is what makes a life "
                + "worth anything: with no wait, throwing somebody off achieves nothing at all.",
                new AcceptableValueRange<float>(0f, 30f)));
            // A plain string naming Shop or Lobby. It is not validated when bound.
            MiniGameReturn = Config.Bind("MiniGames", "ReturnTo", "Shop",
                "Where the run picks up after a mini-game: Shop or Lobby. The shop by default, since it is somewhere "
                + "with nothing to survive, which is what you want after being dropped back in from somewhere else.");
            // On by default. Its description says receiving a list kicks nobody.
            ShareBanList = Config.Bind("Moderation", "ShareBanList", true,
                "Take the host's ban list when they send it, and keep it. A ban should not have to be earned again "
                + "every time somebody else opens the lobby. Nobody is kicked by receiving a list. It only means "
                + "you know the same names.");
            // On by default. Per its description, when this client is not the host it passes
            // straight through to unmodified behaviour.
            LateRepoHostOnly = Config.Bind("Compatibility", "LateRepoHostOnly", true,
                "Keep LateRepo inert unless you are the host. Its SpawnHook is the one hook it does NOT gate on "
                + "master, and it suppresses PlayerAvatar.Spawn for already-spawned players, which breaks "
                + "Bring/Tow with no error. This passes through to vanilla when you're a guest.");
            // The master switch for the physics entries that follow. None of them apply while it
            // is off.
            PhysicsTuningEnabled = Config.Bind("Physics", "Enabled", false,
                "Apply the physics tuning below. Aimed at levels full of loot, where hundreds of awake rigidbodies "
                + "on Unity's single main thread are what kills the frame rate.");
            // Clamped to 0.005–0.3. The minimum equals the vanilla figure quoted, so the setting
            // can only raise the threshold.
            PhysicsSleepThreshold = Config.Bind("Physics", "SleepThreshold", 0.03f,
                new ConfigDescription("How still an object must be before physics lets it sleep (vanilla 0.005). "
                + "Higher settles clutter sooner. Of the settings here this one saves the most, since sleeping "
                + "bodies cost almost nothing.", new AcceptableValueRange<float>(0.005f, 0.3f)));
            // Clamped to 0.05–0.333. The maximum equals the quoted vanilla value, so this can only
            // lower the catch-up cap.
            PhysicsMaxDeltaTime = Config.Bind("Physics", "MaxDeltaTime", 0.1f,
                new ConfigDescription("Caps how much physics catch-up Unity attempts after a slow frame (vanilla "
                + "0.333). This is what stops a busy scene spiralling from 'chugging' into multi-second frames.",
                new AcceptableValueRange<float>(0.05f, 0.333f)));
            // 1–12 solver passes against a quoted vanilla 6. The default 4 is lower.
            PhysicsSolverIterations = Config.Bind("Physics", "SolverIterations", 4,
                new ConfigDescription("Physics solver quality (vanilla 6). Lower is cheaper per body, with slightly "
                + "softer contacts.", new AcceptableValueRange<int>(1, 12)));
            PhysicsSolverVelocityIterations = Config.Bind("Physics", "SolverVelocityIterations", 1,
                new ConfigDescription("Velocity solver passes (vanilla 1). Leave alone unless stacks jitter.",
                new AcceptableValueRange<int>(1, 8)));
            // Clamped to 20–60 steps a second.
            PhysicsTickRate = Config.Bind("Physics", "TickRate", 50f,
                new ConfigDescription("Physics steps per second (vanilla 50). Dropping to 40 or 30 cuts physics cost "
                + "proportionally, but makes collisions coarser. Lower this only if you need to.",
                new AcceptableValueRange<float>(20f, 60f)));
            // Off by default. SleepDistance below only matters when this is on.
            PhysicsSleepDistant = Config.Bind("Physics", "SleepDistantObjects", false,
                "Put far-away objects that have already stopped moving to sleep. They wake instantly when touched "
                + "or grabbed, so this only removes cost from clutter nobody is near.");
            // Measured from every player. An object near any one player stays awake.
            PhysicsSleepDistance = Config.Bind("Physics", "SleepDistance", 25f,
                new ConfigDescription("How far from every player an idle object must be before it's slept.",
                new AcceptableValueRange<float>(8f, 120f)));
            PerfOverlayKey = Config.Bind("Performance", "OverlayKey", Key.F3,
                "Toggle the performance overlay (fps, frame timings, object counts, likely bottleneck).");
            // Off by default. When on, LogInterval sets the spacing between lines.
            PerfLogging = Config.Bind("Performance", "Logging", false,
                "Write a performance line to the BepInEx log periodically, including a first-suspect verdict. "
                + "These log lines are what to share when diagnosing lag.");
            // Off by default. Its description says it returns nothing in this game.
            PerfFrameTimings = Config.Bind("Performance", "FrameTimings", false,
                "Try to sample Unity's CPU/GPU frame timing split. R.E.P.O. isn't built with Frame Timing Stats so this "
                + "returns nothing. It is left off to keep the overlay and log clean.");
            // Seconds between log lines, 3–120.
            PerfLogInterval = Config.Bind("Performance", "LogInterval", 15f,
                new ConfigDescription("Seconds between performance log lines.", new AcceptableValueRange<float>(3f, 120f)));
            // Off by default. Its value is copied into PerfTiming.On right away.
            PerfTimingHarness = Config.Bind("Performance", "TimingHarness", false,
                "Developer measuring: time LanviVan's own per-frame hooks, boot and level changes, and write a "
                + "[LanviVan/TIMING] line to the log every 5 seconds. Off for play.");
            // Copied immediately after the bind, so the harness is already live for the later boot
            // spans and for the save span in Awake.
            PerfTiming.On = PerfTimingHarness.Value;
            // On by default. Per its description, capping the count at 4096 levels gives the same
            // result.
            CapUpgradeLoops = Config.Bind("Performance", "CapUpgradeLoops", true,
                "Stop very high Death Head Battery and Tumble Climb levels from slowing the game. The game counts these "
                + "upgrades one level at a time, every frame, so millions of levels drop you to about 20 fps as a head, "
                + "and past about 16.7 million pressing E freezes the game. This stops counting at 4096 levels, which "
                + "gives the same result, since the levels past that change nothing. Off runs the game's own loop "
                + "unchanged. This machine only.");
            // 1/120 s is about 8.3 ms. At 240 fps a frame lasts about 4.2 ms, so the limit uses
            // 8.3 ms instead, roughly twice the reach. At 90 fps the frame is longer than 8.3 ms
            // and is used as is.
            SteadyAimAtHighFps = Config.Bind("Performance", "SteadyAimAtHighFps", true,
                "Keep aim turning at full speed above 120 fps. With camera smoothing on, the game limits how far your "
                + "aim can get ahead of the camera by the length of each frame, so at 240-300 fps a fast turn tops out "
                + "at well under half its speed at 90 fps and the rest of your mouse movement is lost. This uses at "
                + "least 1/120 of a second for that limit, so above 120 fps you turn as you do at 120. At 120 fps and "
                + "below nothing changes.");
            // Keeps PerfTiming.On in step when the setting is edited after boot. The handler is
            // attached once and not removed, since the entry lives as long as the plugin.
            PerfTimingHarness.SettingChanged += (_, __) => PerfTiming.On = PerfTimingHarness.Value;
            TokenSpeed = Config.Bind("Cosmetics", "TokenSpeed", 1f,
                new ConfigDescription("How much faster the cosmetic-token machine runs through each token. "
                + "1 = vanilla, 6 = six times faster. High values make redeeming a big stack of tokens quick.",
                new AcceptableValueRange<float>(1f, 25f)));
            // Off by default. When off, Height below sets how high objects are stacked.
            FillFullHeight = Config.Bind("Fill", "FullHeight", false,
                "Fill the extraction floor-to-ceiling. OFF by default on purpose: the extraction is a ~21m shaft, "
                + "so filling all of it drops dozens of objects through mid-air at once and the physics cost is "
                + "brutal (measured: 0.1 fps with ~800 awake bodies).");
            // Stack height in metres, 0.5–30. Only used while FullHeight is off.
            FillHeight = Config.Bind("Fill", "Height", 2.5f,
                new ConfigDescription("How high to stack when FullHeight is off.", new AcceptableValueRange<float>(0.5f, 30f)));
            // Comma-separated rarity names. An empty value leaves Fill placing cash only.
            FillCrateTypes = Config.Bind("Fill", "CrateTypes", "Common,Uncommon,Rare,UltraRare",
                "Which cosmetic crate rarities the Fill button uses. Remove any you don't want so you aren't buried "
                + "in ones you don't need. Leave it EMPTY for no crates at all, which makes Fill put in nothing but "
                + "the cash. Valid: Common, Uncommon, Rare, UltraRare.");
            // Metres between filled objects, 0–0.3.
            FillGap = Config.Bind("Fill", "Gap", 0.02f,
                new ConfigDescription("Space left between filled objects, in metres. Small packs more in; raise it if "
                + "crates end up inside each other and shove themselves apart.",
                new AcceptableValueRange<float>(0f, 0.3f)));
            // A hard cap of 10–2000 objects per Fill press, whatever the height settings would
            // otherwise fit.
            FillMaxObjects = Config.Bind("Fill", "MaxObjects", 400,
                new ConfigDescription("Safety cap on how many objects the Fill button spawns. Filling a whole extraction "
                + "floor-to-ceiling needs a high number, but every one is a physics object. Raise this further only if "
                + "your frame rate can take it.",
                new AcceptableValueRange<int>(10, 2000)));
            // Off by default. Going by its description, the host grants the upgrade to everyone
            // else.
            SharedUpgradesEnabled = Config.Bind("Upgrades", "SharedUpgrades", false,
                "When any player uses an upgrade item, the host grants that same upgrade to everyone else too "
                + "(works even for players without the mod).");
            MapUpgradesEnabled = Config.Bind("Upgrades", "MapUpgradesEnabled", false,
                "Scatter upgrade items into each level so upgrades can be found on the map.");
            // With MapUpgradesRandom on, the number placed is random up to this. At 0 no upgrade
            // items are scattered.
            MapUpgradesCount = Config.Bind("Upgrades", "MapUpgradesCount", 5,
                new ConfigDescription("Most upgrade items a level can get (the actual number is random up to this).", new AcceptableValueRange<int>(0, 30)));
            MapUpgradesRandom = Config.Bind("Upgrades", "MapUpgradesRandom", true,
                "Roll a random amount up to MapUpgradesCount each level, instead of always the max.");
            // Comma-separated upgrade names, excluding MapPlayerCount by default.
            MapUpgradesExclude = Config.Bind("Upgrades", "MapUpgradesExclude", "MapPlayerCount",
                "Upgrades that never spawn into the level because a single one is all you need. Comma-separated. "
                + "Valid names: Health, Stamina, ExtraJump, Launch, TumbleClimb, TumbleWings, Speed, CrouchRest, "
                + "Strength, Throw, Range, MapPlayerCount, DeathHeadBattery.");
            // Off by default. It enforces the ceilings in UpgradeCaps Limits.
            UpgradeCapsEnabled = Config.Bind("UpgradeCaps", "Enabled", false,
                "Enforce the ceilings below. The host pulls anyone over the limit back down, so it holds even for "
                + "players without the mod.");
            // Seconds an over-cap upgrade is allowed to stand before the excess is removed,
            // 0.2–10.
            UpgradeCapRevertDelay = Config.Bind("UpgradeCaps", "RevertDelay", 1.0f,
                new ConfigDescription("Seconds an over-cap upgrade is allowed to stand before it's taken back. It has "
                + "to land briefly so whatever granted it (a gambling wheel, the shop) registers a successful grant. "
                + "Then the excess is removed.", new AcceptableValueRange<float>(0.2f, 10f)));
            // Hotkeys are Key enum entries, so the file holds names such as F9.
            MaxUpgradesKey = Config.Bind("Hotkeys", "MaxUpgrades", Key.None, "Quick key: give yourself UpgradeAmount of every upgrade.");
            GodModeKey = Config.Bind("Hotkeys", "GodMode", Key.F9, "Quick key: toggle god mode.");
            OneShotKey = Config.Bind("Hotkeys", "OneShot", Key.F10, "Quick key: toggle one-shot (any hit you land kills).");
            FlightKey = Config.Bind("Hotkeys", "Flight", Key.F7, "Quick key: toggle flight for yourself (Space = up, Ctrl = down).");
            NoclipKey = Config.Bind("Hotkeys", "Noclip", Key.F8, "Quick key: toggle no-collision for yourself (also hovers, so you don't fall).");
            // On by default. Flags are recorded for display and no one is kicked by this check.
            AntiCheatEnabled = Config.Bind("AntiCheat", "Enabled", true,
                "Watch other players for impossible behaviour and record flags. It never kicks anyone by itself: flags "
                + "are shown in the menu for you to act on.");
            // Off by default. When on, a notice appears as soon as someone is flagged.
            AntiCheatNotify = Config.Bind("AntiCheat", "NotifyOnFlag", false, "Also pop an on-screen notice the moment someone is flagged.");
            AntiCheatMaxSpeed = Config.Bind("AntiCheat", "MaxSpeed", 14f,
                new ConfigDescription("Sustained speed (m/s) above which a player is flagged. Sprinting with upgrades is well "
                + "under this; raise it if you get false alarms.", new AcceptableValueRange<float>(6f, 60f)));
            AntiCheatTeleportSpeed = Config.Bind("AntiCheat", "TeleportSpeed", 60f,
                new ConfigDescription("Speed (m/s) treated as an outright teleport.", new AcceptableValueRange<float>(20f, 500f)));
            // Flags a jump of this many levels in one upgrade, 2–50.
            AntiCheatUpgradeJump = Config.Bind("AntiCheat", "UpgradeJump", 3,
                new ConfigDescription("Flag when a single upgrade climbs by this many levels at once without you granting it.",
                new AcceptableValueRange<int>(2, 50)));
            InfiniteSprintAmount = Config.Bind("Flight", "InfiniteSprintStamina", 500,
                new ConfigDescription("Stamina upgrade levels granted by the infinite-sprint toggle. Each level is +10 "
                + "energy on that player's own client, so 500 is a 5000-point bar, far more than a sprint can spend. "
                + "Routed through the synced upgrade so it works without the mod.", new AcceptableValueRange<int>(10, 5000)));
            // Seconds between kill and revive steps, 0.5–30.
            PunishInterval = Config.Bind("Moderation", "KillReviveInterval", 3.0f,
                new ConfigDescription("Seconds between each kill/revive step in the punishment loop.", new AcceptableValueRange<float>(0.5f, 30f)));
            // Metres per second for flight and noclip, 1–40.
            FlightSpeed = Config.Bind("Flight", "Speed", 8.0f,
                new ConfigDescription("How fast flight / noclip movement is, in metres per second.", new AcceptableValueRange<float>(1f, 40f)));
            // These three Gun entries act on one item, chosen by this substring. GunDisplayName is
            // the unique name given to the spawned gun.
            GunItemName = Config.Bind("Gun", "GunItemName", "gun", "Substring used to pick which item becomes the one-shot test gun (matched to item names).");
            GunDisplayName = Config.Bind("Gun", "GunDisplayName", "BOOMSTICK", "Unique name given to the spawned one-shot gun.");
            BoomstickNoEnergy = Config.Bind("Gun", "BoomstickNoEnergy", true, "The one-shot gun never uses battery.");
            // Off by default. Radius, delay and ChainMax shape the cascade.
            GrenadeChainReaction = Config.Bind("Grenades", "ChainReaction", false,
                "A detonating grenade sets off other grenades near it, cascading outward. You still start the first one yourself.");
            GrenadeChainRadius = Config.Bind("Grenades", "ChainRadius", 6.0f,
                new ConfigDescription("How far the blast reaches to light up other grenades, in metres.", new AcceptableValueRange<float>(1f, 30f)));
            // Fuse length in seconds for chained grenades, 0.05–3.
            GrenadeChainDelay = Config.Bind("Grenades", "ChainDelay", 0.35f,
                new ConfigDescription("Fuse length given to a chained grenade. Small values read as one cascading blast; larger "
                + "ones give a string of separate bangs.", new AcceptableValueRange<float>(0.05f, 3f)));
            // Off by default. It swaps with the third slot, because the slot index is broadcast to
            // clients with three slots.
            FourthInventorySlot = Config.Bind("Inventory", "FourthSlot", false,
                "A fourth carry space on the 4 key. It swaps with your third slot rather than adding a real fourth "
                + "one, because an item's slot index is broadcast to every client and a player without the mod has "
                + "only three slots to resolve it against. The stashed item is parked out of the level until you "
                + "swap it back.");
            // An int, 1–50. Going by its description, 4 shortens the respawn wait to a quarter,
            // and 1 leaves it unchanged.
            SpawnRateMultiplier = Config.Bind("Monsters", "SpawnRateMultiplier", 1,
                new ConfigDescription("How much faster killed monsters come back. 1 leaves the director alone; "
                + "higher values shorten the wait proportionally.", new AcceptableValueRange<int>(1, 50)));
            // Off by default. It drops an orb for every monster, including those that normally
            // drop none.
            AlwaysDropOrbs = Config.Bind("Orbs", "AlwaysDropOrbs", false,
                "Every monster leaves an orb, including ones that normally never do. The game only drops one if "
                + "a player was near the monster recently, so kills made across the map are otherwise silent.");
            // Comma-separated name=Size pairs. Monsters not listed keep their usual orb size.
            OrbSizeOverrides = Config.Bind("Orbs", "SizeOverrides", "gnome=Medium, tick=Small, banger=Small",
                "Per-monster orb sizes as 'name=Small|Medium|Big', comma separated. The name is matched anywhere "
                + "in the monster's name, so one entry covers every variant of it. Monsters not listed keep the "
                + "orb their own difficulty gives them.");
            // Items per spawn click, 1–100, placed in a ring around the drop point.
            SpawnCount = Config.Bind("Spawning", "Count", 1,
                new ConfigDescription("How many of a thing each spawn click produces. They are ringed around the drop "
                + "point so a batch can't spawn inside itself.", new AcceptableValueRange<int>(1, 100)));
            // On by default. Per its description, it uses the host's own network IDs once the
            // shared ones run out.
            SpawnUseHostPool = Config.Bind("Spawning", "UseHostPool", true,
                "Multiplayer only. The game has about 1000 network IDs for everything spawned in a lobby "
                + "(monsters, the orbs they drop, items, Fill) and a monster takes several, so spawning stops at "
                + "around 290 monsters and the orbs of later kills don't appear. On, the host's own IDs are used "
                + "once those run out: spawned monsters take up to two thirds of them (about 500 monsters in "
                + "all)and the last third is kept for orbs and items the game spawns. A killed monster keeps its "
                + "IDs while Enemies stay is on, because the game only puts it to sleep until it respawns. "
                + "Large counts are heavy: one PC ran at 25-40 fps with about 300.");
            // On by default. It decides whether spawned monsters respawn through the director or
            // are gone for good when killed.
            SpawnEnemiesPermanent = Config.Bind("Spawning", "EnemiesPermanent", true,
                "ON: spawned monsters are handed to the director like natural ones, so killing them just starts "
                + "their respawn timer. OFF (temporary): they stay put until you kill them, then they are gone for "
                + "good. The spawn timer is held so distance can't remove them, and the body is destroyed on death "
                + "so the director can't bring it back.");
            // A cap of 1–100 grenades on one chain's size, counted per chain.
            GrenadeChainMax = Config.Bind("Grenades", "ChainMax", 10,
                new ConfigDescription("Most grenades that may be set off by one chain. Each grenade can only be chained once "
                + "per chain, so this only caps how big a chain gets. It does not guard against loops.",
                new AcceptableValueRange<int>(1, 100)));
            // On by default. It affects only the named gun, unlike the global one-shot toggle.
            BoomstickOneShot = Config.Bind("Gun", "BoomstickOneShot", true,
                "Bullets from the named gun kill whatever they hit outright, without needing the global one-shot toggle "
                + "(which makes ALL of your damage lethal).");
            // The 'give all upgrades' amount, 1–1000 levels.
            UpgradeAmount = Config.Bind("Amounts", "UpgradeAmount", 20, new ConfigDescription("Levels of each upgrade the 'give all upgrades' action grants.", new AcceptableValueRange<int>(1, 1000)));
            TargetLevel = Config.Bind("Amounts", "TargetLevel", 20, new ConfigDescription("Default level number for the 'set level' action.", new AcceptableValueRange<int>(1, 999)));
            CashAmount = Config.Bind("Amounts", "CashAmount", 1000, "Default cash for the 'set cash' action.");
            // Closes the binds span. WriteTranslationList is bound further down, so its bind is
            // timed in the next span instead.
            long tBindEnd = Stopwatch.GetTimestamp();   // end of the ~150 config binds above

            // Runs only after every entry above exists. Ready is raised after it returns.
            ModToggle.ApplyPending();
            Ready = true;

            // Runtime component that lives across scene loads.
            GameObject runtimeGo = new GameObject("LanviVanRuntime");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad then keeps it alive across scene changes.
            runtimeGo.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(runtimeGo);
            // Unity runs a component's Awake as soon as it is added, before the translation setup
            // below.
            runtimeGo.AddComponent<LanviVanRuntime>();

            // Loc must be ready before any patch runs: a patch that fires during boot reads Loc's table
            // while it is still empty, so everything translates back to the English fallback.
            DumpTranslationList = Config.Bind("Menu", "WriteTranslationList", false,
                "Write every line this mod shows to lang/_english.txt as you play, ready to be copied into a new "
                + "language file. For translating; off otherwise.");
            // Receives the plugin name, the plugin file's location, and two delegates that forward
            // to Log. The dump flag is read once here as a bool, so toggling it later does not
            // reach this call.
            SoloShared.Loc.Init(Name, Info.Location, s => Log.LogInfo(s), s => Log.LogWarning(s), DumpTranslationList.Value);

            // Taken before AdoptDefaultSpot, so the span logged as PatchAll also includes that
            // call.
            long tPreLoad = Stopwatch.GetTimestamp();
            // Runs after the Extraction entries are bound and before any Harmony patch is applied.
            ClownExtraction.AdoptDefaultSpot();
            // Using the plugin Guid as the Harmony id ties every patch below to this plugin.
            Harmony harmony = new Harmony(Guid);
            // Applies every Harmony patch class found in this plugin's assembly through the one
            // instance.
            harmony.PatchAll(typeof(Plugin).Assembly);
            long tLoad = Stopwatch.GetTimestamp();
            // Assigned only here, after PatchAll. It is set before Relay.Install and before the
            // list of patched methods is logged.
            Cfg = Config;
            // Given the same Harmony instance, so the relay's patches share the id and are
            // included in the count below.
            Relay.Install(harmony);
            long tPatchEnd = Stopwatch.GetTimestamp();

            // Counts methods, not patches. A method with both a prefix and a postfix adds one to
            // n.
            int n = 0;
            foreach (var m in harmony.GetPatchedMethods())
            {
                n++;
                // DeclaringType can be null, and the null-conditional then prints an empty type
                // name instead of throwing.
                Log.LogInfo($"[LanviVan] patched: {m.DeclaringType?.Name}.{m.Name}");
            }
            Log.LogInfo($"{Name} v{Version} loaded; Harmony applied {n} patches.");
            // Zero means neither PatchAll nor Relay.Install patched anything under this id.
            if (n == 0) Log.LogWarning("[LanviVan] PatchAll applied ZERO patches — check hook targets.");

            // Boot breakdown (TimingHarness).
            if (PerfTiming.On)
            {
                // The spans below are back to back: binds, runtime and Loc, PatchAll, Relay, and
                // patch log together add up to the Awake total. The single config save is timed
                // separately in Awake, after AwakeBody returns.
                long tEnd = Stopwatch.GetTimestamp();
                PerfTiming.LogSpan("boot: config binds", tBindStart, tBindEnd);
                // Besides the runtime object and Loc.Init, this span also covers
                // ModToggle.ApplyPending and the WriteTranslationList bind.
                PerfTiming.LogSpan("boot: runtime object + Loc.Init", tBindEnd, tPreLoad);
                PerfTiming.LogSpan("boot: PatchAll", tPreLoad, tLoad);
                // This span also covers the assignment of Cfg, which sits between the two
                // timestamps.
                PerfTiming.LogSpan("boot: Relay.Install", tLoad, tPatchEnd);
                PerfTiming.LogSpan("boot: patch list log", tPatchEnd, tEnd);
                PerfTiming.LogSpan("boot: Awake total", tBindStart, tEnd);
            }
        }
    }
}
