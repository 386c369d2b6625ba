/*
 * Runs the mod each frame and draws its in-game menu window. Update registers the scheduled jobs
 * once and treats a changed RoundDirector instance as a new level, which triggers the per-level
 * resets and at most one map-upgrade spawn. It then reads hotkeys on the frame they go down, holds
 * game input while the menu is open and runs the scheduler's due jobs; LateUpdate runs the visual
 * ticks. OnGUI draws the window only while it is open: tab bar, quick row, a per-tab header, a
 * scrolled body and a footer, with size and position read from and written back to the plugin
 * config. Without full menu access only Players, Me and Settings are offered, and a pending key
 * rebind takes over Update until a key is pressed or Esc cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using SoloShared;

namespace LanviVan
{
    /// <summary>
    /// The in-game menu window, its hotkeys and the per-frame work it schedules.
    /// </summary>
    internal class LanviVanRuntime : MonoBehaviour
    {
        /// <summary>
        /// Passed to GUILayout.Window as the window's id. Unity's immediate-mode GUI uses this id
        /// to match the window from one frame to the next, so it has to stay the same every call
        /// and must not be used by any other window.
        /// </summary>
        private const int WindowId = 0x50104;

        /// <summary>
        /// The order of these labels must match the Tab enum, because DrawTabBar casts each index
        /// straight to a Tab. A new tab has to be added in the same position in both.
        /// </summary>
        private static readonly string[] TabNames =
        {
            Loc.N("Players"), Loc.N("Spawn"), Loc.N("Round"), Loc.N("Games"), Loc.N("Me"), Loc.N("Rules"), Loc.N("Settings")
        };
        /// <summary>
        /// Labels offered by Ui.HostPick for Plugin.AutoReviveWhere on the Players tab.
        /// </summary>
        private static readonly string[] ReviveSpots = { Loc.N("InPlace"), Loc.N("Truck"), Loc.N("Extraction"), Loc.N("Cart"), Loc.N("Me") };
        /// <summary>
        /// Static because DrawBanById is static. _banIdResult holds the message that
        /// BanManager.BanById writes back and is shown only while it is non-empty. All three start
        /// as "" so their Length checks and the text fields never see null.
        /// </summary>
        private static string _banIdInput = "", _banNameInput = "", _banIdResult = "";
        /// <summary>
        /// Options for Plugin.EyeEffect, picked through Ui.LocalPick on the Me tab.
        /// </summary>
        private static readonly string[] EyeStates = { Loc.N("None"), Loc.N("Red"), Loc.N("Green"), Loc.N("Love"), Loc.N("CeilingEye"), Loc.N("Inverted") };
        /// <summary>
        /// Holds "tab key|stack trace" strings for body faults already logged. HashSet.Add returns
        /// false on a repeat, so each distinct fault is logged once per tab. The set is static and
        /// never cleared, so this lasts for the whole session.
        /// </summary>
        private static readonly HashSet<string> _reportedDrawFaults = new HashSet<string>();
        /// <summary>
        /// Same once-only logging for player cards, but keyed on the stack trace (or message)
        /// alone. The same fault thrown for several players is therefore logged only once.
        /// </summary>
        private static readonly HashSet<string> _cardFaults = new HashSet<string>();

        /// <summary>Tabs that mutate the lobby are host business. These three read or tweak YOUR copy.</summary>
        private static bool GuestTab(Tab t)
            => t == Tab.Players || t == Tab.Me || t == Tab.Settings;

        /// <summary>
        /// Values 0 to 6 are also the indexes into TabNames. Settings must stay the last value
        /// because DrawWindow's default case draws the Settings tab.
        /// </summary>
        private enum Tab { Players, Spawn, Round, Games, Me, Rules, Settings }

        // State
        private Tab _tab = Tab.Players;
        /// <summary>
        /// Width and height are recalculated from the config on every PlaceWindow. X and y come
        /// from the config only until _placed is set; after that they follow the window's own drag.
        /// </summary>
        private Rect _win;
        /// <summary>
        /// Set by a mouse-down on the resize grip and cleared by any MouseUp. While it is set,
        /// MouseDrag events resize the window instead of being left to other controls.
        /// </summary>
        private bool _resizing;
        /// <summary>
        /// Unscaled time before which CommitWindow will not write the position again.
        /// </summary>
        private float _nextCommit;
        /// <summary>
        /// Set once the position has been read from the config; after that the window keeps its
        /// own position, so a drag is not undone before it is committed.
        /// </summary>
        private bool _placed;

        // Bodies scroll inside their own ScrollView so a long draft, a long tab or a
        // long mod config still gets out. The window keeps whatever size you gave it.
        private readonly Dictionary<string, Vector2> _scrolls = new Dictionary<string, Vector2>();
        /// <summary>
        /// Measured y of the body's top edge, per body key. GetLastRect only gives real values
        /// during Repaint, so the value is stored then and reused in the Layout and input events of
        /// later frames.
        /// </summary>
        private readonly Dictionary<string, float> _bodyTop = new Dictionary<string, float>();
        /// <summary>
        /// The footer height is the footer's bottom minus _bodyBottom, both measured during
        /// Repaint. Both stay 0 until the first repaint, and DrawBody uses fallback sizes while
        /// they are 0.
        /// </summary>
        private float _footerHeight, _bodyBottom;

        // Per-player upgrade inputs (kept across players)
        private int _upgIdx;
        /// <summary>
        /// Text-box contents. _upgGive starts at "1". The other three stay null until SeedFields
        /// fills them from the config on the first OnGUI while the menu is open.
        /// </summary>
        private string _upgAmt, _cashAmt, _lvlAmt, _upgGive = "1";

        private bool _seeded; // spawn/misc fields seeded from config
        private List<ModToggle.ModEntry> _mods; // Settings tab: mod on/off list

        // Settings
        private int _settingsView;
        /// <summary>
        /// Ids (Steam ID, else name) of player cards that are folded. An id that is absent means
        /// the card is open, so a player who has just joined starts expanded.
        /// </summary>
        private readonly HashSet<string> _collapsed = new HashSet<string>();
        /// <summary>
        /// Index 0 is the menu settings, 1 the mod list and 2 the full config editor, matching the
        /// _settingsView checks in DrawSettingsHeader and DrawSettingsBody.
        /// </summary>
        private static readonly string[] SettingsViews = { Loc.N("Menu"), Loc.N("Mods"), Loc.N("All settings") };
        /// <summary>
        /// Filled once from Loc.Available the first time the language section is drawn, and not
        /// refreshed after that.
        /// </summary>
        private List<string> _modLanguages;

        // The config editor. A search box and filters on a list that can run to hundreds of entries.
        private string _cfgSearch = "";
        /// <summary>
        /// When false, only plugins whose GUID contains "solo.repo" are listed; when true, every
        /// loaded plugin with an instance is listed.
        /// </summary>
        private bool _cfgAllMods;
        /// <summary>
        /// GUIDs of plugins folded in the config editor. The fold is ignored while a search filter
        /// is typed, so matches are never hidden.
        /// </summary>
        private readonly HashSet<string> _cfgCollapsed = new HashSet<string>();
        /// <summary>
        /// Half-typed text for entries shown as a text box, keyed by "guid|section|key". This keeps
        /// the typing across frames until Set is pressed. Reset removes the buffer so the box
        /// reloads from the restored value.
        /// </summary>
        private readonly Dictionary<string, string> _editBuffers = new Dictionary<string, string>();

        // The entry waiting for a key press, and every key that can answer it.
        private ConfigEntryBase _rebinding;
        /// <summary>
        /// Every Key enum value. CaptureRebind scans all of them on each frame while a rebind is
        /// waiting.
        /// </summary>
        private static readonly Key[] _allKeys = (Key[])Enum.GetValues(typeof(Key));

        /// <summary>Entries worth hiding from the config editor: their tab has better buttons.</summary>
        private static bool IsHiddenEntry(ConfigEntryBase e)
        {
            string key = e.Definition.Key;
            if (key.StartsWith("Clown", StringComparison.OrdinalIgnoreCase)) return true; // the Rules tab
            // Menu X, Y, Width and Height are written by dragging the title bar, the ◢ grip and
            // the Window buttons, so the editor leaves them out.
            return e.Definition.Section == "Menu" && (key == "X" || key == "Y" || key == "Width" || key == "Height");
        }

        /// <summary>
        /// Which plugins keep a config. By default only the Solo mods, which is the whole
        /// point of a mod menu: every knob in reach, nothing from the rest of the install.
        /// </summary>
        private static IEnumerable<PluginInfo> SoloModPlugins(bool allMods)
            => Chainloader.PluginInfos.Values
                .Where(p => p.Instance != null && (allMods || p.Metadata.GUID.Contains("solo.repo")))
                .OrderBy(p => p.Metadata.Name);


        // Spawn
        private string _search = "";
        /// <summary>
        /// Filtered spawn entries for the kind and search stored in _cacheKey. The list is rebuilt
        /// only when one of those changes, so SpawnCatalog.Filter does not run on every GUI event.
        /// </summary>
        private List<SpawnCatalog.Entry> _cache = new List<SpawnCatalog.Entry>();
        /// <summary>
        /// Indexes into SpawnKinds. Ui.Choice returns one of these as _spawnKind, and the same
        /// number is part of the Spawn body's scroll key.
        /// </summary>
        private const int KindAll = 0, KindEnemies = 1, KindItems = 2, KindValuables = 3, KindCrates = 4;
        private static readonly string[] SpawnKinds = { Loc.N("All"), Loc.N("Enemies"), Loc.N("Items"), Loc.N("Valuables"), Loc.N("Cosmetic crates") };
        private int _spawnKind = KindAll;
        /// <summary>
        /// Money text for Fill the extraction. If it does not parse, the hosted Plugin.FillMoney
        /// value is used instead.
        /// </summary>
        private string _fillMoney = "50000";
        /// <summary>
        /// Categories ticked under Teleport a category. The set is passed as it is to
        /// ItemControl.TeleportCategories; while it is empty, a hint asks the user to pick one.
        /// </summary>
        private readonly HashSet<ItemControl.Category> _tpCats = new HashSet<ItemControl.Category>();
        /// <summary>
        /// Starts as null so the first Spawn draw always builds _cache, since a real key such as
        /// "2|" is never null.
        /// </summary>
        private string _cacheKey = null;

        /// <summary>
        /// The instance field drives this class. The static copy below lets other code read whether
        /// the menu is open without a reference to the component.
        /// </summary>
        private bool _menuOpen;
        internal static bool MenuOpen;
        /// <summary>
        /// Menu key state from last frame, so the menu toggles only on the frame the key goes down.
        /// CaptureRebind sets it to true after the menu key itself is rebound.
        /// </summary>
        private bool _keyWasDown;
        /// <summary>
        /// Walk toggle from the footer. The static copy below is for code outside this class.
        /// </summary>
        private bool _moveWhileOpen;
        internal static bool MovementWhileOpen;
        /// <summary>
        /// Last-frame state of each hotkey, updated by HotkeyPressed. A key is meant to be read
        /// once per frame: a second HotkeyPressed call for the same key in the same frame sees it
        /// as already down and returns false.
        /// </summary>
        private readonly Dictionary<Key, bool> _hotkeyWas = new Dictionary<Key, bool>();

        // Run once per level, when UpdateBody sees a new RoundDirector.
        private static readonly (string Label, Action Call)[] LevelChanged =
        {
            ("SceneScan.Clear", SceneScan.Clear),
            ("ItemControl.ForgetCategories", ItemControl.ForgetCategories),
            ("ClownExtraction.Reset", ClownExtraction.Reset),
            ("CartDimension.Reset", CartDimension.Reset),
            ("MapUpgrades.ResetItemCache", MapUpgrades.ResetItemCache),
            ("AntiCheat.ResetTracking", AntiCheat.ResetTracking),
            ("AntiCheat.ExcuseEveryone", () => AntiCheat.ExcuseEveryone(10f)),
            ("Banishment.OnLevelChanged", Banishment.OnLevelChanged),
        };

        // Run on every LateUpdate once the plugin is ready.
        private static readonly (string Label, Action Call)[] LateTicks =
        {
            ("Cosmetics.LateTick", Cosmetics.LateTick),
            ("SpinModes.ApplyLocalVisual", SpinModes.ApplyLocalVisual),
        };
        /// <summary>
        /// A single cached delegate. It reads Plugin.MapUpgradesCount.Value each time it is
        /// invoked, not when the class is set up, so config changes take effect on the next level.
        /// </summary>
        private static readonly Action SpawnMapUpgrades = () => MapUpgrades.SpawnForLevel(Plugin.MapUpgradesCount.Value);

        /// <summary>
        /// Compared by reference. It starts as null, so the first frame that has a RoundDirector
        /// counts as a level change. The instance going back to null also counts as a change.
        /// </summary>
        private RoundDirector _lastRound;
        /// <summary>
        /// Cleared on each new level and set when the spawn conditions first hold, so map upgrades
        /// are scattered at most once per level.
        /// </summary>
        private bool _mapUpgradesDone;

        /// <summary>
        /// Static, so the scheduler jobs are added once per process even if another runtime
        /// component is created. The guest gate made in Register reads _menuOpen of whichever
        /// instance ran it first.
        /// </summary>
        private static bool _registered;

        private void Update()
        {
            // Times only UpdateBody. FrameTick is called on every frame, including frames where
            // UpdateBody returned early because the plugin was not ready yet.
            long t = PerfTiming.Start();
            UpdateBody();
            PerfTiming.Stop(PerfTiming.Slot.RuntimeUpdate, t);
            PerfTiming.FrameTick();
        }

        private void UpdateBody()
        {
            // Before the plugin is ready nothing runs at all: no registration, no level tracking,
            // no hotkeys and no scheduled jobs.
            if (!Plugin.Ready) return;
            Register();

            // A new RoundDirector instance is a new level.
            var rd = RoundDirector.instance;
            // For example, loading the next level creates a new RoundDirector. The reference no
            // longer equals _lastRound, so the LevelChanged list runs once and map upgrades are
            // re-armed.
            if (rd != _lastRound)
            {
                _lastRound = rd;
                _mapUpgradesDone = false;
                long t = PerfTiming.Start();
                Scheduler.RunOnce(LevelChanged);
                PerfTiming.Stop(PerfTiming.Slot.LevelChanged, t);
            }

            // Retried on every frame until all conditions hold: the feature is enabled, this
            // client is host or playing alone, the level generator reports Generated, and the run
            // is a level. The flag is set before the spawn runs, so a failed spawn is not retried
            // on that level.
            if (!_mapUpgradesDone && Plugin.MapUpgradesEnabled.Value && SemiFunc.IsMasterClientOrSingleplayer()
                && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated && SemiFunc.RunIsLevel())
            {
                _mapUpgradesDone = true;
                long t = PerfTiming.Start();
                Scheduler.RunOnce(new[] { ("MapUpgrades.SpawnForLevel", SpawnMapUpgrades) });
                PerfTiming.Stop(PerfTiming.Slot.MapUpgrades, t);
            }

            // While a rebind is waiting, everything below is skipped: the menu key, all hotkeys,
            // input holding and Scheduler.RunDue. Scheduled jobs therefore pause until a key is
            // pressed or Esc cancels.
            if (_rebinding != null)
            {
                CaptureRebind();
                return;
            }

            // Rising-edge check: the menu flips only on the frame the key goes from up to down, so
            // holding the key does not make it flicker.
            bool now = KeyHeld(Plugin.MenuKey.Value);
            if (now && !_keyWasDown)
            {
                _menuOpen = !_menuOpen;
                MenuOpen = _menuOpen;
                // Closing locks and hides the cursor again right away. While the menu is open,
                // HoldInputForMenu frees the cursor on every frame.
                if (!_menuOpen) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
            }
            _keyWasDown = now;

            // Flight and noclip hotkeys work for every client. Upgrades, godmode and one-shot
            // below need full menu access; the perf overlay key works for everyone.
            if (HotkeyPressed(Plugin.FlightKey.Value))   FlightController.ToggleSelfFlight();
            if (HotkeyPressed(Plugin.NoclipKey.Value))   FlightController.ToggleSelfNoclip();
            if (Relay.MenuFull)
            {
                if (HotkeyPressed(Plugin.MaxUpgradesKey.Value)) DevActions.MaxUpgrades(Plugin.UpgradeAmount.Value);
                if (HotkeyPressed(Plugin.GodModeKey.Value))  DevActions.ToggleGodMode();
                if (HotkeyPressed(Plugin.OneShotKey.Value))  DevActions.ToggleOneShot();
            }
            if (HotkeyPressed(Plugin.PerfOverlayKey.Value)) PerfMonitor.OverlayVisible = !PerfMonitor.OverlayVisible;

            // Renewed on every frame while the menu is open. Each call holds input for 0.1 s, so
            // after the menu closes the hold runs out about 0.1 s later.
            if (_menuOpen) HoldInputForMenu();

            // Runs the registered jobs after the hotkeys, so a toggle pressed this frame is
            // already set when the jobs run.
            Scheduler.RunDue();
        }

        private void Register()
        {
            if (_registered) return;
            _registered = true;
            // Gates are read each time a job is due, not at registration, so a host change or
            // granted access takes effect without registering again.
            Func<bool> hostOnly = () => HostGate.Active;
            // MonsterMonitor rows are refreshed for a guest only while that guest has the menu
            // open and the host is mirroring for them.
            Func<bool> guest = () => _menuOpen && Relay.Mirroring;

            // Arguments are label, action, timing kind, then the interval in seconds for Paced
            // jobs, then an optional gate. Jobs given no gate are registered for every client,
            // host or guest.
            Scheduler.Add("ClownExtraction.Tick",       ClownExtraction.Tick,       Scheduler.When.Paced, 0.1f);
            Scheduler.Add("SharedUpgrades.PollLateJoiners", SharedUpgrades.PollLateJoiners, Scheduler.When.Paced, 0.5f);
            Scheduler.Add("BanManager.PollAutoKick",    BanManager.PollAutoKick,    Scheduler.When.Paced, 0.25f);
            Scheduler.Add("AntiCheat.Poll",             AntiCheat.Poll,             Scheduler.When.Paced, 0.1f);
            Scheduler.Add("UpgradeCaps.Poll",           UpgradeCaps.Poll,           Scheduler.When.Paced, 0.25f);
            Scheduler.Add("HostTakeoverGuard.Tick",     HostTakeoverGuard.Tick,     Scheduler.When.Critical);
            Scheduler.Add("Moderation.Hook",            Moderation.Hook,            Scheduler.When.Critical);
            Scheduler.Add("Moderation.Tick",            Moderation.Tick,            Scheduler.When.Critical);
            Scheduler.Add("Moderation.ForgetIfLeftLobby", Moderation.ForgetIfLeftLobby, Scheduler.When.Paced, 1f);
            Scheduler.Add("GameToolsBridge.Tick",       GameToolsBridge.Tick,       Scheduler.When.Paced, 1f);
            Scheduler.Add("FlightController.HookEvents", FlightController.HookEvents, Scheduler.When.Paced, 2f);
            Scheduler.Add("GodMode.HookEvents",         GodMode.HookEvents,         Scheduler.When.Paced, 2f);
            Scheduler.Add("GodMode.Tick",               GodMode.Tick,               Scheduler.When.Paced, 0.2f);
            Scheduler.Add("VoiceMonitor.Tick",          VoiceMonitor.Tick,          Scheduler.When.Paced, 0.05f);
            Scheduler.Add("PowersReset.Tick",           PowersReset.Tick,           Scheduler.When.Paced, 0.2f);
            Scheduler.Add("FlightController.Tick",      FlightController.Tick,      Scheduler.When.Frame);
            Scheduler.Add("SpinModes.Tick",             SpinModes.Tick,             Scheduler.When.Frame);
            Scheduler.Add("Cosmetics.Tick",             Cosmetics.Tick,             Scheduler.When.Paced, 0.1f);
            Scheduler.Add("PerfMonitor.Tick",           PerfMonitor.Tick,           Scheduler.When.Frame);
            Scheduler.Add("BackgroundRun.Tick",         BackgroundRun.Tick,         Scheduler.When.Paced, 1f);
            Scheduler.Add("Loc.Tick", () => SoloShared.Loc.Tick(Time.unscaledTime), Scheduler.When.Paced, 1f);
            Scheduler.Add("Relay.Tick",                 Relay.Tick,                 Scheduler.When.Frame);
            // Guests with access get only the row refresh. The full MonsterMonitor.Tick further
            // down is host-only.
            Scheduler.Add("MonsterMonitor.TickRowsOnly", MonsterMonitor.TickRowsOnly, Scheduler.When.Paced, 0.25f, guest);
            Scheduler.Add("MiniGames.Tick",             MiniGames.Tick,             Scheduler.When.Paced, 0.1f,  hostOnly);
            Scheduler.Add("ArenaRules.Tick",            ArenaRules.Tick,            Scheduler.When.Paced, 0.05f, hostOnly);
            Scheduler.Add("GodGuard.Tick",              GodGuard.Tick,              Scheduler.When.Paced, 0.1f,  hostOnly);
            Scheduler.Add("PlayerPunish.Tick",          PlayerPunish.Tick,          Scheduler.When.Paced, 0.1f,  hostOnly);
            Scheduler.Add("Banishment.Tick",            Banishment.Tick,            Scheduler.When.Paced, 0.2f,  hostOnly);
            Scheduler.Add("Wealth.Tick",                Wealth.Tick,                Scheduler.When.Paced, 0.25f, hostOnly);
            Scheduler.Add("DevActions.Tick",            DevActions.Tick,            Scheduler.When.Paced, 0.1f,  hostOnly);
            Scheduler.Add("MonsterMonitor.Tick",        MonsterMonitor.Tick,        Scheduler.When.Paced, 0.25f, hostOnly);
            // At 0.02 s this is the shortest interval in the list.
            Scheduler.Add("ItemControl.Tick",           ItemControl.Tick,           Scheduler.When.Paced, 0.02f, hostOnly);
            Scheduler.Add("ItemControl.TickChargingStations", ItemControl.TickChargingStations, Scheduler.When.Paced, 0.2f, hostOnly);
            Scheduler.Add("HostLockout.TickLobbySize",  HostLockout.TickLobbySize,  Scheduler.When.Paced, 1f,    hostOnly);
            Scheduler.Add("FourthSlot.Tick",            FourthSlot.Tick,            Scheduler.When.Frame, 0f,    hostOnly);
            Scheduler.Add("PlayerPunish.AutoReviveTick", PlayerPunish.AutoReviveTick, Scheduler.When.Paced, 0.5f,  hostOnly);
            Scheduler.Add("CartDimension.Tick",         CartDimension.Tick,         Scheduler.When.Paced, 0.1f,  hostOnly);
            Scheduler.Add("CartDimension.FollowCarts",  CartDimension.FollowCarts,  Scheduler.When.Frame, 0f,    hostOnly);
            // The gate is explicitly null, so guests run this job too, unlike the host-only
            // CartDimension jobs above.
            Scheduler.Add("CartDimension.TickGuest",    CartDimension.TickGuest,    Scheduler.When.Paced, 0.5f,  null); // not host-gated
            Scheduler.Add("PhysicsTuner.Apply",         PhysicsTuner.Apply,         Scheduler.When.Paced, 1f);
            Scheduler.Add("PhysicsTuner.SleepPass",     PhysicsTuner.SleepPass,     Scheduler.When.Paced, 0.25f, hostOnly);
            Scheduler.Add("FlightController.TickTow",   FlightController.TickTow,   Scheduler.When.Paced, 0.05f, hostOnly);
        }

        private void LateUpdate()
        {
            long t = PerfTiming.Start();
            // LateTicks runs once per LateUpdate, only after the plugin is ready. The timing
            // covers it even when nothing runs.
            if (Plugin.Ready) Scheduler.RunOnce(LateTicks);
            PerfTiming.Stop(PerfTiming.Slot.RuntimeLateUpdate, t);
        }

        // Take the input away while the menu is open: free the cursor and hold off aiming,
        // movement (unless walking is switched on) and every other control for a moment.
        private void HoldInputForMenu()
        {
            // Set again on every frame while the menu is open, so anything that re-locks the
            // cursor is undone by the next frame.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            var im = InputManager.instance;
            // The cursor is still freed when there is no InputManager yet; only the game-input
            // holds are skipped.
            if (im == null) return;
            im.DisableAiming(0.1f);
            if (!_moveWhileOpen) im.DisableMovement(0.1f);
            // The second argument lists the inputs that stay allowed: none normally, or just
            // Movement while Walk is on.
            im.DisableControlsExcept(0.1f, _moveWhileOpen ? _movementOnly : _nothingAllowed);
        }

        /// <summary>
        /// Shared static lists, so the per-frame call allocates nothing. They must not be changed,
        /// because every call passes the same instances.
        /// </summary>
        private static readonly List<InputKey> _nothingAllowed = new List<InputKey>();
        private static readonly List<InputKey> _movementOnly = new List<InputKey> { InputKey.Movement };


        /// <summary>
        /// Returns false when no keyboard is present or the key is Key.None, which acts as
        /// "unbound".
        /// </summary>
        private static bool KeyHeld(Key key)
        {
            var kb = Keyboard.current;
            if (kb == null || key == Key.None) return false;
            var ctrl = kb[key];
            return ctrl != null && ctrl.isPressed;
        }

        /// <summary>
        /// True only on the frame the key goes down. For example, held for three frames gives true,
        /// false, false. A key seen for the first time counts as "was up", so a key already held
        /// when first read fires once.
        /// </summary>
        private bool HotkeyPressed(Key key)
        {
            bool now = KeyHeld(key);
            _hotkeyWas.TryGetValue(key, out var was);
            _hotkeyWas[key] = now;
            return now && !was;
        }

        private void OnGUI()
        {
            long t = PerfTiming.Start();
            OnGUIBody();
            PerfTiming.Stop(PerfTiming.Slot.RuntimeOnGUI, t);
        }

        private void OnGUIBody()
        {
            // The perf overlay and the loud-voice warning are drawn even while the menu is closed.
            PerfMonitor.DrawOverlay();
            VoiceMonitor.DrawWarning();
            if (!_menuOpen) return;
            // The spawn catalog is built only for clients with full access, and only while the
            // menu is open.
            if (Relay.MenuFull) SpawnCatalog.EnsureBuilt();
            SeedFields();

            // Skin and matrix are saved and restored in finally, so OnGUI code that runs after
            // this still sees the defaults even if drawing throws.
            var oldSkin = GUI.skin;
            var oldMatrix = GUI.matrix;
            try
            {
                var skin = MenuSkin.Skin;
                if (skin != null) GUI.skin = skin;
                // The identity matrix makes the window lay out in real screen pixels; scaling is
                // done through MenuSkin and Ui.U instead.
                GUI.matrix = Matrix4x4.identity;
                PlaceWindow();
                // GUILayout.Window returns the rect after any drag. The Width and Height options
                // pin the layout to _win, so the window does not shrink to fit its content.
                _win = GUILayout.Window(WindowId, _win, DrawWindow, "LanviVan  v1.3.0  (" + Loc.Language + ")",
                    GUILayout.Width(_win.width), GUILayout.Height(_win.height));
                // Runs after the window so a drag made in this event is the position that gets
                // checked.
                CommitWindow();
            }
            finally
            {
                GUI.skin = oldSkin;
                GUI.matrix = oldMatrix;
                Ui.Reset();
            }
        }

        /// <summary>Size the window from the config and place it, kept on the usable screen.</summary>
        private void PlaceWindow()
        {
            // Worked example: usable 1920×1080 with no overscan gives screenW 1920. A configured
            // width of 8000 (set by Fill the screen) clamps to 1912, and x then clamps into 0 to
            // 8.
            MenuMetrics.LogIfChanged();
            float screenW = MenuMetrics.UsableWidth + Plugin.MenuOverscanX.Value;
            float screenH = MenuMetrics.UsableHeight + Plugin.MenuOverscanY.Value;
            // Ui.U(300) is the normal minimum, but it is capped at screenW − 8 so a small screen
            // still gets a valid range for Clamp.
            float minW = Mathf.Min(Ui.U(300f), screenW - 8f);
            float minH = Mathf.Min(Ui.U(220f), screenH - 8f);
            _win.width = Mathf.Clamp(Plugin.MenuWidth.Value, minW, Mathf.Max(minW, screenW - 8f));
            _win.height = Mathf.Clamp(Plugin.MenuHeight.Value, minH, Mathf.Max(minH, screenH - 8f));
            // The first call takes x and y from the config. After that the window's own position
            // is kept, so a drag is not replaced by the older stored value before CommitWindow
            // saves it.
            _win.x = Mathf.Clamp(_placed ? _win.x : Plugin.MenuX.Value, 0f, Mathf.Max(0f, screenW - _win.width));
            _win.y = Mathf.Clamp(_placed ? _win.y : Plugin.MenuY.Value, 0f, Mathf.Max(0f, screenH - _win.height));
            _placed = true;
        }

        // A dragged window writes its position back at most twice a second.
        private void CommitWindow()
        {
            // PlaceWindow keeps a dragged position in _win until it is written here. The early
            // return keeps writes to at most one every 0.5 s. The final resting spot is still saved
            // on a later pass, because the check compares against the stored values rather than
            // waiting for another drag.
            if (Time.unscaledTime < _nextCommit) return;
            // No write when the stored position already matches, so a still window does not touch
            // the config file.
            if (Mathf.Approximately(_win.x, Plugin.MenuX.Value) && Mathf.Approximately(_win.y, Plugin.MenuY.Value)) return;
            // Arms the 0.5 s gap only when a write actually happens.
            _nextCommit = Time.unscaledTime + 0.5f;
            Plugin.MenuX.Value = _win.x;
            Plugin.MenuY.Value = _win.y;
        }

        private void DrawWindow(int id)
        {
            try
            {
                // Tells Ui how wide a row can be inside the window's horizontal padding.
                Ui.SetWidth(_win.width - GUI.skin.window.padding.horizontal);
                DrawTabBar();
                DrawQuickRow();
                bool full = Relay.MenuFull;
                // This key selects the scroll position and measured body top. Sub-views add a
                // suffix, such as "Spawn/2" for items or "Settings/1" for the mod list, so each
                // view keeps its own scroll.
                string key = _tab.ToString();
                Action body;
                switch (_tab)
                {
                    case Tab.Spawn:
                        DrawSpawnHeader();
                        key += SpawnKey;
                        body = DrawSpawnBody;
                        break;
                    case Tab.Players:
                        DrawPlayersHeader();
                        key += PlayersKey;
                        body = DrawPlayersBody;
                        break;
                    case Tab.Round:
                        body = DrawRound;
                        break;
                    case Tab.Games:
                        body = DrawGames;
                        break;
                    case Tab.Me:
                        body = DrawMe;
                        break;
                    case Tab.Rules:
                        body = DrawRules;
                        break;
                    default:
                        DrawSettingsHeader();
                        key += SettingsKey;
                        body = DrawSettingsBody;
                        break;
                }
                // A guest on a host tab gets the notice body instead; any header the switch
                // already drew stays in place.
                if (!full && !GuestTab(_tab)) body = DrawHostOnlyTab;
                DrawBody(key, body);
                DrawFooter();
            }
            finally
            {
                // Ui.Reset runs even if a header throws, so no half-open row state is carried over
                // into the grip and the next frame.
                Ui.Reset();
            }
            // The grip is handled before DragWindow, so a mouse-down on it is used for resizing
            // and does not start a window drag.
            DrawResizeGrip();
            // Only the title band, as tall as the window's top padding, can be grabbed to move the
            // window.
            GUI.DragWindow(new Rect(0f, 0f, _win.width, GUI.skin.window.padding.top));
        }

        private void DrawTabBar()
        {
            bool full = Relay.MenuFull;
            // Moves a guest off a tab they can no longer use, for example after losing access
            // while on the Spawn tab.
            if (!full && !GuestTab(_tab)) _tab = Tab.Players;
            GUILayout.Space(MenuSkin.TitleGap);
            Ui.BeginRow();
            for (int i = 0; i < TabNames.Length; i++)
            {
                var tab = (Tab)i;
                if (!full && !GuestTab(tab)) continue;
                // Clicking the tab that is already selected changes nothing.
                if (Ui.Toggle(TabNames[i], tab == _tab, 64f) && tab != _tab) _tab = tab;
            }
            Ui.EndRow();
        }

        private void DrawQuickRow()
        {
            var me = PlayerAvatar.instance;
            Ui.BeginRow();
            if (Relay.MenuFull)
            {
                // The request asks for the opposite of the current godmode state, read fresh at
                // the moment of the click.
                if (me != null && Ui.Toggle("God (me)", DevActions.IsPlayerGod(me), 0f))
                    Moderation.Request(DevActions.IsPlayerGod(me) ? Moderation.Act.GodOff : Moderation.Act.GodOn, me);
                if (Ui.Button("Heal all", null, 0f)) DevActions.HealEveryone(0);
                if (Ui.Button("Revive all", null, 0f)) DevActions.Revive();
                if (Ui.Button("Bring all", null, 0f)) DevActions.BringAllToMe();
                if (Ui.Danger("Kill monsters", 0f)) DevActions.KillAllMonsters();
            }
            if (me != null)
            {
                if (Ui.Toggle("Fly", FlightController.HasFlight(me), 0f)) FlightController.ToggleSelfFlight();
                if (Ui.Toggle("Noclip", FlightController.HasNoclip(me), 0f)) FlightController.ToggleSelfNoclip();
            }
            Ui.EndRow();
        }

        /// <summary>The tab's body in its own scroll view, sized to what is left between header and footer.</summary>
        private void DrawBody(string key, Action body)
        {
            // The body top can only be measured during Repaint. A change under 2 px is ignored so
            // the body height does not jitter between frames.
            bool repaint = Event.current.type == EventType.Repaint;
            if (repaint)
            {
                float top = GUILayoutUtility.GetLastRect().yMax;
                if (!_bodyTop.TryGetValue(key, out var known) || Mathf.Abs(known - top) >= 2f) _bodyTop[key] = top;
            }
            // Before the first repaint the top is unknown and U(80) is used; the same applies to
            // the footer with U(34).
            float bodyTop = _bodyTop.TryGetValue(key, out var seen) ? seen : Ui.U(80f);
            float footer = _footerHeight > 0f ? _footerHeight : Ui.U(34f);
            // Example: window height 700, body top 120, footer 34, bottom padding 10 and U(2) = 2
            // give a 534 px body. It never drops below U(80).
            float height = Mathf.Max(Ui.U(80f), _win.height - bodyTop - footer - GUI.skin.window.padding.bottom - Ui.U(2f));
            _scrolls.TryGetValue(key, out var scroll);
            float width = Ui.Width;
            // The vertical bar is always shown, so the content width does not jump when a tab
            // grows past the window.
            _scrolls[key] = GUILayout.BeginScrollView(scroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar, GUI.skin.scrollView,
                GUILayout.Width(width), GUILayout.Height(height));
            // The rows inside get the scroll view's width minus the scrollbar, its margins, the
            // view padding and U(6) of slack. The outer width is restored in finally.
            Ui.SetWidth(width - GUI.skin.scrollView.padding.horizontal - GUI.skin.verticalScrollbar.fixedWidth
                - GUI.skin.verticalScrollbar.margin.horizontal - Ui.U(6f));
            try
            {
                body();
                Ui.EndRow();
            }
            catch (Exception ex)
            {
                // A body that throws leaves an unknown row state. Reset clears it before the error
                // line is drawn.
                Ui.Reset();
                Ui.BeginRow();
                Ui.Text("<color=#f88>This tab hit a problem and stopped drawing. The log has it.</color>", null, 0f);
                Ui.EndRow();
                // Logged only the first time this tab key and stack trace pair appears; the same
                // fault on later frames stays silent.
                if (_reportedDrawFaults.Add(key + "|" + (ex.StackTrace ?? ex.Message)))
                    Plugin.Log.LogError($"[LanviVan] Drawing the {key} tab threw {ex.GetType().Name}: {ex.Message} (further repeats stay quiet)\n{ex}");
            }
            finally
            {
                // Always closed, so GUILayout's begin/end calls stay balanced even after an
                // exception. Without this, the rest of the window's layout would fail.
                GUILayout.EndScrollView();
                Ui.SetWidth(width);
                // The scroll view's bottom edge, used by DrawFooter to measure its own height.
                if (repaint) _bodyBottom = GUILayoutUtility.GetLastRect().yMax;
            }
        }

        private void DrawFooter()
        {
            Ui.BeginRow();
            // The first match wins: host or solo, then a guest with Access (mirroring), then a
            // moderator, then a plain guest.
            Ui.Text(SemiFunc.IsMasterClientOrSingleplayer() ? "<color=#8f8>● Host</color>"
                : Relay.Mirroring ? "<color=#8f8>● Guest (Access)</color>"
                : Moderation.CanModerate ? "<color=#fd6>● Guest (Moderator)</color>"
                : "<color=#f88>● Guest</color>", null, 0f);
            if (Ui.Toggle(_moveWhileOpen ? "Walk: ON" : "Walk: OFF", _moveWhileOpen, 0f))
            {
                // The static copy is kept in step so other code sees the same Walk state.
                _moveWhileOpen = !_moveWhileOpen;
                MovementWhileOpen = _moveWhileOpen;
            }
            if (Ui.Button("A−", null, 30f)) StepScale(-0.1f);
            Ui.Text($"{MenuSkin.Scale:0.0}×", MenuSkin.Value, 0f);
            if (Ui.Button("A+", null, 30f)) StepScale(0.1f);
            Ui.Text(Loc.F("<color=#9aa0aa>{0} closes</color>", Plugin.MenuKey.Value), null, 0f);
            Ui.EndRow();

            // Footer height is its bottom minus the body's bottom, accepted only when positive and
            // at least 2 px different from the stored value.
            if (Event.current.type == EventType.Repaint && _bodyBottom > 0f)
            {
                float h = GUILayoutUtility.GetLastRect().yMax - _bodyBottom;
                if (h > 0f && Mathf.Abs(h - _footerHeight) >= 2f) _footerHeight = h;
            }
        }

        private static void StepScale(float by)
        {
            // Rounds to one decimal so repeated steps do not build up float drift. For example,
            // 1.73 + 0.1 = 1.83 becomes 1.8, which is then clamped to the skin's range.
            float next = Mathf.Round((MenuSkin.Scale + by) * 10f) / 10f;
            Plugin.MenuScale.Value = Mathf.Clamp(next, MenuSkin.MinScale, MenuSkin.MaxScale);
        }

        private void DrawResizeGrip()
        {
            // The grip rect is in window coordinates, 2 px in from the bottom-right corner.
            float size = Ui.U(16f);
            var grip = new Rect(_win.width - size - 2f, _win.height - size - 2f, size, size);
            GUI.Label(grip, "◢", MenuSkin.Hint);
            var ev = Event.current;
            // Mouse-down inside the grip starts a resize and consumes the event.
            if (ev.type == EventType.MouseDown && grip.Contains(ev.mousePosition))
            {
                _resizing = true;
                ev.Use();
                return;
            }
            if (_resizing && ev.type == EventType.MouseDrag)
            {
                // Mouse positions inside a GUI window callback are window-local, so mouse x + 10
                // becomes the new width. The largest width keeps the right edge 8 px inside the
                // usable screen from the window's current x.
                float maxW = MenuMetrics.UsableWidth + Plugin.MenuOverscanX.Value - 8f - _win.x;
                float maxH = MenuMetrics.UsableHeight + Plugin.MenuOverscanY.Value - 8f - _win.y;
                // The new size goes straight into the config. PlaceWindow reads it back and clamps
                // it again on the next OnGUI.
                Plugin.MenuWidth.Value = Mathf.Clamp(ev.mousePosition.x + 10f, Ui.U(300f), Mathf.Max(Ui.U(300f), maxW));
                Plugin.MenuHeight.Value = Mathf.Clamp(ev.mousePosition.y + 10f, Ui.U(220f), Mathf.Max(Ui.U(220f), maxH));
                ev.Use();
                return;
            }
            // Any mouse-up ends a resize, even one outside the grip.
            if (ev.type == EventType.MouseUp) _resizing = false;
        }

        private void DrawHostOnlyTab()
        {
            Ui.Heading("This tab runs on the host's machine");
            Ui.Hint(Loc.T("Spawning, cheats and the monster tools change the lobby itself, and the game only lets the host do that.")
                + " " + Loc.T(Moderation.CanModerate ? "As a moderator, your tools are on the Players tab." : "Players, Me and Settings still work for you.")
                + " " + Loc.T("If the host gives you Access, every tab works."));
        }

        /// <summary>
        /// Empty or unparsable text gives the fallback. Negative numbers parse and are passed
        /// through as they are.
        /// </summary>
        private static int ParseOr(string s, int fallback)
            => int.TryParse(s, out int v) ? v : fallback;

        /// <summary>Reads a cash amount, forgiving commas, spaces, a dollar sign and a trailing K.</summary>
        private static long ParseLongOr(string s, long fallback)
        {
            // Example: "$1,250K" becomes "1250", which is 1250. The K is only stripped, not
            // multiplied, because the field already counts in thousands.
            if (string.IsNullOrEmpty(s)) return fallback;
            s = s.Replace(",", "").Replace(" ", "").Replace("$", "").TrimEnd('K', 'k');
            return long.TryParse(s, out long v) ? v : fallback;
        }

        private static string NameTag(PlayerAvatar p)
        {
            // The label colour and mark go by priority: the local player first, then dead, then
            // moderator.
            if (p == null) return "<color=#777>(gone)</color>";
            string name = null;
            try { name = SemiFunc.PlayerGetName(p); }
            catch (Exception ex) { Faults.Note(ex, "NameTag"); }
            // An empty or failed name lookup shows a loading label instead of a blank row.
            if (string.IsNullOrEmpty(name)) return "<color=#999>(still loading…)</color>";
            bool dead = p.isDisabled || p.deadSet;
            bool mod = Moderation.IsModerator(p);
            string colour = p.isLocal ? "#8cf" : dead ? "#f88" : mod ? "#fd6" : "#eee";
            string mark = p.isLocal ? "★ " : dead ? "☠ " : mod ? "⚑ " : "";
            return "<color=" + colour + "><b>" + mark + name + "</b></color>";
        }

        private static List<PlayerAvatar> Players()
        {
            // Null avatars are skipped. If the lookup throws partway through, the players
            // collected so far are still returned.
            var list = new List<PlayerAvatar>();
            try
            {
                foreach (var p in SemiFunc.PlayerGetAll())
                    if (p != null) list.Add(p);
            }
            catch (Exception ex) { Faults.Note(ex, "Players"); }
            return list;
        }

        // Players

        private string PlayersKey => Relay.MenuFull ? "/full" : "/guest";

        /// <summary>
        /// Only valid once _upgIdx is in range. DrawEveryone clamps the index before the player
        /// cards read this in the same body.
        /// </summary>
        private string UpgradeName => SharedUpgrades.UpgradeNames[_upgIdx];

        private void DrawPlayersHeader()
        {
            DrawStanding();
        }

        private void DrawPlayersBody()
        {
            if (!Relay.MenuFull) { DrawGuestPlayers(); return; }
            DrawEveryone();
            DrawEachPlayer();
            DrawVoiceSection();
            DrawTeleports();
            DrawGuestsRunningLanviVan();
            DrawBansAndFlags();
        }

        /// <summary>
        /// Falls back from Steam ID to name to "". Players with neither share the "" key and fold
        /// together.
        /// </summary>
        private static string CardId(PlayerAvatar p)
            => SemiFunc.PlayerGetSteamID(p) ?? SemiFunc.PlayerGetName(p) ?? "";

        private void DrawEveryone()
        {
            Ui.Heading("Everyone");
            Ui.BeginRow();
            if (Ui.Button("Godmode all", null, 0f)) DevActions.GodmodeEveryone(true);
            if (Ui.Button("Clear godmode", null, 0f)) DevActions.GodmodeEveryone(false);
            if (Ui.Button("Bring dead heads", null, 0f)) DevActions.BringDeadHeadsToMe();
            if (Ui.Button("Stop kill loops", null, 0f)) PlayerPunish.StopAllLoops();
            int banished = Banishment.Count;
            // The release button appears only while someone is banished and shows how many are.
            if (banished > 0 && Ui.Button(Loc.F("Release {0} banished", banished), null, 0f)) Banishment.ReleaseAll();
            Ui.Break();
            Ui.HostPick("Revive at", Plugin.AutoReviveWhere, ReviveSpots, null);
            Ui.EndRow();

            string[] names = SharedUpgrades.UpgradeNames;
            // Keeps the index inside the current list of upgrade names, in case the list has
            // changed size.
            _upgIdx = Mathf.Clamp(_upgIdx, 0, names.Length - 1);
            Ui.BeginRow();
            string picked = Ui.Pick("Upgrade", UpgradeName, names, null);
            // Ui.Pick returns null when nothing new was chosen, so the index changes only on an
            // actual pick.
            if (picked != null) _upgIdx = Array.IndexOf(names, picked);
            Ui.Break();
            Ui.Text("<color=#9aa0aa>Amount</color>", null, 0f);
            _upgGive = Ui.Field(_upgGive, 50f);
            // One parse serves both buttons. Text that does not parse counts as 1.
            int amount = ParseOr(_upgGive, 1);
            if (Ui.Button("Give to all", null, 0f)) DevActions.GiveUpgradeToEveryone(UpgradeName, amount);
            if (Ui.Button("Take from all", null, 0f)) DevActions.RemoveUpgradeEveryone(UpgradeName, amount);
            if (Ui.Danger("Clear everyone's upgrades", 0f)) DevActions.ClearUpgradesEveryone();
            Ui.EndRow();
        }

        private void DrawEachPlayer()
        {
            var players = Players();
            Ui.Heading(Loc.F("Players ({0})", players.Count));
            if (players.Count == 0) { Ui.Hint("Nobody here yet."); return; }

            foreach (var p in players)
            {
                // EndCard runs in finally, so one broken card cannot leave the card group open for
                // the players after it.
                Ui.BeginCard();
                try
                {
                    DrawPlayerCard(p, players);
                }
                catch (Exception ex)
                {
                    // The row the card may have left open is closed before the error text is
                    // drawn.
                    Ui.EndRow();
                    Ui.Text("<color=#f88>(this player's row couldn't be drawn: see the log)</color>", null, 0f);
                    if (_cardFaults.Add(ex.StackTrace ?? ex.Message))
                        Plugin.Log.LogWarning("[LanviVan] A player card threw " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    Ui.EndCard();
                }
            }
        }

        private void DrawPlayerCard(PlayerAvatar p, List<PlayerAvatar> players)
        {
            // A player whose avatar or photonView is not ready yet gets a placeholder row, not a
            // card.
            if (p == null || p.photonView == null)
            {
                Ui.BeginRow();
                Ui.Text("<color=#999>(a player is still loading in…)</color>", null, 0f);
                Ui.EndRow();
                return;
            }

            string id = CardId(p);
            bool open = !_collapsed.Contains(id);
            Ui.BeginRow();
            // Clicking the name flips the fold for this player's id only.
            if (Ui.Button((open ? "▾ " : "▸ ") + NameTag(p), MenuSkin.ListButton, 150f))
            {
                if (open) _collapsed.Add(id); else _collapsed.Remove(id);
            }
            DrawVoice(p);
            DrawAccessButtons(p);
            bool god = DevActions.IsPlayerGod(p);
            // "Real" godmode is for the local player or someone running LanviVan. Others get the
            // health top-up variant.
            bool realGod = p.isLocal || Moderation.HasLanviVan(p);
            // The label shows which kind of godmode is active; the click requests the opposite
            // state through Moderation.
            if (Ui.Toggle(god ? (realGod ? "God (real)" : "God (top-up)") : "God", god, 0f))
                Moderation.Request(god ? Moderation.Act.GodOff : Moderation.Act.GodOn, p);
            if (Ui.Button("Heal", null, 0f)) Moderation.Request(Moderation.Act.Heal, p);
            if (Ui.Button("Revive", null, 0f)) Moderation.Request(Moderation.Act.Revive, p);
            // Bring, go to, kill, banish, kick and ban are not offered for your own card.
            if (!p.isLocal)
            {
                if (Ui.Button("Bring", null, 0f)) DevActions.BringPlayerToMe(p);
                if (Ui.Button("Go to", null, 0f)) DevActions.TeleportToPlayer(p);
                if (Ui.Danger("Kill", 0f)) PlayerPunish.Kill(p);
                if (Ui.Toggle("Banish", Banishment.IsBanished(p), 0f)) Banishment.ToggleBanish(p);
                if (Ui.Danger("Kick", 0f)) Moderation.Request(Moderation.Act.Kick, p);
                if (Ui.Danger("Ban", 0f)) Moderation.Request(Moderation.Act.Ban, p);
            }
            Ui.EndRow();
            // A folded card stops after its header row.
            if (!open) return;

            Ui.BeginRow();
            Ui.Text("<color=#9aa0aa>Upgrade</color>", null, 80f);
            string upgrade = UpgradeName;
            // Uses the same amount text as Give to all. Text that does not parse gives 1.
            int give = ParseOr(_upgGive, 1);
            if (Ui.Button(Loc.F("+{0} {1} ({2})", give, upgrade, DevActions.GetUpgradeLevel(p, upgrade)), null, 0f))
                DevActions.GiveUpgrade(p, upgrade, give);
            if (Ui.Button("−1", null, 0f)) DevActions.RemoveUpgrade(p, upgrade, 1);
            if (Ui.Danger("Clear all", 0f)) DevActions.ClearUpgrades(p);
            Ui.EndRow();

            Ui.BeginRow();
            Ui.Text("<color=#9aa0aa>Powers</color>", null, 80f);
            bool flight = FlightController.HasFlight(p);
            bool noclip = FlightController.HasNoclip(p);
            if (Ui.Toggle("Fly", flight, 0f))
            {
                // Your own powers go through the self toggles. For others, SetForPlayer gets both
                // flags: the changed one flipped, the other passed as it is.
                if (p.isLocal) FlightController.ToggleSelfFlight();
                else FlightController.SetForPlayer(p, !flight, noclip);
            }
            if (Ui.Toggle("Noclip", noclip, 0f))
            {
                if (p.isLocal) FlightController.ToggleSelfNoclip();
                else FlightController.SetForPlayer(p, flight, !noclip);
            }
            if (Ui.Toggle("Infinite battery", DevActions.HasInfiniteEnergy(p), 0f)) DevActions.ToggleInfiniteItemEnergy(p);
            if (Ui.Toggle("Infinite sprint", DevActions.HasInfiniteSprint(p), 0f)) DevActions.ToggleInfiniteSprint(p);
            if (!p.isLocal && Ui.Toggle("Tow", FlightController.IsTowing(p), 0f)) FlightController.ToggleTow(p);
            Ui.EndRow();

            Ui.BeginRow();
            Ui.Text("<color=#9aa0aa>Punish</color>", null, 80f);
            if (Ui.Toggle("Kill loop", PlayerPunish.IsLooping(p), 0f)) PlayerPunish.ToggleLoop(p);
            if (Ui.Toggle("Force crouch", PlayerPunish.IsForcedCrouch(p), 0f)) PlayerPunish.ToggleForceCrouch(p);
            if (Ui.Toggle("No crouch", PlayerPunish.IsCrouchBlocked(p), 0f)) PlayerPunish.ToggleBlockCrouch(p);
            if (Ui.Toggle("No tumble", PlayerPunish.IsTumbleBlocked(p), 0f)) PlayerPunish.ToggleNoTumble(p);
            Ui.EndRow();

            // Send-to buttons list every other valid player, so a player is never sent to
            // themselves.
            var others = players.Where(o => o != null && o != p).ToList();
            if (others.Count > 0)
            {
                Ui.BeginRow();
                Ui.Text("<color=#9aa0aa>Send to</color>", null, 80f);
                foreach (var other in others)
                {
                    if (Ui.Button("→ " + SemiFunc.PlayerGetName(other), null, 0f)) DevActions.TeleportPlayerToPlayer(p, other);
                }
                Ui.EndRow();
            }
        }

        /// <summary>A ten-step level meter for one player's voice.</summary>
        private static void DrawVoice(PlayerAvatar p)
        {
            // Returns with nothing drawn when the meter is off or this player has no track yet.
            if (!Plugin.VoiceMonitorEnabled.Value) return;
            var track = VoiceMonitor.For(p);
            if (track == null) return;
            // Example: threshold 0.2 makes the full scale 0.4. A current level of 0.13 gives 3.25,
            // rounded to 3 bars "|||.......", and it shows yellow because 0.13 ≥ 0.12. The full
            // scale is floored at 0.05.
            float full = Mathf.Max(0.05f, Plugin.VoiceLoudThreshold.Value * 2f);
            int bars = Mathf.Clamp(Mathf.RoundToInt(track.Current / full * 10f), 0, 10);
            string meter = new string('|', bars) + new string('.', 10 - bars);
            // Red when VoiceMonitor reports the track as hot, yellow from 60% of the threshold,
            // green below that.
            string colour = VoiceMonitor.IsHot(track) ? "#f66" : track.Current >= Plugin.VoiceLoudThreshold.Value * 0.6f ? "#fd6" : "#6d6";
            Ui.Text(Loc.F("<color={0}>{1}</color> <color=#888>pk {2:0.00}</color>", colour, meter, track.Peak), null, 0f);
        }

        private static void DrawAccessButtons(PlayerAvatar p)
        {
            // Shown only to the host in multiplayer, and never on your own card.
            if (!SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClientOrSingleplayer() || p == null || p.isLocal) return;
            // A Steam ID clash replaces the Access and Mod controls entirely.
            if (Moderation.SteamIdClash(p))
            {
                Ui.Text("<color=#f66>Steam ID clash</color>", null, 0f);
                return;
            }
            if (!Moderation.HasLanviVan(p))
            {
                Ui.Text("<color=#777>no LanviVan</color>", null, 0f);
                return;
            }
            if (Ui.Toggle("Access", Moderation.AccessFor(p), 0f)) Moderation.ToggleAccess(p);
            bool mod = Moderation.IsModerator(p);
            // "Mod (was)" marks a player who is not a moderator now but was before.
            if (Ui.Toggle(!mod && Moderation.WasModerator(p) ? "Mod (was)" : "Mod", mod, 0f)) Moderation.Toggle(p);
            Ui.Text("<color=#9aa0aa>" + Moderation.FingerprintFor(p) + "</color>", null, 0f);
        }

        private static void DrawVoiceSection()
        {
            Ui.Heading("Voice");
            Ui.BeginRow();
            Ui.LocalToggle("Voice meter", Plugin.VoiceMonitorEnabled);
            if (Plugin.VoiceMonitorEnabled.Value)
            {
                Ui.LocalToggle("Banner when loud", Plugin.VoiceNotify);
                Ui.Break();
                float loud = Plugin.VoiceLoudThreshold.Value;
                // The slider covers 0.05 to 0.6. Changes under 0.004 are ignored, and the rest are
                // stored rounded to 0.01, so small slider wobbles do not keep rewriting the
                // config.
                float next = Ui.Slider(Loc.F("Loud at {0}", loud.ToString("0.00")), loud, 0.05f, 0.6f, 180f);
                if (Mathf.Abs(next - loud) > 0.004f) Plugin.VoiceLoudThreshold.Value = Mathf.Round(next * 100f) / 100f;
                Ui.Text("<color=#9aa0aa>higher = less sensitive</color>", null, 0f);
            }
            Ui.EndRow();
            if (!Plugin.VoiceMonitorEnabled.Value) return;

            float threshold = Plugin.VoiceLoudThreshold.Value;
            foreach (var track in VoiceMonitor.Tracks)
            {
                // Tracks not heard from in the last 5 s are left out of the list.
                if (Time.unscaledTime - track.LastSeen > 5f) continue;
                float full = Mathf.Max(0.05f, threshold * 2f);
                int bars = Mathf.Clamp(Mathf.RoundToInt(track.Current / full * 10f), 0, 10);
                string meter = new string('|', bars) + new string('.', 10 - bars);
                string colour = VoiceMonitor.IsHot(track) ? "#f66" : track.Current >= threshold * 0.6f ? "#fd6" : "#6d6";
                Ui.BeginRow();
                Ui.Text(track.Name, null, 150f);
                Ui.Text(Loc.F("<color={0}>{1}</color>  <color=#888>now {2:0.00}  peak {3:0.00}</color>", colour, meter, track.Current, track.Peak), null, 0f);
                Ui.EndRow();
            }

            var incidents = VoiceMonitor.Incidents;
            if (incidents.Count > 0)
            {
                Ui.SubHeading("Loud recently");
                // Shows the newest first, at most six: from the last index down to Count − 6.
                for (int i = incidents.Count - 1; i >= 0 && i >= incidents.Count - 6; i--)
                {
                    var incident = incidents[i];
                    int ago = Mathf.RoundToInt(Time.unscaledTime - incident.At);
                    Ui.Line($"<color=#f99>{incident.Name}</color>  {incident.Level:0.00}  <color=#888>{Ago(ago)}</color>");
                }
            }
        }

        /// <summary>
        /// Uses whole division. For example, 59 gives "59s ago", 125 gives "2m ago" and 3700 gives
        /// "1h ago".
        /// </summary>
        private static string Ago(int seconds)
        {
            if (seconds < 60) return $"{seconds}s ago";
            if (seconds < 3600) return $"{seconds / 60}m ago";
            return $"{seconds / 3600}h ago";
        }

        private static void DrawGuestsRunningLanviVan()
        {
            // Only the host in a multiplayer lobby sees this section.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.IsMultiplayer()) return;
            Ui.Heading("Guests running LanviVan");
            Ui.BeginRow();
            bool locked = Plugin.LockOtherPlayers.Value;
            // The toggle shows "allowed" as its on state, so clicking it flips the lock setting.
            if (Ui.Toggle(locked ? "New guests: blocked" : "New guests: allowed", !locked, 0f)) Plugin.LockOtherPlayers.Value = !locked;
            int mods = Moderation.ModeratorCount;
            if (mods > 0 && Ui.Danger(Loc.F("Remove all {0} moderator(s)", mods), 0f)) Moderation.ClearAll();
            if (Ui.Button("Send ban list to moderators", null, 0f)) Moderation.BroadcastBanList();
            Ui.EndRow();
            Ui.Hint(Loc.F("{0} guest(s) running LanviVan, each on its own encrypted session. Access (the whole menu, carried out by you) and Mod (kick, ban, godmode, heal, revive, powers and punishments) are on each person's card. Anyone running LanviVan gets real godmode; players without it get health top-ups.", Moderation.SecureGuestCount));
        }

        private static void DrawTeleports()
        {
            Ui.Heading("Truck");
            Ui.BeginRow();
            if (Ui.Button("Go there", null, 0f)) DevActions.TeleportToTruck();
            if (Ui.Button("Send all there", null, 0f)) DevActions.SendAllToTruck();
            Ui.EndRow();

            Ui.Heading("Extraction");
            Ui.BeginRow();
            if (Ui.Button("Go to active", null, 0f)) DevActions.TeleportToCurrentExtraction();
            if (Ui.Button("Send all to active", null, 0f)) DevActions.SendAllToExtraction();
            Ui.Break();
            var points = DevActions.AllExtractions();
            // Buttons are numbered from 1 in list order, and extraction points in the Success
            // state get a tick.
            for (int i = 0; i < points.Count; i++)
            {
                var ep = points[i];
                bool done = ep != null && ep.currentState == ExtractionPoint.State.Success;
                if (Ui.Button(Loc.F("To #{0}", i + 1) + (done ? " ✓" : ""), null, 0f)) DevActions.TeleportToExtraction(ep);
            }
            Ui.EndRow();
            if (points.Count == 0) Ui.Hint("No extraction points found yet.");

            Ui.Heading("People");
            Ui.BeginRow();
            if (Ui.Button("Bring everyone to me", null, 0f)) DevActions.BringAllToMe();
            if (Ui.Button("Bring dead heads to me", null, 0f)) DevActions.BringDeadHeadsToMe();
            Ui.EndRow();
            Ui.Hint("To move one person, or to go to them, open their card under Each player.");
        }

        private static void DrawBansAndFlags()
        {
            // Cheat flags are shown only while HostGate is active; the ban list is shown either
            // way.
            if (HostGate.Active)
            {
                Ui.Heading(Loc.F("Cheat flags ({0})", AntiCheat.FlagCount));
                if (AntiCheat.FlagCount == 0)
                {
                    Ui.Hint("<color=#8f8>Nothing flagged.</color> Things you did yourself are never flagged.");
                }
                else
                {
                    Ui.BeginRow();
                    if (Ui.Button("Clear flags", null, 0f)) AntiCheat.Clear();
                    Ui.EndRow();
                    // At most 20 flags are listed. The Ban button appears only if the flagged
                    // player is still in the lobby.
                    foreach (var flag in AntiCheat.Flags.Take(20))
                    {
                        Ui.BeginRow();
                        Ui.Text("<color=#fc6>" + flag.Name + "</color>: " + flag.Shown + (flag.Count > 1 ? $" ×{flag.Count}" : ""), null, 0f);
                        var who = SemiFunc.PlayerAvatarGetFromSteamID(flag.SteamId);
                        if (who != null && Ui.Danger("Ban", 0f)) BanManager.Ban(who);
                        Ui.EndRow();
                    }
                }
            }

            // The list is read before the ban box for the heading count and again after it. A ban
            // added in this event therefore shows in the rows at once, and the count catches up on
            // the next event.
            var bans = BanManager.Bans.ToList();
            Ui.Heading(Loc.F("Ban list ({0})", bans.Count));
            DrawBanById();
            bans = BanManager.Bans.ToList();
            if (bans.Count == 0)
            {
                Ui.Hint("<color=#8f8>Nobody is banned.</color> Banned players are kicked the moment they join.");
                return;
            }
            Ui.BeginRow();
            if (Ui.Danger("Un-ban everyone", 0f)) BanManager.UnbanAll();
            Ui.EndRow();
            foreach (var ban in bans)
            {
                Ui.BeginRow();
                Ui.Text(ban.Value + "  <color=#888>" + ban.Key + "</color>", null, 260f);
                if (Ui.Button("Un-ban", null, 0f)) BanManager.Unban(ban.Key);
                Ui.EndRow();
            }
        }

        // One Steam ID: the box and what happened to it.
        private static void DrawBanById()
        {
            Ui.BeginRow();
            Ui.Text("Steam ID or profile link", null, 0f);
            _banIdInput = Ui.Field(_banIdInput, 190f);
            Ui.Break();
            Ui.Text("Name (optional)", null, 0f);
            _banNameInput = Ui.Field(_banNameInput, 110f);
            // The boxes are cleared only when BanById reports success. Its message is kept either
            // way, so a failure explains itself.
            if (Ui.Danger("Ban by Steam ID", 0f) && BanManager.BanById(_banIdInput, _banNameInput, out _banIdResult))
            {
                _banIdInput = "";
                _banNameInput = "";
            }
            Ui.EndRow();
            if (_banIdResult.Length > 0) Ui.Hint(_banIdResult);
        }

        /// <summary>What a guest is allowed to do in this lobby, and the key their session is encrypted with.</summary>
        private static void DrawStanding()
        {
            // Only guests in a multiplayer lobby get the standing line.
            if (!SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!Moderation.HostRunsLanviVan)
            {
                Ui.Hint("<color=#f88>This host isn't running LanviVan, so everything that changes the lobby is theirs alone. Your own flight, looks and settings still work.</color>");
                return;
            }

            string standing;
            // The first match wins: Access, then moderator, then allowed shared features, then
            // blocked.
            if (Relay.Mirroring)
                standing = "<color=#8f8>" + Loc.T("The host has given you Access. The whole menu works, and the host carries out each action for you.")
                    + (Moderation.CanModerate ? " " + Loc.T("You're also a moderator.") : "") + "</color>";
            else if (Moderation.CanModerate)
                standing = "<color=#8f8>" + Loc.T("You are a moderator: kick, ban, godmode, heal, revive, powers and punishments are carried out by the host on your behalf.") + "</color>";
            else if (Moderation.SelfHasAccess)
                standing = "<color=#8f8>" + Loc.T("The host allows your LanviVan's shared features.") + "</color>";
            else
                standing = "<color=#f88>" + Loc.T("The host has blocked your LanviVan's shared features. Your own visuals still work.") + "</color>";

            Ui.Hint(standing + "  <color=#9aa0aa>"
                + Loc.F("Encrypted to the host (key {0}). The host sees the same code on your card if nobody is in between.", Moderation.SelfFingerprint)
                + "</color>");
        }

        private static void DrawGuestPlayers()
        {
            DrawGuestPlayerList();
            if (Moderation.CanModerate) DrawVoiceSection();
        }

        private static void DrawGuestPlayerList()
        {
            // Read once, so every row in this pass agrees on what is shown.
            bool canModerate = Moderation.CanModerate;
            if (!canModerate)
                Ui.Hint("The host can make you a moderator, which puts kick, ban, godmode, heal, revive, powers and punishments here.");

            foreach (var p in Players())
            {
                Ui.BeginRow();
                Ui.Text(NameTag(p), null, 150f);
                if (canModerate)
                {
                    // Each button here sends a separate Moderation.Request, with separate on and
                    // off buttons instead of toggles.
                    if (Ui.Button("God on", null, 0f)) Moderation.Request(Moderation.Act.GodOn, p);
                    if (Ui.Button("God off", null, 0f)) Moderation.Request(Moderation.Act.GodOff, p);
                    if (Ui.Button("Heal", null, 0f)) Moderation.Request(Moderation.Act.Heal, p);
                    if (Ui.Button("Revive", null, 0f)) Moderation.Request(Moderation.Act.Revive, p);
                    // Kick and ban are not offered against yourself.
                    if (!p.isLocal)
                    {
                        if (Ui.Danger("Kick", 0f)) Moderation.Request(Moderation.Act.Kick, p);
                        if (Ui.Danger("Ban", 0f)) Moderation.Request(Moderation.Act.Ban, p);
                    }
                    Ui.EndRow();

                    Ui.BeginRow();
                    Ui.Text("<color=#9aa0aa>Powers</color>", null, 80f);
                    if (Ui.Button("Fly", null, 0f)) Moderation.Request(Moderation.Act.Fly, p);
                    if (Ui.Button("Noclip", null, 0f)) Moderation.Request(Moderation.Act.Noclip, p);
                    if (Ui.Button("Infinite sprint", null, 0f)) Moderation.Request(Moderation.Act.Sprint, p);
                    if (Ui.Button("Infinite battery", null, 0f)) Moderation.Request(Moderation.Act.Battery, p);
                    Ui.EndRow();

                    Ui.BeginRow();
                    Ui.Text("<color=#9aa0aa>Punish</color>", null, 80f);
                    if (Ui.Button("No tumble", null, 0f)) Moderation.Request(Moderation.Act.NoTumble, p);
                    if (Ui.Button("Force crouch", null, 0f)) Moderation.Request(Moderation.Act.ForceCrouch, p);
                    if (Ui.Button("No crouch", null, 0f)) Moderation.Request(Moderation.Act.NoCrouch, p);
                    if (Ui.Danger("Kill loop", 0f)) Moderation.Request(Moderation.Act.KillLoop, p);
                    if (Ui.Danger("Kill", 0f)) Moderation.Request(Moderation.Act.Kill, p);
                }
                Ui.EndRow();
            }
        }

        // Me

        private void SeedFields()
        {
            // Runs once per runtime, so config changes made elsewhere later do not overwrite what
            // is in the text boxes.
            if (_seeded) return;
            _upgAmt = Plugin.UpgradeAmount.Value.ToString();
            _cashAmt = Plugin.CashAmount.Value.ToString();
            _lvlAmt = Plugin.TargetLevel.Value.ToString();
            _seeded = true;
        }

        private void DrawMe()
        {
            var me = PlayerAvatar.instance;
            if (Relay.MenuFull)
            {
                Ui.Heading("Cheats");
                Ui.BeginRow();
                if (Ui.Button("God mode (toggle)", null, 0f)) DevActions.ToggleGodMode();
                if (Ui.Button("Infinite stamina (toggle)", null, 0f)) DevActions.ToggleInfiniteEnergy();
                if (Ui.Toggle("One-shot kills", DevActions.OneShotEnabled, 0f)) DevActions.ToggleOneShot();
                if (Ui.Button("Heal me", null, 0f)) DevActions.Heal();
                Ui.Break();
                if (Ui.Button(Loc.F("Spawn one-shot gun ({0})", Hosted.Get(Plugin.GunDisplayName)), null, 0f)) DevActions.SpawnOneShotGun();
                Ui.EndRow();

                Ui.Heading("Upgrades, cash and level");
                Ui.BeginRow();
                Ui.Text("Every upgrade +", null, 0f);
                _upgAmt = Ui.Field(_upgAmt, 60f);
                // Text that does not parse falls back to the configured upgrade amount.
                if (Ui.Button("Give all upgrades", null, 0f)) DevActions.MaxUpgrades(ParseOr(_upgAmt, Plugin.UpgradeAmount.Value));
                Ui.Break();
                Ui.Text("Cash $K", null, 0f);
                _cashAmt = Ui.Field(_cashAmt, 130f);
                // The text is read with ParseLongOr, so "$12,000" works too. ×10 multiplies the
                // current balance as a long.
                if (Ui.Button("Set cash", null, 0f)) DevActions.GiveCash(ParseLongOr(_cashAmt, Plugin.CashAmount.Value));
                if (Ui.Button("×10", null, 0f)) DevActions.GiveCash(Wealth.Currency * 10L);
                Ui.Break();
                Ui.Text("Level", null, 0f);
                _lvlAmt = Ui.Field(_lvlAmt, 60f);
                if (Ui.Button("Go to level", null, 0f)) DevActions.SetLevel(ParseOr(_lvlAmt, Plugin.TargetLevel.Value));
                Ui.EndRow();
                // The wording changes once Wealth reports the balance as Overflowing.
                Ui.Hint(Wealth.Overflowing
                    ? Loc.F("<color=#8f8>Balance ${0}K</color>: past what the game's int holds, so LanviVan tracks it. Everyone else sees it stuck at $2,000,000K.", Wealth.Format(Wealth.Currency))
                    : Loc.F("Balance ${0}K.", Wealth.Format(Wealth.Currency)));
            }

            Ui.Heading("Movement");
            Ui.BeginRow();
            bool flying = me != null && FlightController.HasFlight(me);
            bool noclip = me != null && FlightController.HasNoclip(me);
            if (Ui.Toggle(Loc.F("Fly  [{0}]", Plugin.FlightKey.Value), flying, 0f)) FlightController.ToggleSelfFlight();
            if (Ui.Toggle(Loc.F("Noclip  [{0}]", Plugin.NoclipKey.Value), noclip, 0f)) FlightController.ToggleSelfNoclip();
            Ui.EndRow();

            Ui.Heading("Looks");
            Ui.BeginRow();
            Ui.LocalToggle("Third person", Plugin.ThirdPerson);
            Ui.LocalToggle("Wings always showing", Plugin.WingsAlwaysShow);
            Ui.Break();
            Ui.LocalToggle("Freeze pose", Plugin.SpinFreeze);
            Ui.Break();
            Ui.LocalPick("Eyes", Plugin.EyeEffect, EyeStates);
            Ui.Break();
            Ui.LocalPick("Pose", Plugin.SpinMode, SpinModes.Modes);
            Ui.Break();
            Ui.LocalPick("Torch", Plugin.FlashlightColor, Cosmetics.ColorNames.ToArray());
            Ui.EndRow();
            Ui.Hint("Only you see these, except the eyes, which everyone sees.");

            Ui.Heading("Performance");
            Ui.BeginRow();
            if (Ui.Toggle(Loc.F("Perf overlay  [{0}]", Plugin.PerfOverlayKey.Value), PerfMonitor.OverlayVisible, 0f))
                PerfMonitor.OverlayVisible = !PerfMonitor.OverlayVisible;
            if (Ui.Button("Write a perf snapshot to the log", null, 0f)) PerfMonitor.LogNow();
            Ui.EndRow();
        }

        // Rules

        private static void DrawRules()
        {
            Ui.Heading("Extraction");
            Ui.BeginRow();
            Ui.HostToggle("Clown extraction", Plugin.ClownExtractionEnabled);
            Ui.HostToggle("Clown needs the quota", Plugin.ClownRequiresEnough);
            Ui.HostToggle("Clown locked", Plugin.ClownLocked);
            Ui.Break();
            Ui.Text("<color=#9aa0aa>Clown spot</color>", null, 0f);
            if (Ui.Button("Save where it is now", null, 0f)) ClownExtraction.SaveCurrentSpot();
            // Shown as on only when the default spot is in use and a spot has been saved.
            if (Ui.Toggle("Default", ClownExtraction.IsDefaultSpot && Plugin.ClownSpotSaved.Value, 0f)) ClownExtraction.UseDefaultSpot();
            if (Ui.Button("Place automatically", null, 0f)) ClownExtraction.ClearSavedSpot();
            Ui.EndRow();
            Ui.Hint(Loc.F("Now using: {0}. The spot is kept relative to the extraction point, so it holds at every extraction on every map. Grab a clown, put it where you want it, then Save.", ClownExtraction.SpotSummary));

            Ui.Heading("Loot");
            Ui.BeginRow();
            Ui.HostToggle("Immortal orbs", Plugin.ImmortalOrbs);
            Ui.HostToggle("Unbreakable valuables", Plugin.IndestructibleValuables);
            Ui.HostToggle("Cart storage", Plugin.CartDimensionEnabled);
            Ui.EndRow();

            Ui.Heading("Upgrades");
            Ui.BeginRow();
            Ui.HostToggle("Shared upgrades", Plugin.SharedUpgradesEnabled);
            Ui.HostToggle("Upgrades on the map", Plugin.MapUpgradesEnabled);
            // Scatters the hosted map-upgrade count right away, without waiting for the next
            // level.
            if (Ui.Button("Scatter some now", null, 0f)) MapUpgrades.SpawnForLevel(Hosted.Get(Plugin.MapUpgradesCount));
            Ui.HostToggle("Upgrade caps", Plugin.UpgradeCapsEnabled);
            Ui.EndRow();

            Ui.Heading("Weapons");
            Ui.BeginRow();
            Ui.HostToggle("Grenade chain reactions", Plugin.GrenadeChainReaction);
            Ui.HostToggle("Boomstick one-shots", Plugin.BoomstickOneShot);
            Ui.HostToggle("Boomstick needs no battery", Plugin.BoomstickNoEnergy);
            Ui.EndRow();

            Ui.Heading("Players");
            Ui.BeginRow();
            Ui.HostToggle("Auto-revive", Plugin.AutoRevive);
            Ui.HostToggle("Anticheat", Plugin.AntiCheatEnabled);
            Ui.HostToggle("LateRepo host-only", Plugin.LateRepoHostOnly);
            // Only the host or a solo player gets the guests switch and the explanation under it.
            if (SemiFunc.IsMasterClientOrSingleplayer()) Ui.LocalToggle("Guests can use GameTools", Plugin.GameToolsGuests);
            Ui.EndRow();
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                Ui.Hint(GameToolsBridge.InstalledHere
                    ? "GameTools (the F4 menu): switch off and every guest's copy turns itself off in your lobby, yours stays on. It still leaves them its third-person key and infinite stamina."
                    : "GameTools (the F4 menu): switch off and every guest's copy turns itself off in your lobby. It still leaves them its third-person key and infinite stamina.");
            }

            Ui.Heading("Performance");
            Ui.BeginRow();
            Ui.HostToggle("Physics tuning", Plugin.PhysicsTuningEnabled);
            Ui.HostToggle("Sleep distant objects", Plugin.PhysicsSleepDistant);
            Ui.HostToggle("Perf logging", Plugin.PerfLogging);
            Ui.EndRow();
            Ui.Hint("Green is on. Every setting, with what it does, is under Settings > All settings.");
        }

        // Settings

        private void DrawModsHeader()
        {
            Ui.BeginRow();
            // The mod list is scanned on the first draw and again whenever Refresh is clicked.
            if (Ui.Button("Refresh", null, 0f) || _mods == null) _mods = ModToggle.Scan();
            int pending = ModToggle.PendingCount;
            // Undo clears every queued change and then scans again so the rows show the real
            // state.
            if (pending > 0 && Ui.Button(Loc.F("Undo {0} queued", pending), null, 0f))
            {
                ModToggle.ClearPending();
                _mods = ModToggle.Scan();
            }
            Ui.EndRow();
            Ui.Hint("<color=#fc6>Changes take effect when you restart the game</color>. Mods can't be loaded or unloaded mid-session.");
        }

        private void DrawModsBody()
        {
            if (_mods == null) return;
            foreach (var mod in _mods)
            {
                Ui.BeginRow();
                if (Ui.Toggle(mod.Enabled ? "ON" : "OFF", mod.Enabled, 40f))
                {
                    // After a toggle the list is scanned again. The rest of the old rows is
                    // skipped for this event, and the next event draws the fresh list.
                    ModToggle.Toggle(mod);
                    _mods = ModToggle.Scan();
                    Ui.EndRow();
                    return;
                }
                Ui.Text(mod.Display + (mod.IsSelf ? "  <color=#8cf>(this mod)</color>" : "") + (mod.Pending ? "  <color=#fc6>[queued]</color>" : ""), null, 0f);
                Ui.EndRow();
            }
            Ui.Hint("A disabled mod is renamed to .dll.disabled, which BepInEx skips. If it's loaded right now the change is queued and applies on a later launch.");
        }

        /// <summary>
        /// Each Settings view keeps its own scroll position.
        /// </summary>
        private string SettingsKey => "/" + _settingsView;

        private void DrawSettingsHeader()
        {
            _settingsView = Ui.Choice(_settingsView, SettingsViews);
            if (_settingsView == 0) return;
            if (_settingsView == 1) { DrawModsHeader(); return; }

            // While a rebind waits, a prompt names the entry being rebound.
            if (_rebinding != null)
                Ui.Line(Loc.F("<color=#ff8>Press a key for '{0}'… (Esc cancels)</color>", _rebinding.Definition.Key));
            Ui.BeginRow();
            Ui.Text("Search", null, 0f);
            _cfgSearch = Ui.Field(_cfgSearch, 200f);
            if (_cfgSearch.Length > 0 && Ui.Button("✕", null, 0f)) _cfgSearch = "";
            if (Ui.Toggle(_cfgAllMods ? "All mods" : "My mods", _cfgAllMods, 0f)) _cfgAllMods = !_cfgAllMods;
            if (Ui.Button("Collapse all", null, 0f))
            {
                // Collapse folds only the plugins currently listed; Expand clears every fold.
                foreach (var p in SoloModPlugins(_cfgAllMods)) _cfgCollapsed.Add(p.Metadata.GUID);
            }
            if (Ui.Button("Expand all", null, 0f)) _cfgCollapsed.Clear();
            Ui.EndRow();
        }

        private void DrawSettingsBody()
        {
            if (_settingsView == 0) { DrawMenuSettings(); return; }
            if (_settingsView == 1) { DrawModsBody(); return; }
            DrawConfigEditor();
        }

        private void DrawModLanguage()
        {
            if (_modLanguages == null) _modLanguages = Loc.Available();
            string choice = Loc.Choice;
            Ui.Heading("Mod language");
            Ui.BeginRow();
            if (Ui.Toggle("Follow the game", string.Equals(choice, "game", StringComparison.OrdinalIgnoreCase), 0f)) Loc.SetChoice("game");
            if (Ui.Toggle("Follow Windows", string.Equals(choice, "windows", StringComparison.OrdinalIgnoreCase), 0f)) Loc.SetChoice("windows");
            Ui.Break();
            foreach (string lang in _modLanguages)
            {
                if (Ui.Toggle(Loc.NativeName(lang), string.Equals(choice, lang, StringComparison.OrdinalIgnoreCase), 0f)) Loc.SetChoice(lang);
            }
            Ui.EndRow();
            Ui.Hint(Loc.F("For LanviVan, SoloGFX, SoloHUD, SoloCrates and SoloSeek. In use now: {0}.", Loc.NativeName(Loc.Language)));
        }

        private void DrawMenuSettings()
        {
            DrawModLanguage();

            Ui.Heading("Size");
            Ui.BeginRow();
            float scale = Ui.DeferredSlider("menu.scale", "Text and buttons {0}×", MenuSkin.Scale, MenuSkin.MinScale, MenuSkin.MaxScale, 200f, 0.05f, "0.00");
            if (!Mathf.Approximately(scale, MenuSkin.Scale)) Plugin.MenuScale.Value = scale;
            Ui.Break();
            foreach (float preset in new[] { 1.5f, 1.75f, 2f, 2.25f, 2.5f })
            {
                if (Ui.Toggle(preset.ToString("0.##") + "×", Mathf.Approximately(MenuSkin.Scale, preset), 0f)) Plugin.MenuScale.Value = preset;
            }
            if (Ui.Button("Default", null, 0f)) Plugin.MenuScale.Value = (float)Plugin.MenuScale.DefaultValue;
            Ui.EndRow();
            Ui.Hint("One size for the whole menu: every tab is drawn at it. The A− and A+ buttons along the bottom change it too.");

            Ui.Heading("Window");
            Ui.BeginRow();
            if (Ui.Button("Fill the screen", null, 0f))
            {
                Plugin.MenuX.Value = 0f;
                Plugin.MenuY.Value = 0f;
                _placed = false;
                Plugin.MenuWidth.Value = 8000f;
                Plugin.MenuHeight.Value = 6000f;
            }
            if (Ui.Button("Default size", null, 0f))
            {
                Plugin.MenuWidth.Value = (float)Plugin.MenuWidth.DefaultValue;
                Plugin.MenuHeight.Value = (float)Plugin.MenuHeight.DefaultValue;
            }
            Ui.Break();
            Ui.Text(Loc.F("Reach {0}px", Plugin.MenuOverscanY.Value.ToString("0")), null, 0f);
            if (Ui.Button("− taller", null, 0f)) Plugin.MenuOverscanY.Value = Mathf.Max(-400f, Plugin.MenuOverscanY.Value - 20f);
            if (Ui.Button("+ taller", null, 0f)) Plugin.MenuOverscanY.Value = Mathf.Min(800f, Plugin.MenuOverscanY.Value + 20f);
            if (Ui.Button("Reset reach", null, 0f)) Plugin.MenuOverscanY.Value = 0f;
            Ui.EndRow();
            Ui.Hint(Loc.F("Drag the title bar to move the menu and the ◢ corner to resize it. {0}. If the menu stops short of the bottom of your monitor, press + taller until it reaches.", MenuMetrics.Describe()));

            Ui.Heading("Look");
            Ui.BeginRow();
            Ui.LocalToggle("Game style", Plugin.MenuGameStyle);
            float opacity = Plugin.MenuOpacity.Value;
            float nextOpacity = Ui.Slider(Loc.F("Background {0}%", (opacity * 100f).ToString("0")), opacity, 0.05f, 1f, 160f);
            if (Mathf.Abs(nextOpacity - opacity) > 0.004f) Plugin.MenuOpacity.Value = Mathf.Round(nextOpacity * 100f) / 100f;
            Ui.EndRow();

            Ui.Heading("Keys");
            Ui.BeginRow();
            Ui.Text("Open this menu", null, 0f);
            if (Ui.Button(_rebinding == Plugin.MenuKey ? "press a key…" : Plugin.MenuKey.Value.ToString(), null, 0f)) _rebinding = Plugin.MenuKey;
            Ui.EndRow();
            Ui.Hint("Every other key (flight, noclip, godmode and the rest) is under All settings. Search for \"key\".");
        }

        private void DrawConfigEditor()
        {
            // Surrounding spaces in the search are ignored, and an empty search shows everything.
            string filter = _cfgSearch.Trim();
            bool any = false;
            foreach (var info in SoloModPlugins(_cfgAllMods))
            {
                // A BepInEx ConfigFile enumerates definition and entry pairs. Entries hidden by
                // IsHiddenEntry are dropped before the search runs.
                var entries = info.Instance.Config
                    .Select(kv => kv.Value)
                    .Where(e => !IsHiddenEntry(e))
                    .Where(e => filter.Length == 0 || Matches(e, info, filter))
                    .ToList();
                // A plugin with no remaining entries gets no header at all.
                if (entries.Count == 0) continue;
                any = true;

                string guid = info.Metadata.GUID;
                // A typed search overrides the fold, so matching entries are never hidden behind a
                // folded header.
                bool folded = _cfgCollapsed.Contains(guid) && filter.Length == 0;
                Ui.Gap(4f);
                Ui.BeginRow();
                // The header shows the plugin name, its version and how many entries survive the
                // filter.
                if (Ui.Button((folded ? "▸ " : "▾ ") + "<b><color=#9cf>" + info.Metadata.Name + "</color></b>  "
                        + $"<color=#888>v{info.Metadata.Version} ({entries.Count})</color>", MenuSkin.ListButton, 0f))
                {
                    if (folded) _cfgCollapsed.Remove(guid); else _cfgCollapsed.Add(guid);
                }
                Ui.EndRow();
                if (folded) continue;

                // GroupBy keeps sections in the order they first appear in the entries.
                foreach (var section in entries.GroupBy(e => e.Definition.Section))
                {
                    Ui.SubHeading(section.Key);
                    foreach (var entry in section)
                    {
                        DrawEntry(guid, entry);
                        string desc = entry.Description?.Description;
                        // Descriptions are flattened to one line and cut to 220 characters.
                        if (!string.IsNullOrEmpty(desc)) Ui.Hint(Trim(desc, 220));
                    }
                }
            }
            if (!any) Ui.Hint(filter.Length > 0 ? Loc.F("Nothing matches \"{0}\".", filter) : "No settings to show.");
        }

        /// <summary>
        /// Checks the key, then the section, then the plugin name, then the description, all
        /// case-insensitive. A match on the plugin name shows every entry of that plugin.
        /// </summary>
        private static bool Matches(ConfigEntryBase e, PluginInfo info, string filter)
        {
            if (e.Definition.Key.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (e.Definition.Section.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (info.Metadata.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            string desc = e.Description?.Description;
            return !string.IsNullOrEmpty(desc) && desc.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Trim(string text, int max)
        {
            text = text.Replace("\n", " ").Replace("\r", " ");
            // Example: a 300-character text becomes its first 219 characters plus "…", which is
            // 220 in all.
            return text.Length > max ? text.Substring(0, max - 1) + "…" : text;
        }

        private void DrawEntry(string guid, ConfigEntryBase e)
        {
            Type type = e.SettingType;
            // Unique across plugins, so two plugins with the same section and key do not share an
            // edit buffer.
            string key = guid + "|" + e.Definition.Section + "|" + e.Definition.Key;
            Ui.BeginRow();
            Ui.Text(e.Definition.Key, null, 190f);
            // The order of these checks matters: Key is an enum, so it has to be tested before the
            // general enum case to get a rebind button instead of arrows.
            if (type == typeof(bool))
            {
                bool on = (bool)e.BoxedValue;
                if (Ui.Toggle(on ? "ON" : "OFF", on, 44f)) e.BoxedValue = !on;
            }
            else if (type == typeof(Key))
            {
                if (Ui.Button(_rebinding == e ? "press a key…" : e.BoxedValue.ToString(), null, 90f)) _rebinding = e;
            }
            else if (type.IsEnum)
            {
                if (Ui.Button("◀", null, 0f)) e.BoxedValue = CycleEnum(type, e.BoxedValue, -1);
                Ui.Text(e.BoxedValue.ToString(), MenuSkin.Value, 90f);
                if (Ui.Button("▶", null, 0f)) e.BoxedValue = CycleEnum(type, e.BoxedValue, 1);
            }
            else if (type == typeof(int) || type == typeof(float))
            {
                DrawNumeric(key, e, type);
            }
            else
            {
                // The buffer is filled from the serialized value once and then kept, so a value
                // changed elsewhere does not show in the box until Reset removes the buffer.
                if (!_editBuffers.TryGetValue(key, out var text)) text = _editBuffers[key] = e.GetSerializedValue();
                string edited = Ui.Field(text, 220f);
                if (edited != text) _editBuffers[key] = edited;
                // Set applies the buffered text through TrySetSerialized, which logs text it
                // cannot read.
                if (Ui.Button("Set", null, 0f)) TrySetSerialized(e, _editBuffers[key]);
            }
            // Shown only when the value differs from its default. object.Equals compares the boxed
            // values, not the references.
            if (!object.Equals(e.BoxedValue, e.DefaultValue) && Ui.Button("Reset", null, 0f))
            {
                e.BoxedValue = e.DefaultValue;
                _editBuffers.Remove(key);
            }
            Ui.EndRow();
        }

        /// <summary>A slider where the entry has a range, a text box and Set where it has none.</summary>
        private void DrawNumeric(string key, ConfigEntryBase e, Type t)
        {
            var range = e.Description?.AcceptableValues;
            // The menu scale entry is drawn with the same deferred slider as the Menu view's scale
            // control.
            bool isScale = e == Plugin.MenuScale;
            // Only entries whose AcceptableValues is a matching range type get a slider; anything
            // else falls through to the text box.
            if (t == typeof(int) && range is AcceptableValueRange<int> ints)
            {
                int cur = (int)e.BoxedValue;
                int next = Mathf.RoundToInt(Ui.Slider(cur.ToString(), cur, ints.MinValue, ints.MaxValue, 160f));
                if (next != cur) e.BoxedValue = next;
                return;
            }
            if (t == typeof(float) && range is AcceptableValueRange<float> floats)
            {
                float cur = (float)e.BoxedValue;
                float next = isScale
                    ? Ui.DeferredSlider("cfg." + key, "{0}", cur, floats.MinValue, floats.MaxValue, 160f, 0.05f, "0.##")
                    : Ui.Slider(cur.ToString("0.##"), cur, floats.MinValue, floats.MaxValue, 160f);
                // Float changes under 0.0001 are ignored, so an unmoved slider does not rewrite
                // the entry.
                if (Mathf.Abs(next - cur) > 0.0001f) e.BoxedValue = next;
                return;
            }

            // With no range, the number is typed and applied with Set. Text that does not parse
            // leaves the value unchanged.
            if (!_editBuffers.TryGetValue(key, out var text)) text = _editBuffers[key] = e.BoxedValue.ToString();
            string edited = Ui.Field(text, 110f);
            if (edited != text) _editBuffers[key] = edited;
            if (!Ui.Button("Set", null, 0f)) return;
            if (t == typeof(int) && int.TryParse(_editBuffers[key], out int asInt)) { e.BoxedValue = asInt; return; }
            if (t == typeof(float) && float.TryParse(_editBuffers[key], out float asFloat)) e.BoxedValue = asFloat;
        }

        private static object CycleEnum(Type t, object cur, int dir)
        {
            // Moves one step through the enum's values and wraps. For example, with 3 values at
            // index 0, a step of −1 gives ((−1 % 3) + 3) % 3 = 2. A value not in the list (index
            // −1) goes to index 0 going forward and index 1 going back.
            var values = Enum.GetValues(t).Cast<object>().ToList();
            int i = values.IndexOf(cur);
            i = ((i + dir) % values.Count + values.Count) % values.Count;
            return values[i];
        }

        private static void TrySetSerialized(ConfigEntryBase e, string value)
        {
            // A value that cannot be read is logged, and the typed text stays in the box so it can
            // be corrected.
            try { e.SetSerializedValue(value); }
            catch (Exception ex) { Plugin.Log.LogWarning("[LanviVan] Bad value for " + e.Definition.Key + ": " + ex.Message); }
        }

        /// <summary>The next key pressed becomes the value of the entry being rebound. Esc gives up.</summary>
        private void CaptureRebind()
        {
            var kb = Keyboard.current;
            // With no keyboard the rebind is dropped rather than left waiting forever.
            if (kb == null) { _rebinding = null; return; }
            // Esc cancels and so can never be bound; Key.None is skipped too.
            if (kb[Key.Escape].wasPressedThisFrame) { _rebinding = null; return; }
            // The first key in enum order that went down this frame is the one bound.
            foreach (var key in _allKeys)
            {
                if (key == Key.None || key == Key.Escape) continue;
                var ctrl = kb[key];
                if (ctrl != null && ctrl.wasPressedThisFrame)
                {
                    _rebinding.BoxedValue = key;
                    // The key is still held on the next frame, so it counts as already down.
                    _hotkeyWas[key] = true;
                    // Rebinding the menu key marks it as held, so the press that bound it does not
                    // also close the menu.
                    if (_rebinding == Plugin.MenuKey) _keyWasDown = true;
                    _rebinding = null;
                    return;
                }
            }
        }

        // Spawn

        private string SpawnKey => "/" + _spawnKind;

        private void DrawSpawnHeader()
        {
            _spawnKind = Ui.Choice(_spawnKind, SpawnKinds);
            // Crates have no search or count. Before the catalog is built, only the kind picker is
            // shown.
            if (_spawnKind == KindCrates || !SpawnCatalog.Built) return;
            Ui.BeginRow();
            Ui.Text("Search", null, 0f);
            _search = Ui.Field(_search, 200f);
            if (_search.Length > 0 && Ui.Button("✕", null, 0f)) _search = "";
            Ui.Break();
            // Quick presets 1, 5, 10 and 25 set the hosted spawn count; the one matching the
            // current count is shown as on.
            Ui.HostStepper("How many", Plugin.SpawnCount, 1, 100, 1, null);
            foreach (int n in new[] { 1, 5, 10, 25 })
            {
                if (Ui.Toggle(n.ToString(), Hosted.Get(Plugin.SpawnCount) == n, 22f)) Hosted.Set(Plugin.SpawnCount, n);
            }
            if (_spawnKind == KindAll || _spawnKind == KindEnemies)
            {
                Ui.HostToggle("Enemies stay", Plugin.SpawnEnemiesPermanent);
                Ui.HostToggle("Double the limit", Plugin.SpawnUseHostPool);
            }
            Ui.EndRow();
            // The menu runs on the main thread, so a big batch is a frame-rate stutter rather
            // than a hang. One measurement: at 25-40 fps with roughly 300 enemies spawned.
            if (_spawnKind == KindAll || _spawnKind == KindEnemies)
            {
                Ui.Hint("Big batches cost frame rate: one PC ran at 25-40 fps with about 300 enemies.");
                if (Hosted.Get(Plugin.SpawnEnemiesPermanent))
                    Ui.Hint("With Enemies stay on, killed enemies keep their network IDs: the game only puts them to sleep until they respawn, so orbs from later kills can run out of IDs.");
            }
        }

        private void DrawSpawnBody()
        {
            if (_spawnKind == KindCrates) { DrawCrates(); return; }
            if (!SpawnCatalog.Built) { Ui.Hint("The list fills in once you are in a level."); return; }

            // All joins enemies, then items, then valuables, in that order.
            var pool = _spawnKind == KindEnemies ? SpawnCatalog.Enemies.ToList()
                     : _spawnKind == KindItems ? SpawnCatalog.Items
                     : _spawnKind == KindValuables ? SpawnCatalog.Valuables
                     : SpawnCatalog.Enemies.Concat(SpawnCatalog.Items).Concat(SpawnCatalog.Valuables).ToList();

            // Example: kind 2 with search "gun" gives "2|gun". Changing either part rebuilds the
            // filtered list.
            string key = _spawnKind + "|" + _search;
            if (key != _cacheKey) { _cacheKey = key; _cache = SpawnCatalog.Filter(pool, _search).ToList(); }
            // The shown limit never drops below 50, whatever the config says.
            int max = Mathf.Max(50, Plugin.SpawnListMax.Value);

            Ui.Hint(_cache.Count > max
                ? Loc.F("<color=#fc6>{0} matches, showing the first {1}. Search to narrow it.</color>", _cache.Count, max)
                : Loc.F("{0} match(es). Click one to spawn it at your feet.", _cache.Count) + (_spawnKind == KindAll ? " Enemies are in red." : ""));
            Ui.BeginRow();
            foreach (var entry in _cache.Take(max))
            {
                // Enemies are coloured red only in the mixed All list.
                string label = entry.Payload is EnemySetup && _spawnKind == KindAll ? "<color=#f99>" + entry.Display + "</color>" : entry.Display;
                // Valuables with a known top value show their value range.
                if (entry.Payload is PrefabRef && entry.ValueMax > 0f)
                    label += $"  <color=#8f8>${entry.ValueMin:0}–{entry.ValueMax:0}</color>";
                if (Ui.Button(label, MenuSkin.ListButton)) {
                    // The payload type picks the spawn call. Anything that is neither an enemy nor
                    // an item is passed on as a PrefabRef.
                    if (entry.Payload is EnemySetup es) DevActions.SpawnEnemy(es);
                    else if (entry.Payload is Item it) DevActions.SpawnItem(it);
                    else DevActions.SpawnValuable(entry.Payload as PrefabRef);
                }
            }
            Ui.EndRow();
        }

        private static void DrawCrates()
        {
            Ui.Heading("Cosmetic crates");
            Ui.BeginRow();
            // Rarities are passed as 0 to 3, in the same order as the labels.
            if (Ui.Button("Common", null, 0f)) DevActions.SpawnCosmeticCrate(0);
            if (Ui.Button("Uncommon", null, 0f)) DevActions.SpawnCosmeticCrate(1);
            if (Ui.Button("Rare", null, 0f)) DevActions.SpawnCosmeticCrate(2);
            if (Ui.Button("Ultra rare", null, 0f)) DevActions.SpawnCosmeticCrate(3);
            Ui.EndRow();
            Ui.Hint("Spawned at your feet. To have crates poured into the extraction with the money, use Round > Fill the extraction.");
        }

        /// <summary>Every monster slot: health where there is one, a respawn countdown where there is not.</summary>
        private void DrawMonsters()
        {
            Ui.Heading("Monster director");
            Ui.BeginRow();
            if (Ui.Button("Reset director cooldowns")) MonsterMonitor.ResetDirectorTimers();
            if (Ui.Danger("Kill all monsters")) DevActions.KillAllMonsters();
            Ui.Break();
            int rate = Hosted.Get(Plugin.SpawnRateMultiplier);
            // The slider runs from 1 to 50 and is rounded to a whole number; the hosted value is
            // set only when it changes.
            int nr = Mathf.RoundToInt(Ui.Slider(Loc.F("Respawn speed {0}×", rate), rate, 1, 50, 140f));
            if (nr != rate) Hosted.Set(Plugin.SpawnRateMultiplier, nr);
            Ui.EndRow();
            Ui.Hint("Monsters coming back instantly is the director's lingering penalty, not the spawn rate. Its cooldown multiplier decays to zero the longer you stay. Reset it to get the long waits back.");

            var rows = MonsterMonitor.Rows;
            Ui.Heading(Loc.F("Monster slots ({0})", rows.Count));
            if (rows.Count == 0) { Ui.Hint("No monster slots yet. Enter a level."); return; }

            foreach (var row in rows)
            {
                // Rows whose parent object has gone are skipped.
                if (row.Parent == null) continue;
                Ui.BeginRow();
                Ui.Text((row.Alive ? "<color=#8f8>●</color> " : "<color=#f88>○</color> ") + row.Name, null, 170f);
                if (row.Alive)
                {
                    // A negative health value means this monster has no health to show. Health at
                    // or below 30% of its maximum turns red, for example 30/100.
                    if (row.Health >= 0)
                    {
                        string hp = row.HealthMax > 0 && row.Health <= row.HealthMax * 0.3f
                            ? $"<color=#f66>{row.Health}/{row.HealthMax}</color>" : $"{row.Health}/{row.HealthMax}";
                        Ui.Text(hp, null, 70f);
                    }
                    else Ui.Text("<color=#888>no health</color>", null, 70f);
                    if (Ui.Danger("Kill")) MonsterMonitor.Kill(row.Parent);
                    if (Ui.Button("Bring")) MonsterMonitor.BringHere(row.Parent);
                    if (Ui.Button("Go to")) MonsterMonitor.GoTo(row.Parent);
                    if (Ui.Button("Despawn")) MonsterMonitor.ForceDespawn(row.Parent);
                }
                else
                {
                    // A slot that is not alive shows its respawn countdown and a Spawn now button
                    // instead of the per-monster actions.
                    Ui.Text(Loc.F("<color=#aaa>back in {0}s</color>", row.Countdown.ToString("0")), null, 70f);
                    if (Ui.Button("Spawn now")) MonsterMonitor.SpawnNow(row.Parent);
                }
                if (Ui.Danger("Remove")) MonsterMonitor.RemoveForGood(row.Parent);
                Ui.EndRow();
            }
        }

        private void DrawRound()
        {
            DrawRun();
            DrawMonsters();
        }

        private void DrawRun()
        {
            Ui.Heading("Round");
            Ui.BeginRow();
            if (Ui.Button("Open next extraction")) DevActions.OpenNextExtraction();
            if (Ui.Button("Complete extraction")) DevActions.CompleteExtraction();
            if (Ui.Button("Start truck / next level")) DevActions.StartTruck();
            if (Ui.Button("Save run")) DevActions.SaveRunNow();
            if (Ui.Danger("Back to lobby")) DevActions.ReturnToLobby();
            Ui.Break();
            if (Ui.Danger("Kill all monsters")) DevActions.KillAllMonsters();
            if (Ui.Button("Teleport all items to me")) DevActions.TeleportAllItems();
            // Shows a live count while doors are still being destroyed.
            int left = DevActions.DoorsPending;
            if (Ui.Danger(left > 0 ? Loc.F("Destroying doors… ({0})", left) : "Destroy all doors")) DevActions.DestroyAllDoors();
            Ui.Break();
            Ui.HostStepper("Lobby size", Plugin.MaxPlayers, 1, 20, 1);
            Ui.EndRow();
            Ui.Hint("Destroy all doors takes room, cabinet and fridge doors, everything on a hinge. Toilet lids and the truck door are left alone.");

            Ui.Heading("Fill the extraction");
            Ui.BeginRow();
            Ui.Text("Money", null, 0f);
            _fillMoney = Ui.Field(_fillMoney, 110f);
            // Text that does not parse falls back to the hosted FillMoney.
            if (Ui.Button("Fill it up")) DevActions.FillExtraction(ParseOr(_fillMoney, Hosted.Get(Plugin.FillMoney)));
            if (Ui.Button(Loc.F("Clear ({0})", DevActions.FilledCount))) DevActions.ClearFilled();
            Ui.Break();
            Ui.Text("With crates:", null, 0f);
            int kinds = 0;
            // The config stores the token "UltraRare"; only its label gets a space.
            foreach (string rarity in new[] { "Common", "Uncommon", "Rare", "UltraRare" })
            {
                bool on = FillTypeEnabled(rarity);
                if (on) kinds++;
                if (Ui.Toggle(rarity == "UltraRare" ? "Ultra rare" : rarity, on)) ToggleFillType(rarity);
            }
            Ui.EndRow();
            Ui.Hint(kinds == 0
                ? "Cash only: no crates will be spawned."
                : Loc.F("{0} crate type(s) plus the cash. Switch them all off for cash only.", kinds));

            Ui.Heading("Next map");
            Ui.BeginRow();
            string[] names = MapPicker.Names();
            // The empty option stands for Random. Ui.Pick returns null unless something new was
            // picked.
            var options = new System.Collections.Generic.List<string> { "" };
            options.AddRange(names);
            string pick = Ui.Pick("", MapPicker.Chosen ?? "", options, n => n.Length == 0 ? "Random" : n);
            if (pick != null) MapPicker.Choose(pick);
            Ui.Break();
            if (Ui.Button("Swap map now")) MapPicker.GoNow();
            if (Ui.Toggle(MapPicker.Sticky ? "Every level" : "Next level only", MapPicker.Sticky)) MapPicker.Sticky = !MapPicker.Sticky;
            Ui.EndRow();
            Ui.Hint(names.Length == 0
                ? "No levels listed yet. Start a run."
                : MapPicker.Sticky
                    ? "<color=#fc6>Every level change goes here until you set it back to Random.</color>"
                    : "Swap map now changes the map at the same point in the run. The run does not move on. Start truck does that.");
            DrawItemControl();
        }


        private void DrawItemControl()
        {
            Ui.Heading("Items");

            Ui.SubHeading("Can't be broken");
            Ui.BeginRow();
            Ui.HostToggle("Valuables", Plugin.ProtectValuables);
            Ui.HostToggle("Orbs", Plugin.ProtectOrbs);
            Ui.HostToggle("Weapons", Plugin.ProtectWeapons);
            Ui.HostToggle("Carts", Plugin.ProtectCarts);
            Ui.HostToggle("Crates", Plugin.ProtectCrates);
            Ui.Break();
            if (Ui.Button("All")) ItemControl.SetAll(true);
            if (Ui.Button("None")) ItemControl.SetAll(false);
            if (Ui.Button("Invert")) ItemControl.InvertAll();
            Ui.EndRow();

            Ui.SubHeading("Teleport a category");
            Ui.BeginRow();
            // A local function, so each category button reads and changes _tpCats directly.
            void CatPick(string label, ItemControl.Category cat)
            {
                bool on = _tpCats.Contains(cat);
                if (Ui.Toggle(label, on))
                {
                    if (on) _tpCats.Remove(cat); else _tpCats.Add(cat);
                }
            }
            CatPick("Valuables", ItemControl.Category.Valuable);
            CatPick("Orbs", ItemControl.Category.Orb);
            CatPick("Weapons", ItemControl.Category.Weapon);
            CatPick("Carts", ItemControl.Category.Cart);
            CatPick("Crates", ItemControl.Category.Crate);
            CatPick("Other", ItemControl.Category.Other);
            Ui.Break();
            Ui.Text("Send to:", null, 0f);
            if (Ui.Button("Me")) ItemControl.TeleportCategories(_tpCats, ItemControl.Destination.ToMe);
            if (Ui.Button("Cart")) ItemControl.TeleportCategories(_tpCats, ItemControl.Destination.ToCart);
            if (Ui.Button("Extraction")) ItemControl.TeleportCategories(_tpCats, ItemControl.Destination.ToExtraction);
            if (Ui.Button("Scatter")) ItemControl.TeleportCategories(_tpCats, ItemControl.Destination.Scattered);
            if (ItemControl.Busy && Ui.Danger(Loc.F("Cancel ({0})", ItemControl.Remaining))) ItemControl.Cancel();
            Ui.Break();
            Ui.HostStepper("Batch", Plugin.ItemTeleportBatch, 1, 50, 1);
            float iv = Hosted.Get(Plugin.ItemTeleportInterval);
            float niv = Ui.Slider(Loc.F("every {0}s", iv.ToString("0.00")), iv, 0.02f, 1f, 110f);
            // The interval runs from 0.02 to 1 s and is stored rounded to 0.01.
            if (!Mathf.Approximately(niv, iv)) Hosted.Set(Plugin.ItemTeleportInterval, Mathf.Round(niv * 100f) / 100f);
            Ui.EndRow();
            if (_tpCats.Count == 0) Ui.Hint("Pick one or more categories, then where to send them.");

            Ui.SubHeading("Charging station");
            Ui.BeginRow();
            Ui.HostToggle("Infinite charge", Plugin.InfiniteChargingStation);
            Ui.HostToggle(Loc.F("Heals {0} HP/s", Hosted.Get(Plugin.ChargingStationHealRate)), Plugin.ChargingStationHeals);
            Ui.EndRow();
            Ui.Hint("Healing is applied by the host, so teammates without the mod get it too.");

            Ui.SubHeading("Cart storage");
            Ui.BeginRow();
            Ui.HostToggle(Hosted.Get(Plugin.CartDimensionEnabled)
                ? Loc.F("Cart storage (banked ${0:0})", CartDimension.TotalBanked)
                : "Cart storage",
                Plugin.CartDimensionEnabled);
            Ui.EndRow();
            Ui.Hint("Carts absorb valuables like the hauler: grief-proof, but one-way. Drones and player heads are skipped.");
        }

        /// <summary>
        /// The config is a comma list compared case-insensitively after trimming. For example,
        /// "Common, Rare" enables Rare but not Uncommon.
        /// </summary>
        private static bool FillTypeEnabled(string rarity)
            => Hosted.Get(Plugin.FillCrateTypes).Split(',')
                .Any(t => string.Equals(t.Trim(), rarity, StringComparison.OrdinalIgnoreCase));

        private static void ToggleFillType(string rarity)
        {
            // Empty pieces are dropped while the list is rebuilt. For example, "Common,,Rare" with
            // Rare toggled off becomes "Common".
            var types = Hosted.Get(Plugin.FillCrateTypes).Split(',')
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .ToList();
            if (FillTypeEnabled(rarity)) types.RemoveAll(t => string.Equals(t, rarity, StringComparison.OrdinalIgnoreCase));
            else types.Add(rarity);
            Hosted.Set(Plugin.FillCrateTypes, string.Join(",", types));
        }

        private void DrawGames()
        {
            DrawArenaGames();
            DrawPartyGames();
        }

        private void DrawArenaGames()
        {
            Ui.Heading("Arena mini-games");
            // Inside an arena, only the way back to the run is offered.
            if (SemiFunc.RunIsArena())
            {
                Ui.BeginRow();
                if (Ui.Button("Back to the run", null, 0f)) MiniGames.Leave();
                Ui.EndRow();
                Ui.Hint("You're in a mini-game. Your run is waiting. Leaving returns to it instead of ending it.");
            }
            else
            {
                var levels = MiniGames.Levels();
                Ui.BeginRow();
                foreach (var level in levels)
                {
                    if (Ui.Button(MiniGames.PrettyName(level), null, 0f)) MiniGames.Play(level, false);
                }
                // Sumo is played on the first listed level that is not a race, and is hidden when
                // there is none.
                var arena = levels.FirstOrDefault(l => !MiniGames.IsRace(l));
                if (arena != null && Ui.Button("Sumo", null, 0f)) MiniGames.Play(arena, true);
                Ui.EndRow();

                if (levels.Count == 0)
                {
                    Ui.Hint("No arenas listed yet. Start a run.");
                }
                else
                {
                    Ui.BeginRow();
                    Ui.HostPick("Afterwards", Plugin.MiniGameReturn, new[] { Loc.N("Shop"), Loc.N("Lobby") }, null);
                    Ui.Break();
                    // The label turns "BattleRoyale" into readable text; other choices are shown
                    // as they are.
                    string endgame = Ui.Pick("On a lost run", Hosted.Get(Plugin.EndgameChoice), MiniGames.EndgameChoices,
                        c => c == "BattleRoyale" ? Loc.N("Battle royale") : c);
                    if (endgame != null) MiniGames.SetEndgameChoice(endgame);
                    Ui.EndRow();
                    if (Hosted.Get(Plugin.EndgameChoice) == "Random")
                        Ui.Hint(Loc.F("A lost run picks at random from: {0}", Hosted.Get(Plugin.EndgamePool)));
                }
            }

            Ui.SubHeading("Extra lives");
            Ui.BeginRow();
            Ui.HostStepper("Sumo", Plugin.SumoExtraLives, 0, 20, 1, "off");
            Ui.HostStepper("Battle royale", Plugin.BrawlExtraLives, 0, 20, 1, "off");
            Ui.EndRow();
            Ui.Hint(Loc.F("A player with a life left comes back {0}s later, {1}m above the platform. Races and the end-of-run games never respawn anyone.",
                Hosted.Get(Plugin.ArenaRespawnDelay).ToString("0.#"), Hosted.Get(Plugin.ArenaRespawnHeight).ToString("0")));

            // Lives are listed only inside an arena that allows extra lives.
            if (SemiFunc.RunIsArena() && ArenaRules.Allowance() > 0)
            {
                Ui.BeginRow();
                Ui.Text("Lives left:", null, 0f);
                foreach (var p in Players())
                {
                    int lives = ArenaRules.LivesLeft(p);
                    // A negative count means the player is not tracked and is left out.
                    if (lives < 0) continue;
                    Ui.Text(lives > 0
                        ? $"<color=#8f8>{SemiFunc.PlayerGetName(p)} {lives}</color>"
                        : Loc.F("<color=#f88>{0} out</color>", SemiFunc.PlayerGetName(p)), null, 0f);
                }
                Ui.EndRow();
            }
        }

        private void DrawPartyGames()
        {
            Ui.Heading("Party games");
            // Without the bridge, the section is just a hint.
            if (!SeekBridge.Present)
            {
                Ui.Hint("Install SoloSeek for hide and seek, tag and freeze tag.");
                return;
            }

            Ui.BeginRow();
            if (Ui.Toggle(SeekBridge.Enabled ? "Party games: ON" : "Party games: OFF", SeekBridge.Enabled, 0f))
                SeekBridge.Enabled = !SeekBridge.Enabled;
            if (SeekBridge.Enabled)
            {
                // The same slot is a red Stop while a round runs and a Start otherwise.
                if (SeekBridge.RoundRunning ? Ui.Danger("Stop round", 0f) : Ui.Button("Start round", null, 0f))
                {
                    if (SeekBridge.RoundRunning) SeekBridge.StopRound();
                    else SeekBridge.StartRound();
                }
                if (Ui.Button("Next map", null, 0f)) SeekBridge.NextLevel();
            }
            Ui.EndRow();
            if (!SeekBridge.Enabled) return;

            string tally = SeekBridge.Tally;
            Ui.Line("<color=#8f8>" + SeekBridge.Phase + "</color>  " + Loc.T(SeekBridge.Headline)
                + (string.IsNullOrEmpty(tally) ? "" : "   <color=#aaa>" + tally + "</color>"));

            if (SeekBridge.HasModes)
            {
                Ui.SubHeading("Game");
                Ui.BeginRow();
                string current = SeekBridge.Mode;
                foreach (var (mode, label) in new[]
                {
                    ("HideAndSeek", Loc.N("Hide & seek")),
                    ("Tag", Loc.N("Tag")),
                    ("FreezeTag", Loc.N("Freeze tag")),
                })
                {
                    bool on = current == mode;
                    if (Ui.Toggle(label, on, 0f) && !on)
                    {
                        // Steps through the modes until the wanted one is active, at most 8 times,
                        // so a mode that never comes up cannot loop forever.
                        for (int i = 0; i < 8 && SeekBridge.Mode != mode; i++) SeekBridge.CycleMode();
                    }
                }
                Ui.EndRow();
                Ui.Hint(SeekBridge.Mode == "HideAndSeek"
                    ? "Hiders scatter, seekers hunt them."
                    : SeekBridge.Mode == "Tag"
                        ? "Whoever is hit becomes it, and whoever hit them stops being it. Hand out the guns yourself: this spawns none."
                        : "Whoever is hit is held where they stand until a team mate grabs the handle on their back or knocks them over.");
            }

            Ui.SubHeading("Rules");
            Ui.BeginRow();
            if (SeekBridge.Mode == "HideAndSeek")
            {
                if (Ui.Button(SeekBridge.ConvertCaught ? "Caught: becomes a seeker" : "Caught: out for the round", null, 0f))
                    SeekBridge.ConvertCaught = !SeekBridge.ConvertCaught;
                // Each rule control appears only when the bridge reports that setting exists.
                if (SeekBridge.Has("SeekCatchMode"))
                {
                    string catchMode = SeekBridge.GetString("SeekCatchMode", "Grab");
                    Ui.Break();
                    string pickedCatch = Ui.Pick("Catch by", catchMode, new[] { "Grab", "Shoot" },
                        m => m == "Shoot" ? Loc.N("shotgun") : Loc.N("grabbing"));
                    if (pickedCatch != null) SeekBridge.SetString("SeekCatchMode", pickedCatch);
                    if (catchMode == "Shoot" && SeekBridge.Has("SeekersGetShotguns"))
                    {
                        bool guns = SeekBridge.GetBool("SeekersGetShotguns", false);
                        if (Ui.Toggle("Hand out guns", guns, 0f)) SeekBridge.SetBool("SeekersGetShotguns", !guns);
                    }
                }
            }
            if (SeekBridge.Has("MarkHunters"))
            {
                bool mark = SeekBridge.GetBool("MarkHunters", false);
                if (Ui.Toggle("Mark hunters", mark, 0f)) SeekBridge.SetBool("MarkHunters", !mark);
            }
            if (SeekBridge.Has("TruckHold"))
            {
                string hold = SeekBridge.GetString("TruckHold", "BetweenRounds");
                Ui.Break();
                string pickedHold = Ui.Pick("Hold in truck", hold, new[] { "BetweenRounds", "Always", "Off" },
                    m => m == "BetweenRounds" ? Loc.N("between rounds") : m == "Always" ? Loc.N("always") : Loc.N("never"));
                if (pickedHold != null) SeekBridge.SetString("TruckHold", pickedHold);
            }
            if (SeekBridge.Has("RestoreUpgrades"))
            {
                bool restore = SeekBridge.GetBool("RestoreUpgrades", false);
                if (Ui.Toggle(restore ? "Give upgrades back after" : "Keep round upgrades", restore, 0f))
                    SeekBridge.SetBool("RestoreUpgrades", !restore);
            }
            Ui.EndRow();
            Ui.Hint("Hunters are tinted red on every screen running SoloSeek. A player without it sees them normally. The game gives a host no way to recolour somebody else's model. The map for the next round is chosen on Round > Next map.");

            // During a round the roles are shown instead of hunter picking, which returns early.
            if (SeekBridge.RoundRunning)
            {
                Ui.SubHeading("Who's who");
                Ui.BeginRow();
                foreach (var p in Players())
                {
                    string role = SeekBridge.RoleOf(SemiFunc.PlayerGetSteamID(p));
                    string colour = role == "Seeker" ? "#f88" : role == "Out" ? "#888" : "#8f8";
                    Ui.Text("<color=" + colour + ">" + SemiFunc.PlayerGetName(p) + " (" + role + ")</color>", null, 0f);
                }
                Ui.EndRow();
                return;
            }

            Ui.SubHeading("Hunters");
            Ui.BeginRow();
            foreach (var p in Players())
            {
                string steamId = SemiFunc.PlayerGetSteamID(p);
                bool picked = SeekBridge.IsHunterPicked(steamId);
                if (Ui.Toggle(SemiFunc.PlayerGetName(p), picked, 0f)) SeekBridge.ToggleHunter(steamId);
            }
            if (Ui.Button("Clear", null, 0f)) SeekBridge.ClearHunters();
            Ui.Break();
            int seekers = SeekBridge.SeekerCount;
            // The random draw runs from 0 to 19 seekers, where 0 shows as "off".
            int nextSeekers = Ui.Stepper("Random draw", seekers, 0, 19, 1, "off");
            if (nextSeekers != seekers) SeekBridge.SeekerCount = nextSeekers;
            Ui.EndRow();
            Ui.Hint(seekers == 0
                ? "Click names to pick the hunters. Pick nobody and the random draw chooses. Set it above 0 to use it."
                : Loc.F("Click names to pick the hunters. Pick nobody and the random draw chooses {0}.", seekers));
        }
    }
}
