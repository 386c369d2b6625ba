/*
 * Sets up the mod's configuration and startup. When BepInEx creates the plugin, Awake binds every
 * setting into a static ConfigEntry field, and the rest of the mod reads settings through those
 * statics rather than through the plugin instance. After binding, startup runs in a fixed order:
 * pending toggles, the Ready flag, a persistent runtime object, the translation system, the
 * default clown spot, then every Harmony patch in the assembly plus the relay's. Each Bind reads
 * the plugin's .cfg file and writes the default when the key is missing. Values outside an
 * attached range or list are pulled back into it, so the statics only ever hold accepted values.
 */
using System;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.InputSystem;

namespace LanviVan
{
    /// <summary>
    /// BepInEx reads this attribute to identify and load the plugin. The same Guid later names the
    /// Harmony instance in Awake, so every patch installed from here is owned by that id.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names this plugin's config file after the GUID, so changing the string starts a
        /// fresh .cfg with every setting back at its default. It is also the Harmony owner id, so
        /// it changes which patches count as this plugin's.
        /// </summary>
        public const string Guid = "com.solo.repo.lanvivan";
        public const string Name = "LanviVan";
        /// <summary>
        /// Passed to BepInEx through the attribute and printed in the final load line of Awake. It
        /// has to stay a dotted numeric string for BepInEx to parse it as a version.
        /// </summary>
        public const string Version = "1.2.1";
        /// <summary>
        /// Assigned near the start of Awake from the plugin's own BepInEx logger. Anything that
        /// logs through it before Awake has run finds it null.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Holds the same ConfigFile as the inherited Config property. It is assigned only after
        /// PatchAll, so a patch or runtime method that runs earlier sees null here.
        /// </summary>
        internal static ConfigFile Cfg;
        /// <summary>
        /// Stays false through every Bind call and through ModToggle.ApplyPending. Once true, every
        /// setting except WriteTranslationList has been bound.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// Set as the first statement of Awake, so the rest of Awake and the runtime component
        /// created there can already reach the plugin through it.
        /// </summary>
        internal static Plugin Instance;

        // Visuals
        internal static ConfigEntry<bool>  ThirdPerson;
        /// <summary>
        /// Distance is clamped to 0.5–10 and height to -2–5. A hand-edited distance of 12 in the
        /// .cfg loads as 10, and a height of -3 loads as -2.
        /// </summary>
        internal static ConfigEntry<float> ThirdPersonDistance;
        internal static ConfigEntry<float> ThirdPersonHeight;
        /// <summary>
        /// Free text with no AcceptableValueList attached. A misspelt eye effect is stored exactly
        /// as typed, and whatever reads it must cope with names outside the listed ones.
        /// </summary>
        internal static ConfigEntry<string> EyeEffect;
        internal static ConfigEntry<string> FlashlightColor;
        internal static ConfigEntry<bool>  WingsAlwaysShow;
        /// <summary>
        /// Like EyeEffect, any string is accepted here. Only SpinSpeed and SpinFreeze carry limits
        /// among the pose settings.
        /// </summary>
        internal static ConfigEntry<string> SpinMode;
        /// <summary>
        /// At the default 0.3 turns per second, a full turn takes about 3.3 seconds, or 108 degrees
        /// a second. The 0.1–5 range bounds this between 36 and 1800 degrees a second.
        /// </summary>
        internal static ConfigEntry<float> SpinSpeed;
        internal static ConfigEntry<bool>  SpinFreeze;

        // Menu
        internal static ConfigEntry<Key> MenuKey;
        /// <summary>
        /// Bound under the key "GameArtStyle", not the field name. Several entries in this file use
        /// a key that differs from their field, and renaming a key string leaves an old saved value
        /// behind while the new key starts at its default.
        /// </summary>
        internal static ConfigEntry<bool> MenuGameStyle;
        internal static ConfigEntry<float> MenuOpacity;
        /// <summary>
        /// One declaration covers five separate entries. Scale is clamped to 0.75–3. Width, height
        /// and position are pixel figures with wide ranges (width 300–8000), so a saved window
        /// larger than the current screen loads unchanged.
        /// </summary>
        internal static ConfigEntry<float>  MenuScale, MenuWidth, MenuHeight, MenuX, MenuY;
        internal static ConfigEntry<bool>   MapPickSticky;
        internal static ConfigEntry<bool>   ShowMenuKeyInSettings;
        /// <summary>
        /// The label is the fallback. The translations entry is a single string of code=text pairs
        /// joined by '|', so one stray '|' inside a translation would split it into a new pair.
        /// </summary>
        internal static ConfigEntry<string> MenuKeyRowLabel, MenuKeyRowTranslations;
        /// <summary>
        /// Clamped to 50–5000 and used as a per-list draw limit for the spawn lists.
        /// </summary>
        internal static ConfigEntry<int> SpawnListMax;
        /// <summary>
        /// Both overscan values may be negative down to -400, so the menu can also be told to use
        /// less than the reported screen, as well as up to 800 pixels more.
        /// </summary>
        internal static ConfigEntry<float> MenuOverscanX, MenuOverscanY;

        // Clown extraction pickup
        internal static ConfigEntry<bool>  ClownExtractionEnabled;
        internal static ConfigEntry<bool>  ClownRequiresEnough;
        /// <summary>
        /// ClownSpotSaved starts true and ClownDefaultApplied starts false on a new install. The
        /// pair lets the shipped spot be adopted once without being restored after someone clears
        /// it.
        /// </summary>
        internal static ConfigEntry<bool>  ClownSpotSaved;
        /// <summary>
        /// Position and rotation are six independent float entries with no ranges. A spot is only
        /// meaningful as a set, and the saved flag records whether the set is in use.
        /// </summary>
        internal static ConfigEntry<float> ClownSpotX, ClownSpotY, ClownSpotZ;
        internal static ConfigEntry<float> ClownSpotRotX, ClownSpotRotY, ClownSpotRotZ;
        /// <summary>
        /// Clamped to -180–180 degrees, so one full turn either way covers every facing.
        /// </summary>
        internal static ConfigEntry<float> ClownYawOffset;
        internal static ConfigEntry<bool>  ClownLocked;
        internal static ConfigEntry<bool> ClownDefaultApplied;
        /// <summary>
        /// Used as the Bind defaults for ClownSpotX, Y and Z, so a config file without those keys
        /// starts from these values.
        /// </summary>
        internal const float DefaultClownSpotX = -2.114112f, DefaultClownSpotY = -0.02088949f, DefaultClownSpotZ = 1.469957f;

        // Cosmetic gambling
        internal static ConfigEntry<float> TokenSpeed;

        // Cart-as-a-dimension
        internal static ConfigEntry<bool>  CartDimensionEnabled;
        /// <summary>
        /// Holds a comma-separated list of prop names in order of preference, and ships with four
        /// names in one string.
        /// </summary>
        internal static ConfigEntry<string> CartContentsPrefab;
        /// <summary>
        /// Clamped to 2–30 metres, default 8.
        /// </summary>
        internal static ConfigEntry<float> CartPayoutRange;

        // Orbs / destruction protection
        internal static ConfigEntry<bool>  ImmortalOrbs;
        /// <summary>
        /// This switch lives in the "Orbs" section, while ProtectValuables is a separate entry in
        /// "Protection". They are two independent settings, and nothing in this file links them.
        /// </summary>
        internal static ConfigEntry<bool>  IndestructibleValuables;
        /// <summary>
        /// Five per-category switches, all off by default, each bound under the Protection section
        /// with the category as its key.
        /// </summary>
        internal static ConfigEntry<bool>  ProtectValuables, ProtectOrbs, ProtectWeapons, ProtectCarts, ProtectCrates;

        // Item teleport
        internal static ConfigEntry<float> ItemTeleportInterval;
        /// <summary>
        /// The interval and batch size together set the throughput. At the defaults of 5 objects
        /// every 0.1 s, 50 objects move per second, so 400 objects take about 8 seconds. At the
        /// extremes of 50 per 0.02 s it reaches 2500 a second.
        /// </summary>
        internal static ConfigEntry<int>   ItemTeleportBatch;

        // Charging station
        internal static ConfigEntry<bool> InfiniteChargingStation;
        internal static ConfigEntry<bool> ChargingStationHeals;
        /// <summary>
        /// An int rate of 1–100 health per second. At the default 5, a player standing within the 3
        /// m radius regains 50 health in ten seconds.
        /// </summary>
        internal static ConfigEntry<int>  ChargingStationHealRate;
        internal static ConfigEntry<float> ChargingStationHealRadius;

        // Moderation
        internal static ConfigEntry<bool> HostOnlyReach;
        // Godmode
        internal static ConfigEntry<bool>  GodFullHealth, GodVoidRescue, GodAutoRevive;
        /// <summary>
        /// Clamped to -200–0, so the rescue depth can never be set above the level's origin height.
        /// </summary>
        internal static ConfigEntry<float> GodVoidDepth;
        /// <summary>
        /// This and GodAutoRevive are separate entries in different sections, Moderation and
        /// Godmode, with different defaults (off and on). One does not imply the other.
        /// </summary>
        internal static ConfigEntry<bool>  AutoRevive;
        internal static ConfigEntry<float> AutoReviveDelay;
        /// <summary>
        /// Restricted by an AcceptableValueList. A value outside the five names, such as "Spawn"
        /// typed into the .cfg, is replaced by the list's first entry, "InPlace".
        /// </summary>
        internal static ConfigEntry<string> AutoReviveWhere;
        /// <summary>
        /// Pairs use ':' between name and limit, unlike the loadouts and orb sizes, which use '='.
        /// Its default "Speed:5, Strength:15" matches the separate CapSpeed and CapStrength
        /// defaults, but this file does not tie those entries together.
        /// </summary>
        internal static ConfigEntry<string> UpgradeLimits;

        /// <summary>
        /// The ceiling it refers to is int.MaxValue, 2,147,483,647. One dollar more wraps a 32-bit
        /// int to -2,147,483,648.
        /// </summary>
        internal static ConfigEntry<bool>  BigMoney;
        /// <summary>
        /// FillMoney is clamped to 1000–2,000,000,000, which stays under int.MaxValue.
        /// FillMaxObjects is clamped to 10–2000.
        /// </summary>
        internal static ConfigEntry<int>   FillMoney, FillMaxObjects;
        internal static ConfigEntry<float> FillGap, FillHeight;
        internal static ConfigEntry<bool>  FillFullHeight;
        /// <summary>
        /// An empty string here is a deliberate setting meaning no crates. Valid names are the four
        /// rarities, separated by commas.
        /// </summary>
        internal static ConfigEntry<string> FillCrateTypes;
        internal static ConfigEntry<bool>  LateRepoHostOnly;
        internal static ConfigEntry<bool>  LockOtherPlayers;
        internal static ConfigEntry<bool>  GameToolsGuests;
        internal static ConfigEntry<bool>  ClearPowersForGames;
        internal static ConfigEntry<bool>  DumpTranslationList;
        internal static ConfigEntry<bool>  RestorePowersAfterGames;
        /// <summary>
        /// Written as steamId:1 or steamId:0 entries joined by '|', where 1 allows and 0 blocks. It
        /// starts empty, so every guest begins on the LockOtherPlayers default.
        /// </summary>
        internal static ConfigEntry<string> GuestAccessList;
        internal static ConfigEntry<bool>  ShareBanList;
        /// <summary>
        /// Six free-text string entries with no value lists attached. EndgameChoice and ReturnTo
        /// accept any string at the config level. EndgamePool is a comma list, and the three
        /// loadouts are Name=Level lists joined by commas.
        /// </summary>
        internal static ConfigEntry<string> MiniGameReturn, EndgameChoice, EndgamePool, ArenaLoadout, SumoLoadout, RaceLoadout;
        internal static ConfigEntry<bool>  SumoNoItems;
        /// <summary>
        /// Both are clamped to 0–20. 0 means one life, so SumoExtraLives at its default 2 gives
        /// each player three goes in total.
        /// </summary>
        internal static ConfigEntry<int>   SumoExtraLives, BrawlExtraLives;
        /// <summary>
        /// Height is clamped to 1–40 metres and delay to 0–30 seconds. A delay of 0 is allowed.
        /// </summary>
        internal static ConfigEntry<float> ArenaRespawnHeight, ArenaRespawnDelay;
        internal static ConfigEntry<bool>  SaveInPublicLobbies;
        /// <summary>
        /// Clamped to 1–20, default 6.
        /// </summary>
        internal static ConfigEntry<int>   MaxPlayers;
        internal static ConfigEntry<bool>  HostOnlyEverything;
        internal static ConfigEntry<bool>  BlockMapInMenu;
        internal static ConfigEntry<bool>  GuardPlayerEyes;
        internal static ConfigEntry<bool>  RunInBackground;
        internal static ConfigEntry<bool>  VoiceMonitorEnabled;
        /// <summary>
        /// The threshold is clamped to 0.02–1 and the decay rate to 0.005–1 per second.
        /// </summary>
        internal static ConfigEntry<float> VoiceLoudThreshold, VoicePeakDecay;
        internal static ConfigEntry<bool>  VoiceNotify;
        internal static ConfigEntry<float> VoiceNotifySeconds;

        // Physics tuning
        internal static ConfigEntry<bool>  PhysicsTuningEnabled;
        /// <summary>
        /// Each physics default sits beside the engine value given in its description. For example,
        /// a sleep threshold of 0.03 against 0.005 and 4 solver iterations against 6.
        /// </summary>
        internal static ConfigEntry<float> PhysicsSleepThreshold;
        internal static ConfigEntry<float> PhysicsMaxDeltaTime;
        internal static ConfigEntry<int>   PhysicsSolverIterations, PhysicsSolverVelocityIterations;
        /// <summary>
        /// At 50 steps a second, each physics step is 0.02 s. Dropping to the range floor of 20
        /// makes each step 0.05 s.
        /// </summary>
        internal static ConfigEntry<float> PhysicsTickRate;
        internal static ConfigEntry<bool>  PhysicsSleepDistant;
        /// <summary>
        /// Clamped to 8–120 metres and read alongside PhysicsSleepDistant.
        /// </summary>
        internal static ConfigEntry<float> PhysicsSleepDistance;

        // Performance overlay
        internal static ConfigEntry<Key> PerfOverlayKey;
        /// <summary>
        /// Both logging and frame timings start off. The log interval is clamped to 3–120 seconds.
        /// </summary>
        internal static ConfigEntry<bool>  PerfLogging, PerfFrameTimings;
        internal static ConfigEntry<float> PerfLogInterval;

        internal static ConfigEntry<bool>  SharedUpgradesEnabled;
        internal static ConfigEntry<bool>  MapUpgradesEnabled;
        /// <summary>
        /// Clamped to 0–30. MapUpgradesRandom decides whether this is the exact count or an upper
        /// bound.
        /// </summary>
        internal static ConfigEntry<int>   MapUpgradesCount;
        internal static ConfigEntry<bool>  MapUpgradesRandom;
        /// <summary>
        /// A comma list of upgrade names, defaulting to MapPlayerCount alone.
        /// </summary>
        internal static ConfigEntry<string> MapUpgradesExclude;

        // Upgrade caps
        internal static ConfigEntry<bool>  UpgradeCapsEnabled;
        internal static ConfigEntry<int>   CapSpeed;
        internal static ConfigEntry<int>   CapStrength;
        /// <summary>
        /// A float number of seconds clamped to 0.2–10, unlike the int caps beside it.
        /// </summary>
        internal static ConfigEntry<float>   UpgradeCapRevertDelay;

        // Hotkeys
        internal static ConfigEntry<Key> MaxUpgradesKey;
        /// <summary>
        /// Hotkeys are stored as Input System Key enum names. MaxUpgrades defaults to Key.None,
        /// while the others default to F7–F10; MenuKey and PerfOverlayKey use Backquote and F3.
        /// </summary>
        internal static ConfigEntry<Key> GodModeKey;
        internal static ConfigEntry<Key> OneShotKey;
        internal static ConfigEntry<Key> FlightKey;
        internal static ConfigEntry<Key> NoclipKey;

        // Flight
        internal static ConfigEntry<float> FlightSpeed;
        /// <summary>
        /// Clamped to 0.5–20 metres per tick. At the 15 ticks a second the description gives, the
        /// default 2.5 moves a towed player up to 37.5 m/s, and the maximum reaches 300 m/s.
        /// </summary>
        internal static ConfigEntry<float> TowStep;

        // Punishment
        internal static ConfigEntry<float> PunishInterval;
        /// <summary>
        /// Clamped to 10–5000 upgrade levels, default 500.
        /// </summary>
        internal static ConfigEntry<int>   InfiniteSprintAmount;

        // Anti-cheat
        internal static ConfigEntry<bool> AntiCheatEnabled, AntiCheatNotify;
        /// <summary>
        /// MaxSpeed is clamped to 6–60 m/s and TeleportSpeed to 20–500 m/s, with defaults of 14 and
        /// 60.
        /// </summary>
        internal static ConfigEntry<float> AntiCheatMaxSpeed, AntiCheatTeleportSpeed;
        /// <summary>
        /// Clamped to 2–50 levels, so a rise of a single level can never trigger a flag.
        /// </summary>
        internal static ConfigEntry<int> AntiCheatUpgradeJump;

        // Amounts
        internal static ConfigEntry<int>   UpgradeAmount;
        /// <summary>
        /// UpgradeAmount is clamped to 1–1000 and TargetLevel to 1–999.
        /// </summary>
        internal static ConfigEntry<int>   TargetLevel;
        /// <summary>
        /// Bound with a plain description and no range, so any int in the file is accepted as it
        /// stands, including zero or a negative.
        /// </summary>
        internal static ConfigEntry<int>   CashAmount;

        // Gun
        internal static ConfigEntry<string> GunItemName;
        /// <summary>
        /// GunItemName is a substring match against item names. The default "gun" matches any item
        /// whose name contains those three letters.
        /// </summary>
        internal static ConfigEntry<string> GunDisplayName;
        internal static ConfigEntry<bool>   BoomstickNoEnergy;
        /// <summary>
        /// Both default to true and apply only to the gun named by GunDisplayName.
        /// </summary>
        internal static ConfigEntry<bool>   BoomstickOneShot;

        // Grenade chains
        internal static ConfigEntry<bool>  GrenadeChainReaction;
        /// <summary>
        /// ChainRadius is clamped to 1–30 m, ChainDelay to 0.05–3 s and ChainMax to 1–100.
        /// </summary>
        internal static ConfigEntry<float> GrenadeChainRadius;
        internal static ConfigEntry<float> GrenadeChainDelay;
        internal static ConfigEntry<int>   GrenadeChainMax;

        // Monsters and spawning
        internal static ConfigEntry<bool>  SpawnEnemiesPermanent;
        /// <summary>
        /// Clamped to 1–100 copies per spawn click.
        /// </summary>
        internal static ConfigEntry<int>   SpawnCount;
        internal static ConfigEntry<bool>  AlwaysDropOrbs;
        /// <summary>
        /// An int multiplier clamped to 1–50, where 1 is the neutral value.
        /// </summary>
        internal static ConfigEntry<int>   SpawnRateMultiplier;
        /// <summary>
        /// Entries take the form name=Size joined by commas, with Small, Medium or Big as the size.
        /// The default lists three monsters.
        /// </summary>
        internal static ConfigEntry<string> OrbSizeOverrides;
        /// <summary>
        /// Off by default, and bound last among the gameplay settings.
        /// </summary>
        internal static ConfigEntry<bool> FourthInventorySlot;

        /// <summary>
        /// BepInEx calls this once when it adds the plugin component. Every later step assumes all
        /// the static entries above it are already bound.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // Logger is the plugin's own BepInEx log source, so every line written through Log
            // carries this plugin's name.
            Log = Logger;
            // The first Bind. From here to ModToggle.ApplyPending, each call registers one key in
            // this plugin's .cfg, loads the stored value or writes the default, and returns the
            // entry kept in a static field.
            ThirdPerson = Config.Bind("Visuals", "ThirdPerson", false,
                "Pull the camera back behind you and render your own body. " +
                "Purely local — nobody else sees anything different.");
            // A ConfigDescription with an AcceptableValueRange makes BepInEx clamp the value on
            // load and on every later set, and lists the range in the .cfg comment.
            ThirdPersonDistance = Config.Bind("Visuals", "ThirdPersonDistance", 2.5f,
                new ConfigDescription("How far behind you the camera sits.", new AcceptableValueRange<float>(0.5f, 10f)));
            ThirdPersonHeight = Config.Bind("Visuals", "ThirdPersonHeight", 0.5f,
                new ConfigDescription("How far above you the camera sits.", new AcceptableValueRange<float>(-2f, 5f)));

            EyeEffect = Config.Bind("Visuals", "EyeEffect", "None",
                "Permanent eye override: None, Red, Green, Love, CeilingEye or Inverted. " +
                "This one the game syncs itself, so other players do see it.");
            FlashlightColor = Config.Bind("Visuals", "FlashlightColor", "Default",
                "Flashlight colour: Default, White, Red, Green, Blue, Purple, Orange, Pink, Cyan, Yellow.");
            SpinMode = Config.Bind("Visuals", "SpinMode", "Off",
                "Spin, nod or upside-down pose. Written into the rotation your client already broadcasts, " +
                "so teammates see it whether or not they have the mod.");
            SpinSpeed = Config.Bind("Visuals", "SpinSpeed", 0.3f, new ConfigDescription(
                "Turns per second for the spinning poses.", new AcceptableValueRange<float>(0.1f, 5f)));
            SpinFreeze = Config.Bind("Visuals", "SpinFreeze", false,
                "Hold the current angle instead of continuing to turn.");
            WingsAlwaysShow = Config.Bind("Visuals", "WingsAlwaysShow", false,
                "Keep the tumble wings visible all the time instead of only while gliding.");
            // Scale is bound before Width and Height, so at the defaults the menu starts twice as
            // large at 1400×950 pixels.
            MenuScale  = Config.Bind("Menu", "Scale", 2f, new ConfigDescription(
                "Size of the whole menu: the text, and the buttons and spacing around it, together. One setting for every tab. Also on " +
                "the A- / A+ buttons along the bottom of the menu and the slider under Settings > Menu, which applies when you let go of it.",
                new AcceptableValueRange<float>(0.75f, 3f)));
            // The upper bound of 8000 is far above any normal screen width, so a saved size is
            // kept even if it is larger than the current display.
            MenuWidth  = Config.Bind("Menu", "Width", 1400f, new ConfigDescription(
                "Remembered menu width in pixels; drag the corner grip to change it. Anything bigger than the screen is simply drawn screen-sized.",
                new AcceptableValueRange<float>(300f, 8000f)));
            MenuHeight = Config.Bind("Menu", "Height", 950f, new ConfigDescription(
                "Remembered menu height in pixels; drag the corner grip to change it.",
                new AcceptableValueRange<float>(220f, 6000f)));
            // A plain string description adds no range or list, so only the bool type constrains
            // this entry.
            MapPickSticky = Config.Bind("Menu", "MapPickSticky", false,
                "Keep the chosen map for every level change instead of spending it on the next one. Off by default because a permanent pick is a " +
                "trap: one made for a single round then holds the run on that level for the rest of the evening, and the only way off is remembering " +
                "to set it back to Random.");
            ShowMenuKeyInSettings = Config.Bind("Menu", "ShowKeyInGameSettings", true,
                "Add the menu key to the bottom of the game's own Controls settings, styled like the rest. It is a copy of one of the game's rows rather " +
                "than a real binding: our key is a mod setting, and registering it properly would mean writing into the file the game rewrites and resets " +
                "when somebody presses Reset Controls.");
            MenuKeyRowLabel = Config.Bind("Menu", "KeyRowLabel", "LanviVan Menu",
                "What the row in the game's Controls settings is called, when there is no translation for the language in use.");
            // The default keeps each translation next to its code, so a new language is added by
            // appending "|code=text" to the string.
            MenuKeyRowTranslations = Config.Bind("Menu", "KeyRowLabelTranslations",
                // Translated into each language's word for "menu", never the name.
                "zh-Hans=LanviVan 菜单|zh-Hant=LanviVan 選單|ja=LanviVan メニュー|ko=LanviVan 메뉴" +
                "|de=LanviVan-Menü|fr=Menu LanviVan|es=Menú LanviVan|pt=Menu LanviVan|pt-BR=Menu LanviVan|it=Menu LanviVan" +
                "|ru=Меню LanviVan|uk=Меню LanviVan" +
                "|pl=Menu LanviVan|nl=LanviVan-menu|sv=LanviVan-meny|da=LanviVan-menu|nb=LanviVan-meny|no=LanviVan-meny|fi=LanviVan-valikko" +
                "|cs=Nabídka LanviVan|hu=LanviVan menü|ro=Meniu LanviVan|tr=LanviVan Menüsü" +
                "|el=Μενού LanviVan|th=เมนู LanviVan|vi=Menu LanviVan|id=Menu LanviVan" +
                "|ar=قائمة LanviVan|he=תפריט LanviVan",
                "Translations of that row, as code=text separated by | -- for example \"fr=Menu LanviVan\". The game's language code is matched first in full (zh-Hans), " +
                "then by its language alone (zh), then it falls back to KeyRowLabel. The codes your copy of the game actually offers are written to the log " +
                "once, so anything missing or wrong here can be corrected. LanviVan is a name and is left alone; only the word for menu is translated.");
            // Whatever the search returns, at most SpawnListMax entries are drawn. At the default
            // 800, a search matching 1200 draws 800 and the other 400 are reported, not silently
            // dropped.
            SpawnListMax = Config.Bind("Menu", "SpawnListMax", 800, new ConfigDescription(
                "How many entries the Enemies, Items and Valuables lists will draw at once. Every one is a button laid out every frame, so a few thousand is a visible stutter. " +
                "When a search matches more than this the list says so rather than quietly dropping the rest.", new AcceptableValueRange<int>(50, 5000)));
            // X and Y share the range 0–6000, so a saved position cannot be negative even if the
            // window was dragged partly off-screen.
            MenuX = Config.Bind("Menu", "X", 24f, new ConfigDescription("Remembered menu position; drag the title bar to change it.", new AcceptableValueRange<float>(0f, 6000f)));
            MenuY = Config.Bind("Menu", "Y", 24f, new ConfigDescription("Remembered menu position; drag the title bar to change it.", new AcceptableValueRange<float>(0f, 6000f)));
            // OverscanY is bound before OverscanX, though both are read as a pair. The order of
            // Bind calls has no effect on how the values load.
            MenuOverscanY = Config.Bind("Menu", "OverscanY", 0f, new ConfigDescription(
                "Extra height the menu is allowed to use, beyond what the game says the screen is. The window is kept inside Screen.height so the " +
                "resize grip and scrollbars stay reachable, but that figure doesn't always match what you can actually see — a letterboxed or scaled " +
                "display leaves room the game doesn't report. Raise this until the menu reaches the bottom of your monitor. Also on the +/- buttons " +
                "along the bottom of the menu, which is easier because you can watch it move.",
                   new AcceptableValueRange<float>(-400f, 800f)));
            MenuOverscanX = Config.Bind("Menu", "OverscanX", 0f, new ConfigDescription(
                "The same for width.", new AcceptableValueRange<float>(-400f, 800f)));
            // A Key enum entry. BepInEx writes it as the enum member's name, so "Backquote"
            // appears in the file.
            MenuKey = Config.Bind("Menu", "MenuKey", Key.Backquote,
                "Key that opens/closes the LanviVan dev menu (default is the ` / ~ key, left of 1).");
            MenuGameStyle = Config.Bind("Menu", "GameArtStyle", true,
                "Skin the menu like the game's CRT terminal (dark panel, phosphor green). Turn off for the plain Unity look.");
            // The default 0.55 sits inside the 0.05–1 range. The lower bound keeps the background
            // from going fully invisible.
            MenuOpacity = Config.Bind("Menu", "Opacity", 0.55f,
                new ConfigDescription("How solid the menu background is. Lower = more see-through. Text and borders stay fully visible either way. Applies live.",
                    new AcceptableValueRange<float>(0.05f, 1f)));

            // This whole Extraction block is bound before ClownExtraction.AdoptDefaultSpot runs
            // near the end of Awake, so that call can read every clown entry.
            ClownExtractionEnabled = Config.Bind("Extraction", "ClownExtractionEnabled", false,
                "When an extraction point is activated, the host spawns a frozen, disarmed clown at it. " +
                "Grab the clown once to FINISH that extraction. While the clown is present the point won't auto-complete, " +
                "so it never 'goes off' the moment you pass the goal.");
            ClownRequiresEnough = Config.Bind("Extraction", "ClownRequiresEnough", true,
                "Only let a clown grab finish the extraction when there is already enough value in it to complete; " +
                "grabbing while short does nothing.");
            // Defaults to true on a fresh install, which is why the three position defaults below
            // are the shipped constants and not zero.
            ClownSpotSaved = Config.Bind("Extraction", "ClownSpotSaved", true,
                "Whether a clown spot has been saved. True out of the box, using the spot this mod ships with; saving your own from the " +
                "menu overwrites it, and clearing it goes back to automatic placement.");
            // Only the position takes the shipped constants. All three rotation angles default to
            // 0.
            ClownSpotX = Config.Bind("Extraction", "ClownSpotX", DefaultClownSpotX, "Saved clown position, across the extraction point.");
            ClownSpotY = Config.Bind("Extraction", "ClownSpotY", DefaultClownSpotY, "Saved clown position, above the extraction point's floor.");
            ClownSpotZ = Config.Bind("Extraction", "ClownSpotZ", DefaultClownSpotZ, "Saved clown position, along the extraction point.");
            ClownSpotRotX = Config.Bind("Extraction", "ClownSpotRotX", 0f, "Saved clown facing, pitch.");
            ClownSpotRotY = Config.Bind("Extraction", "ClownSpotRotY", 0f, "Saved clown facing, yaw.");
            ClownSpotRotZ = Config.Bind("Extraction", "ClownSpotRotZ", 0f, "Saved clown facing, roll.");
            // The once-only companion to ClownSpotSaved. It starts false, so the first run on an
            // install is the one that counts.
            ClownDefaultApplied = Config.Bind("Extraction", "ClownDefaultApplied", false,
                "Whether the shipped clown spot has already been offered to this install. Set once, so clearing your spot afterwards stays cleared " +
                "rather than being filled in again.");
            // A float angle in degrees clamped to -180–180, so 200 loads as 180.
            ClownYawOffset = Config.Bind("Extraction", "ClownYawOffset", 0f,
                new ConfigDescription("Extra turn applied to the clown, in degrees clockwise seen from above. Only used for automatic placement — a saved spot already stores the exact facing you set.",
                    new AcceptableValueRange<float>(-180f, 180f)));
            // Defaults to true, so a new install starts with the clown held in place.
            ClownLocked = Config.Bind("Extraction", "ClownLocked", true,
                "Bolt the clown down so it can't be pushed or carried. Turn this OFF if you want to reposition it and save a new spot.");

            // A Protection block of five plain bool switches, all off by default.
            ProtectValuables = Config.Bind("Protection", "Valuables", false,
                "Loot can't be broken. The strongest anti-grief switch there is, at the cost of removing all fragility from the run.");
            ProtectOrbs = Config.Bind("Protection", "Orbs", false, "Enemy orbs can't be broken.");
            ProtectWeapons = Config.Bind("Protection", "Weapons", false, "Guns, melee, grenades and mines can't be broken.");
            ProtectCarts = Config.Bind("Protection", "Carts", false, "Carts and vehicles can't be broken.");
            ProtectCrates = Config.Bind("Protection", "Crates", false, "Cosmetic crates can't be broken.");

            // The interval is clamped to 0.02–2 s and the batch to 1–50 objects per step.
            ItemTeleportInterval = Config.Bind("Items", "TeleportInterval", 0.1f, new ConfigDescription(
                "Gap between batches when teleporting a category of objects. Moving a whole level at once spikes the physics step hard " +
                "enough to stall the game, so they go in a queue.", new AcceptableValueRange<float>(0.02f, 2f)));
            ItemTeleportBatch = Config.Bind("Items", "TeleportBatch", 5, new ConfigDescription(
                "How many objects move per batch.", new AcceptableValueRange<int>(1, 50)));

            // Both station switches start off. The heal rate and radius below only matter once
            // HealsPlayers is on.
            InfiniteChargingStation = Config.Bind("Station", "InfiniteCharge", false,
                "Charging stations stay permanently full, so no crystals are needed.");
            ChargingStationHeals = Config.Bind("Station", "HealsPlayers", false,
                "Standing at a charging station heals you. Applied from the host, so teammates without the mod are healed too.");
            ChargingStationHealRate = Config.Bind("Station", "HealPerSecond", 5, new ConfigDescription(
                "Health restored per second while in range.", new AcceptableValueRange<int>(1, 100)));
            ChargingStationHealRadius = Config.Bind("Station", "HealRadius", 3f, new ConfigDescription(
                "How close you must be to the station to be healed, in metres.", new AcceptableValueRange<float>(0.5f, 15f)));

            // Bound in the Orbs section under its own key, separate from Protection/Valuables, so
            // each has its own line in the .cfg.
            IndestructibleValuables = Config.Bind("Orbs", "IndestructibleValuables", false,
                "No loot can ever be broken. The strongest anti-grief switch there is — nobody can smash the run's value — " +
                "at the cost of removing all fragility from the game.");
            // Starts off, and belongs to the Moderation section together with AutoReviveWhere,
            // AutoRevive, AutoReviveDelay, TowStep, ShareBanList and KillReviveInterval.
            HostOnlyReach = Config.Bind("Moderation", "HostOnlyReach", false,
                "Restrict the Unlimited Range mod to whoever is hosting. That mod is client-side and gives its reach to anyone who " +
                "installs it, so this restores the vanilla 4m grab (plus any Range upgrade they bought) whenever you are not the host.");
            // Uses an AcceptableValueList. Unlike the free-text settings, anything other than the
            // five names is replaced by "InPlace" on load.
            AutoReviveWhere = Config.Bind("Moderation", "AutoReviveWhere", "InPlace", new ConfigDescription(
                "Where an auto-revived player is put. Reviving alone leaves them where they died, which after a death deep in the level means walking " +
                "all the way out again.", new AcceptableValueList<string>("InPlace", "Truck", "Extraction", "Cart", "Me")));
            // The three Godmode switches all default to true.
            GodFullHealth = Config.Bind("Godmode", "AlwaysFullHealth", true, new ConfigDescription(
                "Hold a protected player at full health continuously. This is what makes godmode mean anything for someone without the mod: their own " +
                "client applies the damage and we cannot refuse it, but healing them IS relayed to them, so it can be undone. Surviving then depends on no " +
                "single hit exceeding their whole bar."));
            GodVoidRescue = Config.Bind("Godmode", "VoidRescue", true, new ConfigDescription(
                "Lift a protected player out of the void before the fall becomes a death. They go back to where they were last stood on solid ground, " +
                "which the game already works out for every player on the host."));
            // The default -25 and the range -200–0 are heights. A level with real ground below -25
            // needs this lowered to a more negative number.
            GodVoidDepth = Config.Bind("Godmode", "VoidDepth", -25f, new ConfigDescription(
                "How far below the level counts as falling out of it. The game has its own rescue at -100, which is well past every death pit that would have " +
                "killed them on the way down -- this catches them first. Lower it if a level has legitimate ground below this depth.", new AcceptableValueRange<float>(-200f, 0f)));
            GodAutoRevive = Config.Bind("Godmode", "AutoRevive", true,
                "Put a protected player straight back up if something killed them anyway. The backstop rather than the plan. A kill you asked for on purpose is left alone.");
            // Starts off. The sweep delay below is clamped to 1–60 seconds.
            AutoRevive = Config.Bind("Moderation", "AutoRevive", false,
                "Automatically bring dead teammates back. Uses the game's own revive, so it works on players without the mod. " +
                "Anyone under the kill/revive punishment loop is skipped.");
            AutoReviveDelay = Config.Bind("Moderation", "AutoReviveDelay", 5f, new ConfigDescription(
                "Seconds between auto-revive sweeps.", new AcceptableValueRange<float>(1f, 60f)));

            // The default names only Speed and Strength, so the other eleven upgrades stay
            // uncapped until they are added as Name:Limit pairs.
            UpgradeLimits = Config.Bind("UpgradeCaps", "Limits", "Speed:5, Strength:15", new ConfigDescription(
                "Per-upgrade ceilings as Name:Limit pairs, comma separated. Any of the thirteen upgrades can be capped: Health, Stamina, ExtraJump, " +
                "Launch, TumbleClimb, TumbleWings, Speed, CrouchRest, Strength, Throw, Range, MapPlayerCount, DeathHeadBattery. Leave a name out to keep it uncapped."));

            // Shares the Orbs section with IndestructibleValuables, AlwaysDropOrbs and
            // SizeOverrides.
            ImmortalOrbs = Config.Bind("Orbs", "Immortal", false,
                "Enemy orbs can never be destroyed. Pairs with EnemyOrbMerge, which prefers keeping indestructible orbs when it merges them.");
            // A float range of 2–30 m. At the default 8, a cart has to come within 8 m of the
            // active extraction.
            CartPayoutRange = Config.Bind("Cart", "PayoutRange", 8f, new ConfigDescription(
                "How close a loaded cart must get to the active extraction before its banked value turns back into a real valuable. " +
                "The extraction pays out by consuming objects, so the value has to become one again before it can be extracted.",
                new AcceptableValueRange<float>(2f, 30f)));
            // The order of names in the default is the order of preference. Entries are compared
            // with or without the "Valuable " prefix.
            CartContentsPrefab = Config.Bind("Cart", "ContentsPrefab",
                "Arctic Keycard, Wizard Small Gem, Museum Fish, Manor Emerald Bracelet", new ConfigDescription(
                "Comma-separated props a cart's absorbed loot may ride in, best first. Each default is themed to one map, and the list is matched " +
                "against the CURRENT level's valuable presets, so the right one is picked per map without naming the map anywhere. Names are as the " +
                "spawn menu shows them, with or without the \"Valuable \" prefix. If none are present, the level's cheapest valuable is used instead."));
            // Bound under the key "AbsorbValuables" while the field is CartDimensionEnabled.
            // Search by key when editing the .cfg.
            CartDimensionEnabled = Config.Bind("Cart", "AbsorbValuables", false,
                "Carts swallow the valuables placed in them the way the hauler does: the item is removed and its value banked into the cart, " +
                "which makes it grief-proof but also irreversible. Drones and player heads are never absorbed.");
            // Defaults to true. Below int.MaxValue the description says the game's own figure is
            // used as it stands.
            BigMoney = Config.Bind("Money", "BeyondInt", true,
                "Keep the run's balance in 64 bits, so it can pass the $2,147,483,647 the game's own int stops at instead of wrapping round to a negative. " +
                "Below that ceiling this changes nothing whatsoever — the game's figure IS the balance until it stops fitting. Your friends' screens still read " +
                "from the game's int, so past the ceiling they see it stuck at $2,000,000K while yours keeps going.");
            // The range tops out at 2,000,000,000 dollars, under int.MaxValue (2,147,483,647), so
            // one Fill's value always fits the game's int.
            FillMoney = Config.Bind("Fill", "Money", 50000, new ConfigDescription(
                "Total cash value placed inside the extraction by the Fill button, in dollars. One extraction cannot pay out more than about two " +
                "billion whatever this says: RoundDirector.currentHaul counts in dollars and is an int. Press it again after each extraction to " +
                "stack more — that part is 64-bit and does not cap.", new AcceptableValueRange<int>(1000, 2000000000)));
            // Bound in Moderation. This section is spread across the file, not grouped in one
            // place.
            TowStep = Config.Bind("Moderation", "TowStep", 2.5f, new ConfigDescription(
                "Furthest a towed player is moved per tow tick (15 a second). Towing steps them toward you instead of " +
                "teleporting the whole way, because a single long jump outruns physics and leaves them desynced or stuck in geometry. " +
                "Larger values tow faster but start to reintroduce that.",
                new AcceptableValueRange<float>(0.5f, 20f)));
            // The voice settings start enabled. Only the on-screen banner, Notify, starts off.
            VoiceMonitorEnabled = Config.Bind("Voice", "Enabled", true,
                "Measure how loud each player is, so a soundboard or a screamer can be spotted. Reads the loudness the " +
                "game already computes for every voice you receive, so it needs nothing from their end.");
            // Clamped to 0.02–1. The default 0.22 sits inside the 0.15–0.25 shouting band the
            // description gives.
            VoiceLoudThreshold = Config.Bind("Voice", "LoudThreshold", 0.22f, new ConfigDescription(
                "Loudness counted as too loud, measured on a level smoothed over about half a second so a laugh or a mic bump doesn't count. " +
                "Ordinary speech sits well under 0.1; shouting is around 0.15-0.25; a soundboard or a blown-out mic goes well above. " +
                "Higher is less sensitive. Also on the slider under Players > Everyone.",
                new AcceptableValueRange<float>(0.02f, 1f)));
            VoicePeakDecay = Config.Bind("Voice", "PeakDecay", 0.05f, new ConfigDescription(
                "How fast the peak reading falls back, per second. Without decay one shout would brand " +
                "someone for the rest of the round.", new AcceptableValueRange<float>(0.005f, 1f)));
            VoiceNotify = Config.Bind("Voice", "Notify", false,
                "Put a banner at the top of the screen when someone is loud for a sustained stretch. It shows over loading screens too. " +
                "Loud stretches are listed under Players > Everyone either way.");
            // Clamped to 0.25–30 seconds. At the default 2, a loud stretch has to last two seconds
            // before the banner shows.
            VoiceNotifySeconds = Config.Bind("Voice", "NotifyAfterSeconds", 2f, new ConfigDescription(
                "How long someone must stay over the threshold before it is worth mentioning. A brief spike is a laugh; a sustained one is a soundboard.",
                new AcceptableValueRange<float>(0.25f, 30f)));
            // Both compatibility switches below default to true.
            GuardPlayerEyes = Config.Bind("Compatibility", "GuardPlayerEyes", true,
                "Stop a family of the game's own null-reference storms: PlayerEyes tracking something destroyed, EnvironmentDirector reading " +
                "the room the player was in after their avatar is gone, and the tumble-wings upgrade running on a player or item that has been " +
                "cleaned up. Each dereferences without checking first, so one destroyed object produces an exception every frame for the rest of " +
                "the level — enough on its own to feel like the game seizing up.");
            // Defaults to true.
            RunInBackground = Config.Bind("Compatibility", "RunInBackground", true,
                "Keep the game running when its window loses focus. R.E.P.O. never sets this itself, so alt-tabbing stops the loop that drains " +
                "Photon's outgoing queue; the send buffer fills, WinSock returns 10055, and the connection drops with the reason reported only as " +
                "\"Exception\". As host that can end the lobby, not just your own session. Turn it off if you would rather the machine idle while " +
                "you are in another window.");
            // Bound in the Menu section even though it sits among compatibility settings here.
            BlockMapInMenu = Config.Bind("Menu", "BlockMapInMenu", true,
                "Ignore the map key while the escape or settings menu is open. The map tool reads its key directly and doesn't care what else is on " +
                "screen, so Tab in the pause menu opens the map behind it and leaves both fighting for the screen.");
            // Defaults to true. Per its description, flight and noclip are the only features
            // exempt from it.
            HostOnlyEverything = Config.Bind("Host", "HostOnlyEverything", true,
                "Nothing in this toolkit works unless you are hosting or playing alone — the menu included. Flight and noclip are the only exceptions, " +
                "since they move nothing but your own body on your own machine. One switch rather than a check per feature, so anything added later " +
                "can't quietly default to working for guests.");
            // Clamped to 1–20 players, with a default of 6.
            MaxPlayers = Config.Bind("Host", "MaxPlayers", 6, new ConfigDescription(
                "How many players your lobby accepts. The game already supports up to twenty; six is just its default. Reapplied " +
                "continuously, since creating a lobby and changing level both reset it.", new AcceptableValueRange<int>(1, 20)));
            SaveInPublicLobbies = Config.Bind("Host", "SaveInPublicLobbies", true,
                "Save runs hosted in public or matchmaking lobbies. The game only saves lobby types listed in savedLobbyTypes, " +
                "which contains Private alone — so a public run is silently discarded, with no warning and nothing written.");
            // The default for guests with no entry in GuestAccess. An entry written from the
            // Players tab takes precedence over this value.
            LockOtherPlayers = Config.Bind("Host", "LockOtherPlayers", false,
                "The starting point for guests you haven't decided about: false lets a new guest's copy of LanviVan use its shared-state features (spawning, teleporting, " +
                "round control), true blocks them until you allow that person. Set per person from the Players tab, which overrides this. Purely " +
                "local things (third person, poses, torch colour) always work.");
            // Defaults to true, so guests keep that menu unless the host turns this off.
            GameToolsGuests = Config.Bind("Host", "GameToolsGuests", true,
                "Whether guests may use Marlow's GameTools (the F4 menu) in your lobby. Off turns it off on every guest's copy, through GameTools' own " +
                "Prohibit Others switch, whether or not you have GameTools yourself. GameTools still leaves a guest its third-person key and infinite stamina.");
            // Clearing and restoring are separate switches. With Restore off, anything switched
            // off for a game stays off afterwards.
            ClearPowersForGames = Config.Bind("MiniGames", "ClearPowersForGames", true,
                "When an arena game starts (the end-of-run fights and the mini-games) or a SoloSeek round begins, switch off every player's godmode, flight, " +
                "noclip, towing, infinite sprint, no tumble, forced crouch, no crouch, kill loops and banishment. Infinite item battery is left on. " +
                "Nothing is switched back on afterwards.");
            RestorePowersAfterGames = Config.Bind("MiniGames", "RestorePowersAfterGames", true,
                "When the arena game or party round is over, switch back on exactly what was switched off for it — godmode, flight, noclip, towing, " +
                "infinite sprint, no tumble, crouch, kill loops and banishment — for whoever is still in the lobby. Anything switched on during the " +
                "game is left alone.");
            // Defaults to an empty string, meaning no guest has a per-person decision yet.
            GuestAccessList = Config.Bind("Host", "GuestAccess", "",
                "Who you have allowed or blocked, by Steam ID, as id:1|id:0. Written by the Players tab -- there is no need to edit it by hand.");
            // Defaults to "Random", in which case EndgamePool decides. Any other value bypasses
            // the pool.
            EndgameChoice = Config.Bind("MiniGames", "EndgameChoice", "Random",
                "Which game a failed run drops into: Random, BattleRoyale, Race or Sumo. Anything but Random is taken exactly as named and EndgamePool is not " +
                "consulted -- if you have chosen the game you want to end on, you should get it rather than get it one time in three. Also on the button " +
                "beside the mini-games in the Cheats tab.");
            // Defaults to all three valid names. An empty string hands the choice back to the
            // game.
            EndgamePool = Config.Bind("MiniGames", "EndgamePool", "BattleRoyale, Race, Sumo",
                "Which games a FAILED run can drop into, drawn from evenly. The game itself only knows the two levels it ships, and Sumo is not a level -- it is " +
                "the battle royale with different rules -- so the choice is made here and applied through the game's own level override. Valid: " +
                "BattleRoyale, Race, Sumo. Leave it empty to let the game choose the way it always did.");
            // Levels are absolute, and names left out become 0. The default lists six upgrades, so
            // the other seven are set to 0 for the battle royale.
            ArenaLoadout = Config.Bind("MiniGames", "ArenaLoadout",
                "Health=3, Range=2, Strength=2, Throw=2, TumbleWings=1, TumbleClimb=1",
                "Upgrades everyone is set to for the ordinary battle royale, as Name=Level pairs. Levels are absolute, and anything not named is set to 0 -- the " +
                "point is that a run somebody has been buying upgrades in all evening does not decide the mini-game. Your real upgrades are saved on the way " +
                "in and given back on the way out.");
            // Seven Name=Level pairs. Speed and ExtraJump are omitted, so they become 0.
            SumoLoadout = Config.Bind("MiniGames", "SumoLoadout",
                "Strength=8, Throw=8, Range=4, TumbleClimb=6, Stamina=16, TumbleWings=1, Launch=2",
                "Upgrades everyone is set to for sumo. These four are the ones that do anything when the only move is picking somebody up: Strength decides how much " +
                "you can shift them, Throw how far they go, Range how close you have to get, and TumbleClimb lets you haul yourself back over an edge. " +
                "Stamina is in there for the climbing rather than for running: hauling yourself up spends energy, so without it a long climb stops half way. " +
                "TumbleWings is kept low on purpose -- some recovery makes it a fight, lots of it makes nobody ever fall. Speed and jumps stay at 0, " +
                "since you can do neither while tumbled.");
            // Empty by default, which sets every upgrade to 0 for the race.
            RaceLoadout = Config.Bind("MiniGames", "RaceLoadout", "",
                "Upgrades for the race. Empty means every upgrade set to 0, which is the point: it is a race, and it should be won by driving " +
                "rather than by what you bought. Your real upgrades come back when the mini-game ends.");
            SumoNoItems = Config.Bind("MiniGames", "SumoNoItems", true,
                "Clear weapons and everything else loose out of a sumo round, repeatedly, since the arena hands things out as it goes. The whole point is that the " +
                "only thing you can do to somebody is pick them up and throw them.");
            // Extra lives are clamped to 0–20 and default to 2 for sumo and 0 for the battle
            // royale.
            SumoExtraLives = Config.Bind("MiniGames", "SumoExtraLives", 2, new ConfigDescription(
                "Extra goes each player gets in sumo before they are out for good. 0 is the game's own rule of one life. Being thrown off is the entire game here, " +
                "so one mistake ending somebody's round makes for very short ones.", new AcceptableValueRange<int>(0, 20)));
            BrawlExtraLives = Config.Bind("MiniGames", "BattleRoyaleExtraLives", 0, new ConfigDescription(
                "The same for the battle royale. 0 by default, because that arena is built around one life each and hands out weapons to end it with.",
                new AcceptableValueRange<int>(0, 20)));
            // The respawn height defaults to 6 m and the delay to 2.5 s. A delay of 0 is within
            // range.
            ArenaRespawnHeight = Config.Bind("MiniGames", "ArenaRespawnHeight", 6f, new ConfigDescription(
                "How far above the platform someone comes back, in metres. High enough to be clear of whoever threw them off, low enough that the drop doesn't take all day.",
                new AcceptableValueRange<float>(1f, 40f)));
            ArenaRespawnDelay = Config.Bind("MiniGames", "ArenaRespawnDelay", 2.5f, new ConfigDescription(
                "How long someone stays out before coming back. This is what makes a life worth anything: with no wait, throwing somebody off achieves nothing at all.",
                new AcceptableValueRange<float>(0f, 30f)));
            // Free text defaulting to "Shop". Its description names Shop and Lobby as the two
            // choices.
            MiniGameReturn = Config.Bind("MiniGames", "ReturnTo", "Shop",
                "Where the run picks up after a mini-game: Shop or Lobby. The shop by default, since it is somewhere with nothing to survive, which is what you want " +
                "after being dropped back in from somewhere else.");
            ShareBanList = Config.Bind("Moderation", "ShareBanList", true,
                "Take the host's ban list when they send it, and keep it. A ban should not have to be earned again every time somebody else opens the lobby. " +
                "Nobody is kicked by receiving a list -- it only means you know the same names.");
            // Defaults to true.
            LateRepoHostOnly = Config.Bind("Compatibility", "LateRepoHostOnly", true,
                "Keep LateRepo inert unless you are the host. Its SpawnHook is the one hook it does NOT gate on master, and it suppresses " +
                "PlayerAvatar.Spawn for already-spawned players — which silently breaks Bring/Tow. This passes through to vanilla when you're a guest.");

            // A Physics block. The master switch is off by default, so the five tuning values
            // below it only matter once it is turned on.
            PhysicsTuningEnabled = Config.Bind("Physics", "Enabled", false,
                "Apply the physics tuning below. Aimed at levels full of loot, where hundreds of awake rigidbodies on Unity's single " +
                "main thread are what actually kills the frame rate.");
            // The default 0.03 is six times the 0.005 in the description, and the range stops at
            // 0.3.
            PhysicsSleepThreshold = Config.Bind("Physics", "SleepThreshold", 0.03f, new ConfigDescription(
                "How still an object must be before physics lets it sleep (vanilla 0.005). Higher settles clutter sooner — the biggest single win, " +
                "since sleeping bodies are nearly free.", new AcceptableValueRange<float>(0.005f, 0.3f)));
            // With the default 50 Hz tick, a 0.1 s cap allows about five physics steps of catch-up
            // in one frame, against roughly sixteen at 0.333.
            PhysicsMaxDeltaTime = Config.Bind("Physics", "MaxDeltaTime", 0.1f, new ConfigDescription(
                "Caps how much physics catch-up Unity attempts after a slow frame (vanilla 0.333). This is what stops a busy scene spiralling " +
                "from 'chugging' into multi-second frames.", new AcceptableValueRange<float>(0.05f, 0.333f)));
            PhysicsSolverIterations = Config.Bind("Physics", "SolverIterations", 4, new ConfigDescription(
                "Physics solver quality (vanilla 6). Lower is cheaper per body, with slightly softer contacts.", new AcceptableValueRange<int>(1, 12)));
            PhysicsSolverVelocityIterations = Config.Bind("Physics", "SolverVelocityIterations", 1,
                new ConfigDescription("Velocity solver passes (vanilla 1). Leave alone unless stacks jitter.", new AcceptableValueRange<int>(1, 8)));
            // A float clamped to 20–60 steps a second. At 30, each step lengthens to about 0.033
            // s.
            PhysicsTickRate = Config.Bind("Physics", "TickRate", 50f, new ConfigDescription(
                "Physics steps per second (vanilla 50). Dropping to 40 or 30 cuts physics cost proportionally, but makes collisions coarser — " +
                "lower this only if you need to.", new AcceptableValueRange<float>(20f, 60f)));
            PhysicsSleepDistant = Config.Bind("Physics", "SleepDistantObjects", false,
                "Put far-away objects that have already stopped moving to sleep. They wake instantly when touched or grabbed, so this only " +
                "removes cost from clutter nobody is near.");
            // Clamped to 8–120 metres from every player, and used together with
            // SleepDistantObjects.
            PhysicsSleepDistance = Config.Bind("Physics", "SleepDistance", 25f, new ConfigDescription(
                "How far from every player an idle object must be before it's slept.", new AcceptableValueRange<float>(8f, 120f)));

            // The overlay key defaults to F3. It is the only Performance setting here that is a
            // key and not a logging option.
            PerfOverlayKey = Config.Bind("Performance", "OverlayKey", Key.F3,
                "Toggle the performance overlay (fps, frame timings, object counts, likely bottleneck).");
            PerfLogging = Config.Bind("Performance", "Logging", false,
                "Write a performance line to the BepInEx log periodically, including a first-suspect verdict. " +
                "These log lines are what to share when diagnosing lag.");
            PerfFrameTimings = Config.Bind("Performance", "FrameTimings", false,
                "Try to sample Unity's CPU/GPU frame timing split. R.E.P.O. isn't built with Frame Timing Stats so this returns nothing — left off to keep the overlay and log clean.");
            PerfLogInterval = Config.Bind("Performance", "LogInterval", 15f, new ConfigDescription(
                "Seconds between performance log lines.", new AcceptableValueRange<float>(3f, 120f)));

            // The default 1 is the bottom of the 1–25 range, so this setting can only speed the
            // machine up, never slow it below the game's rate.
            TokenSpeed = Config.Bind("Cosmetics", "TokenSpeed", 1f, new ConfigDescription(
                "How much faster the cosmetic-token machine runs through each token. 1 = vanilla, 6 = six times faster. High values make redeeming " +
                "a big stack of tokens quick.", new AcceptableValueRange<float>(1f, 25f)));
            // Off by default. FillHeight, clamped to 0.5–30 m, then sets the stack height instead.
            FillFullHeight = Config.Bind("Fill", "FullHeight", false,
                "Fill the extraction floor-to-ceiling. OFF by default on purpose: the extraction is a ~21m shaft, so filling all of it drops " +
                "dozens of objects through mid-air at once and the physics cost is brutal (measured: 0.1 fps with ~800 awake bodies).");
            FillHeight = Config.Bind("Fill", "Height", 2.5f, new ConfigDescription(
                "How high to stack when FullHeight is off.", new AcceptableValueRange<float>(0.5f, 30f)));
            // Defaults to all four rarities, comma-separated.
            FillCrateTypes = Config.Bind("Fill", "CrateTypes", "Common,Uncommon,Rare,UltraRare",
                "Which cosmetic crate rarities the Fill button uses. Remove any you don't want so you aren't buried in ones you don't need. " +
                "Leave it EMPTY for no crates at all, which makes Fill put in nothing but the cash. Valid: Common, Uncommon, Rare, UltraRare.");
            FillGap = Config.Bind("Fill", "Gap", 0.02f, new ConfigDescription(
                "Space left between filled objects, in metres. Small packs more in; raise it if crates end up inside each other and shove themselves apart.",
                new AcceptableValueRange<float>(0f, 0.3f)));
            // The gap is clamped to 0–0.3 m and the object cap to 10–2000.
            FillMaxObjects = Config.Bind("Fill", "MaxObjects", 400, new ConfigDescription(
                "Safety cap on how many objects the Fill button spawns. Filling a whole extraction floor-to-ceiling needs a high number, but every one is a " +
                "physics object — raise this further only if your frame rate can take it.", new AcceptableValueRange<int>(10, 2000)));

            // Both upgrade-spawning switches start off. The count defaults to 5 and the random
            // roll to on.
            SharedUpgradesEnabled = Config.Bind("Upgrades", "SharedUpgrades", false,
                "When any player uses an upgrade item, the host grants that same upgrade to everyone else too " +
                "(works even for players without the mod).");
            MapUpgradesEnabled = Config.Bind("Upgrades", "MapUpgradesEnabled", false,
                "Scatter upgrade items into each level so upgrades can be found on the map.");
            MapUpgradesCount = Config.Bind("Upgrades", "MapUpgradesCount", 5, new ConfigDescription(
                "Most upgrade items a level can get (the actual number is random up to this).", new AcceptableValueRange<int>(0, 30)));
            MapUpgradesRandom = Config.Bind("Upgrades", "MapUpgradesRandom", true,
                "Roll a random amount up to MapUpgradesCount each level, instead of always the max.");
            MapUpgradesExclude = Config.Bind("Upgrades", "MapUpgradesExclude", "MapPlayerCount",
                "Upgrades that never spawn into the level because a single one is all you need. Comma-separated. Valid names: Health, Stamina, " +
                "ExtraJump, Launch, TumbleClimb, TumbleWings, Speed, CrouchRest, Strength, Throw, Range, MapPlayerCount, DeathHeadBattery.");

            // Off by default. The caps are then held at MaxSpeed 5 and MaxStrength 15, each
            // clamped to 0–100.
            UpgradeCapsEnabled = Config.Bind("UpgradeCaps", "Enabled", false,
                "Enforce the ceilings below. The host pulls anyone over the limit back down, so it holds even for players without the mod.");
            CapSpeed = Config.Bind("UpgradeCaps", "MaxSpeed", 5, new ConfigDescription(
                "Most movement-speed upgrades anyone may hold.", new AcceptableValueRange<int>(0, 100)));
            CapStrength = Config.Bind("UpgradeCaps", "MaxStrength", 15, new ConfigDescription(
                "Most grab-strength upgrades anyone may hold.", new AcceptableValueRange<int>(0, 100)));
            // A float in seconds clamped to 0.2–10, default 1, giving the grant a moment before
            // the excess is removed.
            UpgradeCapRevertDelay = Config.Bind("UpgradeCaps", "RevertDelay", 1f, new ConfigDescription(
                "Seconds an over-cap upgrade is allowed to stand before it's taken back. It has to land briefly so whatever granted it " +
                "(a gambling wheel, the shop) registers a successful grant — then the excess is removed.",
                new AcceptableValueRange<float>(0.2f, 10f)));

            // MaxUpgrades starts on Key.None, while god mode, one-shot, flight and noclip default
            // to F9, F10, F7 and F8.
            MaxUpgradesKey = Config.Bind("Hotkeys", "MaxUpgrades", Key.None,
                "Quick key: give yourself UpgradeAmount of every upgrade.");
            GodModeKey = Config.Bind("Hotkeys", "GodMode", Key.F9,
                "Quick key: toggle god mode.");
            OneShotKey = Config.Bind("Hotkeys", "OneShot", Key.F10,
                "Quick key: toggle one-shot (any hit you land kills).");
            FlightKey = Config.Bind("Hotkeys", "Flight", Key.F7,
                "Quick key: toggle flight for yourself (Space = up, Ctrl = down).");
            NoclipKey = Config.Bind("Hotkeys", "Noclip", Key.F8,
                "Quick key: toggle no-collision for yourself (also hovers, so you don't fall).");

            // Flagging is on by default and the pop-up notice off.
            AntiCheatEnabled = Config.Bind("AntiCheat", "Enabled", true,
                "Watch other players for impossible behaviour and record flags. Never auto-kicks — flags are shown in the menu for you to act on.");
            AntiCheatNotify = Config.Bind("AntiCheat", "NotifyOnFlag", false,
                "Also pop an on-screen notice the moment someone is flagged.");
            // The sustained speed limit defaults to 14 m/s and the teleport speed to 60 m/s, with
            // ranges of 6–60 and 20–500.
            AntiCheatMaxSpeed = Config.Bind("AntiCheat", "MaxSpeed", 14f, new ConfigDescription(
                "Sustained speed (m/s) above which a player is flagged. Sprinting with upgrades is well under this; raise it if you get false alarms.",
                new AcceptableValueRange<float>(6f, 60f)));
            AntiCheatTeleportSpeed = Config.Bind("AntiCheat", "TeleportSpeed", 60f, new ConfigDescription(
                "Speed (m/s) treated as an outright teleport.", new AcceptableValueRange<float>(20f, 500f)));
            AntiCheatUpgradeJump = Config.Bind("AntiCheat", "UpgradeJump", 3, new ConfigDescription(
                "Flag when a single upgrade climbs by this many levels at once without you granting it.", new AcceptableValueRange<int>(2, 50)));
            // Bound in the Flight section under the key "InfiniteSprintStamina". The field name is
            // InfiniteSprintAmount.
            InfiniteSprintAmount = Config.Bind("Flight", "InfiniteSprintStamina", 500, new ConfigDescription(
                "Stamina upgrade levels granted by the infinite-sprint toggle. Each level is +10 energy on that player's own client, so " +
                "500 is a 5000-point bar — far more than a sprint can spend. Routed through the synced upgrade so it works without the mod.",
                new AcceptableValueRange<int>(10, 5000)));
            // Bound under the key "KillReviveInterval" and clamped to 0.5–30 seconds, default 3.
            PunishInterval = Config.Bind("Moderation", "KillReviveInterval", 3f, new ConfigDescription(
                "Seconds between each kill/revive step in the punishment loop.", new AcceptableValueRange<float>(0.5f, 30f)));
            FlightSpeed = Config.Bind("Flight", "Speed", 8f, new ConfigDescription(
                "How fast flight / noclip movement is, in metres per second.", new AcceptableValueRange<float>(1f, 40f)));

            // Three Gun settings: a name substring to match, a display name to assign, and a
            // no-battery switch. BoomstickOneShot is bound further down.
            GunItemName = Config.Bind("Gun", "GunItemName", "gun",
                "Substring used to pick which item becomes the one-shot test gun (matched to item names).");
            GunDisplayName = Config.Bind("Gun", "GunDisplayName", "BOOMSTICK",
                "Unique name given to the spawned one-shot gun.");
            BoomstickNoEnergy = Config.Bind("Gun", "BoomstickNoEnergy", true,
                "The one-shot gun never uses battery.");

            // Chaining is off by default. The radius defaults to 6 m and the fuse to 0.35 s.
            GrenadeChainReaction = Config.Bind("Grenades", "ChainReaction", false,
                "A detonating grenade sets off other grenades near it, cascading outward. You still start the first one yourself.");
            GrenadeChainRadius = Config.Bind("Grenades", "ChainRadius", 6f, new ConfigDescription(
                "How far the blast reaches to light up other grenades, in metres.", new AcceptableValueRange<float>(1f, 30f)));
            GrenadeChainDelay = Config.Bind("Grenades", "ChainDelay", 0.35f, new ConfigDescription(
                "Fuse length given to a chained grenade. Small values read as one cascading blast; larger ones give a string of separate bangs.",
                new AcceptableValueRange<float>(0.05f, 3f)));

            // Off by default.
            FourthInventorySlot = Config.Bind("Inventory", "FourthSlot", false,
                "A fourth carry space on the 4 key. It swaps with your third slot rather than adding a real fourth one, because an item's slot index is " +
                "broadcast to every client and a player without the mod has only three slots to resolve it against. The stashed item is parked out of the " +
                "level until you swap it back.");
            // An int clamped to 1–50. The default 1 matches the description's "leaves the director
            // alone".
            SpawnRateMultiplier = Config.Bind("Monsters", "SpawnRateMultiplier", 1, new ConfigDescription(
                "How much faster killed monsters come back. 1 leaves the director alone; higher values shorten the wait " +
                "proportionally.", new AcceptableValueRange<int>(1, 50)));
            AlwaysDropOrbs = Config.Bind("Orbs", "AlwaysDropOrbs", false,
                "Every monster leaves an orb, including ones that normally never do. The game only drops one if a player was near the monster " +
                "recently, so kills made across the map are otherwise silent.");
            // Each name is matched as a substring of the monster's name. "tick" in the default
            // therefore also matches any longer monster name that contains it.
            OrbSizeOverrides = Config.Bind("Orbs", "SizeOverrides", "gnome=Medium, tick=Small, banger=Small",
                "Per-monster orb sizes as 'name=Small|Medium|Big', comma separated. The name is matched anywhere in the monster's name, " +
                "so one entry covers every variant of it. Monsters not listed keep the orb their own difficulty gives them.");
            // The spawn count and the permanence switch together set how many monsters one click
            // adds and whether they persist.
            SpawnCount = Config.Bind("Spawning", "Count", 1, new ConfigDescription(
                "How many of a thing each spawn click produces. They are ringed around the drop point so a batch can't spawn inside itself.",
                new AcceptableValueRange<int>(1, 100)));
            SpawnEnemiesPermanent = Config.Bind("Spawning", "EnemiesPermanent", true,
                "ON: spawned monsters are handed to the director like natural ones, so killing them just starts their respawn timer. OFF " +
                "(temporary): they stay put until you kill them, then they are gone for good — the spawn timer is held so distance can't remove " +
                "them, and the body is destroyed on death so the director can't bring it back.");
            // Clamped to 1–100 and bound after the other grenade settings.
            GrenadeChainMax = Config.Bind("Grenades", "ChainMax", 10, new ConfigDescription(
                "Most grenades that may be set off by one chain. Each grenade can only be chained once per chain, so this is purely a size limit, not a loop guard.",
                new AcceptableValueRange<int>(1, 100)));
            // Defaults to true.
            BoomstickOneShot = Config.Bind("Gun", "BoomstickOneShot", true,
                "Bullets from the named gun kill whatever they hit outright, without needing the global one-shot toggle (which makes ALL of " +
                "your damage lethal).");

            // The three Amounts defaults are 20 upgrade levels, level 20 and $1000.
            UpgradeAmount = Config.Bind("Amounts", "UpgradeAmount", 20, new ConfigDescription(
                "Levels of each upgrade the 'give all upgrades' action grants.", new AcceptableValueRange<int>(1, 1000)));
            TargetLevel = Config.Bind("Amounts", "TargetLevel", 20, new ConfigDescription(
                "Default level number for the 'set level' action.", new AcceptableValueRange<int>(1, 999)));
            CashAmount = Config.Bind("Amounts", "CashAmount", 1000, "Default cash for the 'set cash' action.");

            // Runs after every entry above it is bound and while Ready is still false.
            ModToggle.ApplyPending();

            // Ready is set before the runtime object is created because Unity runs a component's
            // Awake inside AddComponent when the object is active. LanviVanRuntime's Awake
            // therefore already sees it true. Ready is also true while WriteTranslationList is
            // unbound, Cfg is null and no Harmony patch is installed yet.
            Ready = true;
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
            // stops it being unloaded as an unused asset.
            var go = new GameObject("LanviVanRuntime") { hideFlags = HideFlags.HideAndDontSave };
            // Without this, the next scene load would destroy the runtime object and its component
            // along with the first scene.
            UnityEngine.Object.DontDestroyOnLoad(go);
            // Besides what the comment above lists, Loc.Init and ClownExtraction.AdoptDefaultSpot
            // also run only after this component's Awake has returned.
            go.AddComponent<LanviVanRuntime>();

            // Bound after the runtime object exists, unlike every other entry.
            DumpTranslationList = Config.Bind("Menu", "WriteTranslationList", false,
                "Write every line this mod shows to lang/_english.txt as you play, ready to be copied into a new language file. For translating; off otherwise.");
            // Hands Loc this plugin's name, the DLL path from PluginInfo, and delegates bound to
            // this plugin's log source. The bool is passed by value, so this call carries only the
            // setting's value at startup.
            SoloShared.Loc.Init(Name, Info.Location, new Action<string>(Log.LogInfo), new Action<string>(Log.LogWarning), DumpTranslationList.Value);

            // Called after the Extraction entries are bound and after Loc.Init, but before any
            // Harmony patch exists.
            ClownExtraction.AdoptDefaultSpot();

            // The Harmony id is the plugin GUID, so every patch made through this instance is
            // owned by that id.
            var h = new Harmony(Guid);
            // Applies every patch class found in this plugin's own assembly in a single call.
            h.PatchAll(typeof(Plugin).Assembly);
            // Assigned only now, which is why patched methods triggered during PatchAll cannot
            // rely on Cfg.
            Cfg = Config;
            // Receives the same Harmony instance, so patches installed here share the plugin's
            // owner id and are counted in the loop below.
            Relay.Install(h);
            // Counts methods, not patches. GetPatchedMethods on an instance yields each method
            // carrying at least one patch owned by this id once, so a method with both a prefix
            // and a postfix adds 1.
            int n = 0;
            foreach (var mb in h.GetPatchedMethods())
            {
                n++;
                // DeclaringType can be null for some methods. The null-conditional then prints an
                // empty type name before the method name.
                Log.LogInfo($"[LanviVan] patched: {mb.DeclaringType?.Name}.{mb.Name}");
            }
            // The figure logged is n, the count of patched methods from the loop above.
            Log.LogInfo($"{Name} v{Version} loaded; Harmony applied {n} patches.");
            // A count of zero means neither PatchAll nor Relay.Install left any method patched
            // under this id.
            if (n == 0) Log.LogWarning($"[LanviVan] PatchAll applied ZERO patches — check hook targets.");
        }
    }
}
