/*
 * Runs the in-game menu window and the mod's per-frame work as a MonoBehaviour. Update registers
 * the scheduled jobs once, spots level changes, handles the menu key and the hotkeys, holds game
 * input while the menu is open, then runs due scheduled work. OnGUI draws only while _menuOpen is
 * set: it places the window from config, draws it through DrawWindow, and writes moves back.
 * DrawWindow stacks the tab bar, the quick row, any tab header, a scroll region keyed by tab and
 * view, and the footer, sizing the region from layout-pass measurements. Without Relay.MenuFull,
 * only Players, Me and Settings draw their content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using BepInEx;
using BepInEx.Configuration;
using Steamworks;

namespace LanviVan
{
    // -----------------------------------------------------------------------------
    //  THE MENU
    //
    //  A host menu, and a smaller view for guests: their own flight, noclip and
    //  looks, the player list, settings, and whatever the host lets them do.
    // -----------------------------------------------------------------------------
    internal partial class LanviVanRuntime : MonoBehaviour
    {
        /// <summary>
        /// Tab values must stay in the same order as TabNames, because DrawTabBar casts each name's
        /// index to a Tab.
        /// </summary>
        private enum Tab { Players, Spawn, Round, Games, Me, Rules, Settings }
        private static readonly string[] TabNames =
            { "Players", "Spawn", "Round", "Games", "Me", "Rules", "Settings" };

        // The tabs worth reading without the full menu. The rest change the lobby,
        // which only the host can do.
        private static bool GuestTab(Tab t) =>
            t == Tab.Players || t == Tab.Settings || t == Tab.Me;

        /// <summary>
        /// Scroll positions per region key, such as "Players/full" or "Settings/2".
        /// </summary>
        private readonly Dictionary<string, Vector2> _scrolls = new();
        /// <summary>
        /// The measured top of each region's body, used to size its scroll view.
        /// </summary>
        private readonly Dictionary<string, float> _bodyTop = new();
        private string _upgGive = "1";     // how many levels "+" and "Give" give — typed, not a stepper
        /// <summary>
        /// Static, so a fault that was logged once stays quiet for the rest of the session. Each
        /// entry is the region key joined to the stack trace, or to the message when there is no
        /// trace.
        /// </summary>
        private static readonly HashSet<string> _reportedDrawFaults = new HashSet<string>();

        // -----------------------------------------------------------------
        //  PLAYERS
        // -----------------------------------------------------------------
        private readonly HashSet<string> _collapsed = new();
        /// <summary>
        /// Stored values offered by the Revive at picker.
        /// </summary>
        private static readonly string[] ReviveSpots = { "InPlace", "Truck", "Extraction", "Cart", "Me" };

        // -----------------------------------------------------------------
        //  SETTINGS
        // -----------------------------------------------------------------

        // The config editor — advanced settings and other mods' config
        private string _cfgSearch = "";
        /// <summary>
        /// GUIDs of the plugins folded in the config editor.
        /// </summary>
        private readonly HashSet<string> _cfgCollapsed = new();
        /// <summary>
        /// Text being edited per config entry, keyed guid|section|key and kept until Reset removes
        /// it.
        /// </summary>
        private readonly Dictionary<string, string> _editBuffers = new();

        // -----------------------------------------------------------------
        //  SPAWN
        // -----------------------------------------------------------------
        private static readonly string[] SpawnKinds = { "All", "Enemies", "Items", "Valuables", "Cosmetic crates" };

        private string _search = "";
        /// <summary>
        /// Filtered spawn entries for the current kind and search.
        /// </summary>
        private List<SpawnCatalog.Entry> _cache = new();
        /// <summary>
        /// The kind|search pair that _cache was built for; null until the first build.
        /// </summary>
        private string _cacheKey;

        // -----------------------------------------------------------------
        //  WINDOW
        // -----------------------------------------------------------------

        private const int WindowId = 327940;

        /// <summary>
        /// Starts at Players, the first Tab value.
        /// </summary>
        private LanviVanRuntime.Tab _tab;
        /// <summary>
        /// The window rectangle. PlaceWindow sets its size from config and takes its position from
        /// config only until _placed is set. GUILayout.Window hands back the dragged position.
        /// </summary>
        private Rect _win;
        /// <summary>
        /// The instance's open state. MenuOpen mirrors it for static readers.
        /// </summary>
        private bool _menuOpen;
        internal static bool MenuOpen;
        /// <summary>
        /// True from a mouse-down on the grip until a mouse-up.
        /// </summary>
        private bool _resizing;
        /// <summary>
        /// The earliest unscaled time at which CommitWindow may write the position again.
        /// </summary>
        private float _nextCommit;
        // Set once the position has been read from config; after that the window's own
        // position is kept, so a drag is not undone between commits.
        private bool _placed;
        // The footer's height, and the bottom of the body it sits under — for sizing
        // the body from measurements rather than from a number.
        private float _footerHeight;
        /// <summary>
        /// The bottom of the body's scroll view from the last layout pass. DrawFooter measures its
        /// own height from it.
        /// </summary>
        private float _bodyBottom;

        /// <summary>
        /// The menu key's state in the previous Update, for edge detection.
        /// </summary>
        private bool _keyWasDown;
        private bool _moveWhileOpen;        // run around while the menu is up
        /// <summary>
        /// Static mirror of _moveWhileOpen.
        /// </summary>
        internal static bool MovementWhileOpen;

        // -----------------------------------------------------------------
        //  ME — UPGRADES, CASH AND LEVEL
        // -----------------------------------------------------------------
        private int _upgIdx;
        /// <summary>
        /// Text fields on the Me tab, filled from config once by SeedFields.
        /// </summary>
        private string _upgAmt;
        private string _cashAmt;
        private string _lvlAmt;
        /// <summary>
        /// Set after the first fill, so the fields keep what the user types.
        /// </summary>
        private bool _seeded;
        /// <summary>
        /// Stored values for the Eyes picker.
        /// </summary>
        private static readonly string[] EyeStates = { "None", "Red", "Green", "Love", "CeilingEye", "Inverted" };

        // -----------------------------------------------------------------
        //  ROUND
        // -----------------------------------------------------------------
        private string _fillMoney = "50000";          // typed — no cap, and typing big numbers is tedious on a stepper

        // -----------------------------------------------------------------
        //  ITEM CONTROL
        // -----------------------------------------------------------------
        private readonly HashSet<ItemControl.Category> _tpCats = new();

        // -----------------------------------------------------------------
        //  MODS
        // -----------------------------------------------------------------
        private List<ModToggle.ModEntry> _mods;

        // Settings has three views: the menu's own look, which mods load, and
        // every config option.
        private int _settingsView;
        /// <summary>
        /// When false, the config editor lists only plugins whose GUID contains "solo.repo".
        /// </summary>
        private bool _cfgAllMods;
        /// <summary>
        /// Indices into SpawnKinds, held by _spawnKind.
        /// </summary>
        private const int KindAll = 0;
        private const int KindEnemies = 1;
        private const int KindItems = 2;
        private const int KindValuables = 3;
        private const int KindCrates = 4;
        private int _spawnKind;
        /// <summary>
        /// Names for _settingsView 0, 1 and 2.
        /// </summary>
        private static readonly string[] SettingsViews = { "Menu", "Mods", "All settings" };

        // -----------------------------------------------------------------
        //  HOTKEYS AND INPUT
        // -----------------------------------------------------------------
        private readonly Dictionary<Key, bool> _hotkeyWas = new();
        /// <summary>
        /// Every Key value, used by CaptureRebind to scan the keyboard.
        /// </summary>
        private static readonly Key[] _allKeys = (Key[])Enum.GetValues(typeof(Key));
        /// <summary>
        /// The config entry waiting for a new key, or null when no rebind is pending.
        /// </summary>
        private ConfigEntryBase _rebinding;
        /// <summary>
        /// An empty allow-list: no controls get through while the menu is open.
        /// </summary>
        private static readonly List<InputKey> _nothingAllowed = new List<InputKey>();
        /// <summary>
        /// Lets only movement through, used when walking is on.
        /// </summary>
        private static readonly List<InputKey> _movementOnly = new List<InputKey> { InputKey.Movement };

        // -----------------------------------------------------------------
        //  LEVEL CHANGES AND MAP UPGRADES
        // -----------------------------------------------------------------
        private RoundDirector _lastRound;
        /// <summary>
        /// Set once map upgrades are scheduled for the current level, and cleared when the round
        /// changes.
        /// </summary>
        private bool _mapUpgradesDone;
        /// <summary>
        /// Static, so Register runs only once even if the component is created again.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Named actions run once through Scheduler.RunOnce each time RoundDirector.instance
        /// changes, in this order. ExcuseEveryone is called with 10.
        /// </summary>
        private static readonly (string, Action)[] LevelChanged =
        {
            ("SceneScan.Clear", SceneScan.Clear),
            ("ClownExtraction.Reset", ClownExtraction.Reset),
            ("CartDimension.Reset", CartDimension.Reset),
            ("MapUpgrades.ResetItemCache", MapUpgrades.ResetItemCache),
            ("AntiCheat.ResetTracking", AntiCheat.ResetTracking),
            ("AntiCheat.ExcuseEveryone", () => AntiCheat.ExcuseEveryone(10f)),
            ("Banishment.OnLevelChanged", Banishment.OnLevelChanged),
        };

        /// <summary>
        /// Named actions in the same (name, action) form as LevelChanged.
        /// </summary>
        private static readonly (string, Action)[] LateTicks =
        {
            ("Cosmetics.LateTick", Cosmetics.LateTick),
            ("SpinModes.ApplyLocalVisual", SpinModes.ApplyLocalVisual),
        };

        /// <summary>
        /// Reads MapUpgradesCount straight from config when it runs, whereas the Rules button reads
        /// it through Hosted.Get.
        /// </summary>
        private static readonly Action SpawnMapUpgrades = () => MapUpgrades.SpawnForLevel(Plugin.MapUpgradesCount.Value);

        /// <summary>
        /// The performance overlay and the voice warning are drawn on every GUI event, open or
        /// closed; everything else only while the menu is open. The skin and matrix are saved and
        /// restored in finally, so later GUI code sees them unchanged even if drawing throws.
        /// </summary>
        private void OnGUI()
        {
            PerfMonitor.DrawOverlay();
            VoiceMonitor.DrawWarning();
            if (!_menuOpen) return;

            // Settle the catalog while the menu is on screen, in case attach missed.
            // Spawning alone wants it, so it is not done for anyone else.
            if (Relay.MenuFull) SpawnCatalog.EnsureBuilt();
            // Fills the Me fields from config on the first open only.
            SeedFields();

            var saved = GUI.skin;
            var savedMatrix = GUI.matrix;
            try
            {
                // If the custom skin failed to build, the default skin is left alone.
                if (MenuSkin.Skin != null) GUI.skin = MenuSkin.Skin;
                // The window is drawn with the identity matrix, whatever matrix was in place
                // before.
                GUI.matrix = Matrix4x4.identity;


                // Re-clamps the window on every call, so a position saved on a larger
                // screen is pulled back onto this one.
                PlaceWindow();

                // GUILayout.Window returns the rectangle after any drag during this event. The
                // width and height options hold it to _win's size, so the content cannot resize
                // it.
                _win = GUILayout.Window(
                    WindowId, _win, DrawWindow,
                    "LANVIVAN  v1.2.1  ·  " + SoloShared.Loc.Language,
                    GUILayout.Width(_win.width), GUILayout.Height(_win.height));

                // Runs after every window call so that a drag reaches the config; CommitWindow
                // throttles the writes.
                CommitWindow();
            }
            finally
            {
                GUI.skin = saved;
                GUI.matrix = savedMatrix;
                // Ui is reset after the window as well as inside it.
                Ui.Reset();
            }
        }

        /// <summary>
        /// Sizes and positions the window against the usable screen plus the reach settings. The
        /// minimums shrink on a tiny screen: with 250 px of width, the minimum width becomes 242.
        /// Max keeps each clamp's upper bound from falling below its lower bound.
        /// </summary>
        void PlaceWindow()
        {
            // The screen's usable area arrives a moment after it first does,
            // and clamping against the wrong one is how a window lands off it.
            MenuMetrics.LogIfChanged();
            float width = MenuMetrics.UsableWidth + Plugin.MenuOverscanX.Value;
            float height = MenuMetrics.UsableHeight + Plugin.MenuOverscanY.Value;

            float minW = Mathf.Min(Ui.U(300f), width - 8f);
            float minH = Mathf.Min(Ui.U(220f), height - 8f);
            // For example, with 1920 px usable, a MenuWidth of 8000 gives 1912. A saved x of 1500
            // with an 800 px window is pulled back to 1120, the furthest right that stays on
            // screen.
            _win.width = Mathf.Clamp(Plugin.MenuWidth.Value, minW, Mathf.Max(minW, width - 8f));
            _win.height = Mathf.Clamp(Plugin.MenuHeight.Value, minH, Mathf.Max(minH, height - 8f));
            // Before the first placement the saved position is used; after that, each pass only
            // re-clamps the current one.
            _win.x = Mathf.Clamp(_placed ? _win.x : Plugin.MenuX.Value, 0f, Mathf.Max(0f, width - _win.width));
            _win.y = Mathf.Clamp(_placed ? _win.y : Plugin.MenuY.Value, 0f, Mathf.Max(0f, height - _win.height));
            _placed = true;
        }

        /// <summary>
        /// Writes the window's position to config at most once per half second. _nextCommit moves
        /// only when a write happens, so the first move after a quiet spell is written at once and
        /// later moves wait out the 0.5 s.
        /// </summary>
        void CommitWindow()
        {
            if (Time.unscaledTime < _nextCommit) return;
            if (!Mathf.Approximately(_win.x, Plugin.MenuX.Value) ||
                !Mathf.Approximately(_win.y, Plugin.MenuY.Value))
            {
                _nextCommit = Time.unscaledTime + 0.5f;
                Plugin.MenuX.Value = _win.x;
                Plugin.MenuY.Value = _win.y;
            }
        }

        /// <summary>
        /// The window callback, run for each GUI event. The tab bar, the quick row and any tab
        /// header are drawn above the scroll region so they stay fixed; the body then scrolls, and
        /// the footer follows it.
        /// </summary>
        void DrawWindow(int id)
        {
            try
            {
                // Widgets are laid out to the window's width less its horizontal padding.
                Ui.SetWidth(_win.width - GUI.skin.window.padding.horizontal);
                DrawTabBar();
                DrawQuickRow();

                // Every region keeps its own scroll position, keyed by tab and view.
                bool full = Relay.MenuFull;
                // The tab name starts the region key. Spawn, Players and Settings append their
                // view key, so "Spawn/1" and "Spawn/2" scroll separately.
                string regionKey = _tab.ToString();
                Action region;
                switch (_tab)
                {
                    case LanviVanRuntime.Tab.Spawn:
                        DrawSpawnHeader();
                        regionKey += SpawnKey;
                        region = DrawSpawnBody;
                        break;
                    case LanviVanRuntime.Tab.Players:
                        DrawPlayersHeader();
                        regionKey += PlayersKey;
                        region = DrawPlayersBody;
                        break;
                    case LanviVanRuntime.Tab.Round: region = DrawRound; break;
                    case LanviVanRuntime.Tab.Games: region = DrawGames; break;
                    case LanviVanRuntime.Tab.Me: region = DrawMe; break;
                    case LanviVanRuntime.Tab.Rules: region = DrawRules; break;
                    default:
                        DrawSettingsHeader();
                        regionKey += SettingsKey;
                        region = DrawSettingsBody;
                        break;
                }

                // DrawTabBar has already moved a guest off the host-only tabs; this applies the
                // same rule to the body itself.
                if (!full && !GuestTab(_tab)) region = DrawHostOnlyTab;

                DrawBody(regionKey, region);
                // The footer comes after the body, so its height can be measured from _bodyBottom.
                DrawFooter();
            }
            finally { Ui.Reset(); }

            // The grip is drawn after the body, so it sits above the content.
            DrawResizeGrip();
            // Only the title strip, as tall as the window's top padding, drags the window. It is
            // called last, so controls drawn earlier get the mouse first.
            GUI.DragWindow(new Rect(0f, 0f, _win.width, GUI.skin.window.padding.top));
        }

        /// <summary>
        /// Draws only the tab buttons the user is allowed, after moving a guest off any host-only
        /// tab.
        /// </summary>
        void DrawTabBar()
        {
            bool full = Relay.MenuFull;
            if (!full && !GuestTab(_tab)) _tab = LanviVanRuntime.Tab.Players;

            // Open a little below the titlebar.
            GUILayout.Space(MenuSkin.TitleGap);
            Ui.BeginRow();
            for (int i = 0; i < TabNames.Length; i++)
            {
                var tab = (Tab)i;
                if (!full && !GuestTab(tab)) continue;
                // A click on the current tab does nothing; a click on another tab switches _tab.
                if (Ui.Toggle(TabNames[i], tab == _tab, 64f) && tab != _tab) _tab = tab;
            }
            Ui.EndRow();
        }

        /// <summary>
        /// The fixed row under the tabs: host actions when the full menu is available, then the
        /// local player's flight and noclip.
        /// </summary>
        void DrawQuickRow()
        {
            var me = PlayerAvatar.instance;

            Ui.BeginRow();

            // Host quick actions.
            if (Relay.MenuFull)
            {
                // The request asks for the opposite of the current godmode state.
                if (me != null && Ui.Toggle("God (me)", DevActions.IsPlayerGod(me), 0f))
                    Moderation.Request(DevActions.IsPlayerGod(me) ? Moderation.Act.GodOff : Moderation.Act.GodOn, me);
                if (Ui.Button("Heal all", null, 0f)) DevActions.HealEveryone();
                if (Ui.Button("Revive all", null, 0f)) DevActions.Revive();
                if (Ui.Button("Bring all", null, 0f)) DevActions.BringAllToMe();
                if (Ui.Danger("Kill monsters", 0f)) DevActions.KillAllMonsters();
            }

            // Your own avatar always carries these, hosting or not.
            if (me != null)
            {
                // These need an avatar, so before one exists the row holds only the host buttons,
                // or nothing.
                if (Ui.Toggle("Fly", FlightController.HasFlight(me), 0f))
                    FlightController.ToggleSelfFlight();
                if (Ui.Toggle("Noclip", FlightController.HasNoclip(me), 0f))
                    FlightController.ToggleSelfNoclip();
            }

            Ui.EndRow();
        }

        /// <summary>
        /// One tab's content. Every tab scrolls: the window keeps its own height,
        /// and the list does the fitting.
        /// </summary>
        void DrawBody(string key, System.Action body)
        {
            // Where the body starts is measured on the layout pass, per region.
            bool layout = UnityEngine.Event.current.type == UnityEngine.EventType.Layout;
            // On the layout pass, the last rect is the bottom of whatever was drawn above the
            // body. It is stored only when it moves by 2 px or more, so small layout jitter does
            // not resize the list.
            if (layout)
            {
                float top = UnityEngine.GUILayoutUtility.GetLastRect().yMax;
                if (!_bodyTop.TryGetValue(key, out float had) || System.Math.Abs(had - top) >= 2f) _bodyTop[key] = top;
            }
            // Until measured, the body's top defaults to U(80) and the footer's height to U(34).
            float bodyTop = _bodyTop.TryGetValue(key, out var t) ? t : Ui.U(80f);
            // For a 700 px window with the body starting at 120, a 40 px footer, 6 px of bottom
            // padding and U(2) at 2, the list gets 532 px. It never gets less than U(80).
            float footer = _footerHeight > 0f ? _footerHeight : Ui.U(34f);

            // The list gets whatever height is left between the header and the footer.
            float maxHeight = Mathf.Max(Ui.U(80f), _win.height - bodyTop - footer - GUI.skin.window.padding.bottom - Ui.U(2f));

            // A region seen for the first time starts at scroll position zero.
            _scrolls.TryGetValue(key, out var pos);
            float width = Ui.Width;
            // The vertical bar is always shown and the horizontal one never, so the inner width
            // can always subtract the bar's width.
            _scrolls[key] = GUILayout.BeginScrollView(pos, false, true, GUIStyle.none, GUI.skin.verticalScrollbar,
                GUI.skin.scrollView, GUILayout.Width(width), GUILayout.Height(maxHeight));
            // Inner widgets get the view's width less its padding, the scrollbar and its margin,
            // and a further U(6).
            Ui.SetWidth(width - GUI.skin.scrollView.padding.horizontal - GUI.skin.verticalScrollbar.fixedWidth
                                 - GUI.skin.verticalScrollbar.margin.horizontal - Ui.U(6f));
            // The EndRow closes a row a tab may leave open at its end.
            try { body(); Ui.EndRow(); }
            catch (Exception e)
            {
                // A fault in one tab is a tab going blank — it must never take the
                // window's own layout loop down with it. Each distinct fault is logged once.
                Ui.Reset();
                Ui.BeginRow();
                Ui.Text("<color=#f88>This tab hit a problem and stopped drawing. The log has it.</color>");
                Ui.EndRow();
                // HashSet.Add returns false for a fault seen before, so only a new pairing of
                // region and trace is logged.
                if (_reportedDrawFaults.Add(key + "|" + (e.StackTrace ?? e.Message)))
                    Plugin.Log.LogError(
                        "[LanviVan] Drawing the " + key + " tab threw " + e.GetType().Name + ": " +
                        string.Format("{0} (further repeats stay quiet)\n{1}", e.Message, e));
            }
            finally
            {
                // The scroll view is closed even when the tab stopped drawing partway.
                GUILayout.EndScrollView();
                // The outer width is restored for the footer.
                Ui.SetWidth(width);

                // On the layout pass, the scroll view's bottom is recorded for DrawFooter.
                if (layout) _bodyBottom = UnityEngine.GUILayoutUtility.GetLastRect().yMax;
            }
        }

        /// <summary>
        /// The footer: the user's standing, the walk switch, text size and the close key.
        /// </summary>
        void DrawFooter()
        {
            Ui.BeginRow();
            // Host wins over every guest state, and a guest with Access shows as Access even if
            // also a moderator.
            Ui.Text(SemiFunc.IsMasterClientOrSingleplayer()
                ? "<color=#8f8>● Host</color>"
                : Relay.Mirroring ? "<color=#8f8>● Guest · Access</color>"
                : Moderation.CanModerate ? "<color=#fd6>● Guest · Moderator</color>"
                : "<color=#f88>● Guest</color>");

            // The instance flag drives HoldInputForMenu; the static mirror is there for other
            // readers.
            if (Ui.Toggle(_moveWhileOpen ? "Walk: ON" : "Walk: OFF", _moveWhileOpen, 0f))
            {
                _moveWhileOpen = !_moveWhileOpen;
                MovementWhileOpen = _moveWhileOpen;
            }

            // The size of the text, editable from anywhere in the menu.
            if (Ui.Button("A−", null, 30f)) StepScale(-0.1f);
            // The current scale, to one decimal.
            Ui.Text(string.Format("{0:0.0}×", MenuSkin.Scale), MenuSkin.Value);
            if (Ui.Button("A+", null, 30f)) StepScale(+0.1f);

            Ui.Text(SoloShared.Loc.F("<color=#9aa0aa>{0} closes</color>", Plugin.MenuKey.Value));
            Ui.EndRow();

            // The footer's height, measured from the bottom of the body on the layout pass.
            if (UnityEngine.Event.current.type == UnityEngine.EventType.Layout && _bodyBottom > 0f)
            {
                // The footer's height is its bottom minus the body's bottom, so 612 − 578 gives
                // 34. As with the body's top, it is replaced only on a change of 2 px or more.
                float now = UnityEngine.GUILayoutUtility.GetLastRect().yMax - _bodyBottom;
                if (now > 0f && System.Math.Abs(now - _footerHeight) >= 2f) _footerHeight = now;
            }
        }

        /// <summary>
        /// The result is rounded to tenths, then held between 0.75 and 3. So 2.97 + 0.1 gives 3.1,
        /// clamped to 3, and 0.8 − 0.1 gives 0.7, clamped to 0.75.
        /// </summary>
        static void StepScale(float by)
        {
            float s = Mathf.Round((MenuSkin.Scale + by) * 10f) / 10f;   // 0.1 steps — exact, so repeated +/- cannot drift
            Plugin.MenuScale.Value = Mathf.Clamp(s, 0.75f, 3f);
        }

        /// <summary>
        /// The grip is a U(16) square in the window's bottom-right corner, in window coordinates.
        /// </summary>
        void DrawResizeGrip()
        {
            float g = Ui.U(16f);                            // the grip and its drag hit area
            var r = new Rect(_win.width - g - 2f, _win.height - g - 2f, g, g);
            GUI.Label(r, "◢", MenuSkin.Hint);

            Event e = Event.current;
            // A press on the grip starts resizing and uses up the event, so DragWindow, called
            // after this, does not begin a window drag.
            if (e.type == EventType.MouseDown && r.Contains(e.mousePosition))
            {
                _resizing = true;
                e.Use();
                return;
            }
            // During a drag the mouse position is window-local, so the mouse position plus 10 px
            // becomes the new size. The upper bound subtracts the window's x or y, which keeps the
            // bottom-right edge inside the usable area; PlaceWindow applies the new size on the
            // next OnGUI.
            if (_resizing && e.type == EventType.MouseDrag)
            {
                float usableW = MenuMetrics.UsableWidth + Plugin.MenuOverscanX.Value;
                float usableH = MenuMetrics.UsableHeight + Plugin.MenuOverscanY.Value;
                Plugin.MenuWidth.Value = Mathf.Clamp(e.mousePosition.x + 10f,
                    Ui.U(300f), Mathf.Max(Ui.U(300f), usableW - 8f - _win.x));
                Plugin.MenuHeight.Value = Mathf.Clamp(e.mousePosition.y + 10f,
                    Ui.U(220f), Mathf.Max(Ui.U(220f), usableH - 8f - _win.y));
                e.Use();
                return;
            }
            // Any mouse-up seen here ends the resize.
            if (e.type == EventType.MouseUp) _resizing = false;
        }

        /// <summary>
        /// Shown in place of a tab's body when the full menu is not available.
        /// </summary>
        void DrawHostOnlyTab()
        {
            Ui.Heading("This tab runs on the host's machine");
            Ui.Hint(
                "Spawning, cheats and the monster tools change the lobby itself, and the game only lets the host do that. " +
                (Moderation.CanModerate ? "As a moderator, your tools are on the Players tab. " : "Players, Me and Settings still work for you. ") +
                "If the host gives you Access, every tab works.");
        }

        /// <summary>
        /// Returns the option after current, matched without regard to case, wrapping at the end.
        /// With { "Shop", "Lobby" }, "lobby" gives "Shop". An unknown current has index −1, so the
        /// first option comes back.
        /// </summary>
        static string NextIn(string[] options, string current)
        {
            int i = Array.FindIndex(options, o => string.Equals(o, current, StringComparison.OrdinalIgnoreCase));
            return options[(i + 1 + options.Length) % options.Length];
        }

        // A free-typed field that does not parse falls back to the given amount.
        static int ParseOr(string s, int fallback) => int.TryParse(s, out var n) ? n : fallback;

        // Money can run past an int, so it is read as a long, with commas, spaces,
        // a dollar sign and a trailing K tolerated.
        static long ParseLongOr(string s, long fallback)
        {
            // Commas, spaces, dollar signs and trailing K's are stripped before parsing, so
            // "$1,500K" reads as 1500. The K is not multiplied out, since the cash field already
            // counts in thousands. "2.5K" does not parse and gives the fallback.
            if (string.IsNullOrEmpty(s)) return fallback;
            s = s.Replace(",", "").Replace(" ", "").Replace("$", "").TrimEnd('K', 'k');
            return long.TryParse(s, out var n) ? n : fallback;
        }

        /// <summary>
        /// Returns the name in bold with a colour and a prefix. A null avatar or a missing name
        /// gets a placeholder instead.
        /// </summary>
        static string NameTag(PlayerAvatar p)
        {
            if (p == null) return "<color=#777>(gone)</color>";             // left between frames

            // SemiFunc.PlayerGetName can throw while the lobby is still assembling.
            // One bad avatar's row should be missing its own name, not killing the menu.
            string name = null;
            try { name = SemiFunc.PlayerGetName(p); } catch { }
            if (string.IsNullOrEmpty(name)) return "<color=#999>(still loading…)</color>";

            // Dead covers both disabled avatars and those with deadSet.
            bool dead = p.isDisabled || p.deadSet;
            bool mod = Moderation.IsModerator(p);
            // Precedence runs from your own avatar, to dead players, to moderators, to everyone
            // else.
            string colour = p.isLocal ? "#8cf" : dead ? "#f88" : mod ? "#fd6" : "#eee";
            string prefix = p.isLocal ? "★ " : dead ? "☠ " : mod ? "⚑ " : "";
            return "<color=" + colour + "><b>" + prefix + name + "</b></color>";
        }

        // PlayerGetAll can throw mid-load, and its results include players who are gone.
        static List<PlayerAvatar> Players()
        {
            // Null entries are skipped. An exception partway through still returns the players
            // already added.
            var list = new List<PlayerAvatar>();
            try
            {
                foreach (var p in SemiFunc.PlayerGetAll())
                    if (p != null) list.Add(p);
            }
            catch { }
            return list;
        }

        // The host's list and a guest's list are different bodies, so each keeps
        // its own scroll position.
        string PlayersKey => Relay.MenuFull ? "/full" : "/guest";

        /// <summary>
        /// DrawEveryone clamps _upgIdx before this is read in the same pass.
        /// </summary>
        string UpgradeName => SharedUpgrades.UpgradeNames[_upgIdx];

        // -----------------------------------------------------------------
        //  PLAYERS
        // -----------------------------------------------------------------

        void DrawPlayersHeader() => DrawStanding();

        /// <summary>
        /// A guest without the full menu gets the guest list. The host sees these sections from top
        /// to bottom.
        /// </summary>
        void DrawPlayersBody()
        {
            if (!Relay.MenuFull) { DrawGuestPlayers(); return; }
            DrawEveryone();
            DrawEachPlayer();
            DrawVoiceSection();
            DrawTeleports();
            DrawGuestsRunningLanviVan();
            DrawBansAndFlags();
        }

        // A person is remembered by who they are, not by the object the map gave
        // them — that object is destroyed between levels and recreated on the next
        // one, so an expanded card keyed on it would collapse itself silently.
        static string CardId(PlayerAvatar p) => SemiFunc.PlayerGetSteamID(p) ?? SemiFunc.PlayerGetName(p) ?? "";

        /// <summary>
        /// Lobby-wide actions, plus the upgrade choice and amount that the player cards below
        /// reuse.
        /// </summary>
        void DrawEveryone()
        {
            Ui.Heading("Everyone");
            Ui.BeginRow();
            if (Ui.Button("Godmode all", null, 0f)) DevActions.GodmodeEveryone(true);
            if (Ui.Button("Clear godmode", null, 0f)) DevActions.GodmodeEveryone(false);
            if (Ui.Button("Bring dead heads", null, 0f)) DevActions.BringDeadHeadsToMe();
            if (Ui.Button("Stop kill loops", null, 0f)) PlayerPunish.StopAllLoops();

            int banished = Banishment.Count;
            // Shown only while someone is banished.
            if (banished > 0)
                if (Ui.Button(SoloShared.Loc.F("Release {0} banished", banished), null, 0f))
                    Banishment.ReleaseAll();
            Ui.Break();

            Ui.HostPick("Revive at", Plugin.AutoReviveWhere, ReviveSpots);
            Ui.EndRow();

            var upgradeNames = SharedUpgrades.UpgradeNames;
            // The stored index is clamped in case the list of names has shrunk.
            _upgIdx = Mathf.Clamp(_upgIdx, 0, upgradeNames.Length - 1);

            // The amount is shared with the cards below, and is typed rather than stepped.
            Ui.BeginRow();
            var picked = Ui.Pick("Upgrade", UpgradeName, upgradeNames);
            // Pick hands back a name, which is turned back into an index.
            if (picked != null) _upgIdx = Array.IndexOf(upgradeNames, picked);
            Ui.Break();
            Ui.Text("<color=#9aa0aa>Amount</color>");
            _upgGive = Ui.Field(_upgGive, 50f);
            // The amount is parsed on each pass with 1 as the fallback: "5" gives 5, "abc" gives
            // 1.
            int amount = ParseOr(_upgGive, 1);
            if (Ui.Button("Give to all", null, 0f)) DevActions.GiveUpgradeToEveryone(UpgradeName, amount);
            if (Ui.Button("Take from all", null, 0f)) DevActions.RemoveUpgradeEveryone(UpgradeName, amount);
            if (Ui.Danger("Clear everyone's upgrades", 0f)) DevActions.ClearUpgradesEveryone();
            Ui.EndRow();
        }

        /// <summary>
        /// Each card is drawn inside its own try, and EndCard runs in finally so that a card which
        /// throws still closes.
        /// </summary>
        void DrawEachPlayer()
        {
            var players = Players();
            Ui.Heading(SoloShared.Loc.F("Players ({0})", players.Count));
            if (players.Count == 0) { Ui.Hint("Nobody here yet."); return; }

            foreach (var p in players)
            {
                Ui.BeginCard();
                try
                {
                    DrawPlayerCard(p, players);
                }
                catch (Exception e)
                {
                    // One avatar's card must not take the list down with it — the other
                    // people still in the lobby should stay controllable.
                    Ui.EndRow();
                    Ui.Text("<color=#f88>(this player's row couldn't be drawn — see the log)</color>");
                    // Card faults are keyed by stack trace, so the same fault from several players
                    // is logged only once.
                    if (_cardFaults.Add(e.StackTrace ?? e.Message))
                        Plugin.Log.LogWarning("[LanviVan] A player card threw " + e.GetType().Name + ": " + e.Message);
                }
                finally { Ui.EndCard(); }
            }
        }

        // A fault from one player's drawing is the same for every player in a lobby, so
        // only a fault not seen before is written out.
        static readonly HashSet<string> _cardFaults = new HashSet<string>();

        /// <summary>
        /// Draws one player's card. The header row always shows; the upgrade, power, punish and
        /// send-to rows show only while the card is open.
        /// </summary>
        void DrawPlayerCard(PlayerAvatar p, List<PlayerAvatar> players)
        {
            // Without a network view the avatar is not ready, so only a placeholder row is drawn.
            if (p == null || p.photonView == null)
            {
                Ui.BeginRow();
                Ui.Text("<color=#999>(a player is still loading in…)</color>");
                Ui.EndRow();
                return;
            }

            string id = CardId(p);
            // Cards start open; _collapsed lists the closed ones by CardId.
            bool open = !_collapsed.Contains(id);

            Ui.BeginRow();
            if (Ui.Button((open ? "▾ " : "▸ ") + NameTag(p), MenuSkin.ListButton, 150f))
            {
                if (open) _collapsed.Add(id); else _collapsed.Remove(id);
            }

            DrawVoice(p);
            DrawAccessButtons(p);

            bool god = DevActions.IsPlayerGod(p);
            // Players running LanviVan get real godmode; others get health top-ups.
            bool local = p.isLocal || Moderation.HasLanviVan(p);
            // The label says which kind of godmode the player has, and the request asks for the
            // opposite state.
            if (Ui.Toggle(god ? (local ? "God (real)" : "God (top-up)") : "God", god))
                Moderation.Request(god ? Moderation.Act.GodOff : Moderation.Act.GodOn, p);
            if (Ui.Button("Heal", null, 0f)) Moderation.Request(Moderation.Act.Heal, p);
            if (Ui.Button("Revive", null, 0f)) Moderation.Request(Moderation.Act.Revive, p);

            // Teleport and removal actions are not offered on your own card.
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

            if (!open) return;

            Ui.BeginRow();
            Ui.Text("<color=#9aa0aa>Upgrade</color>", null, 80f);
            string upgName = UpgradeName;
            int amt = ParseOr(_upgGive, 1);
            // The + button gives the shared amount and shows the player's current level of the
            // chosen upgrade. −1 always takes one level.
            if (Ui.Button(SoloShared.Loc.F("+{0} {1} ({2})", amt, upgName, DevActions.GetUpgradeLevel(p, upgName)), null, 0f))
                DevActions.GiveUpgrade(p, upgName, amt);
            if (Ui.Button("−1", null, 0f)) DevActions.RemoveUpgrade(p, upgName, 1);

            if (Ui.Danger("Clear all", 0f)) DevActions.ClearUpgrades(p);
            Ui.EndRow();

            // Your own avatar toggles its powers directly; anyone else's are set through the host.
            Ui.BeginRow();
            Ui.Text("<color=#9aa0aa>Powers</color>", null, 80f);
            bool flying = FlightController.HasFlight(p);
            bool noclipping = FlightController.HasNoclip(p);
            // For another player both flags are sent, with only the clicked one flipped.
            if (Ui.Toggle("Fly", flying, 0f))
            { if (p.isLocal) FlightController.ToggleSelfFlight(); else FlightController.SetForPlayer(p, !flying, noclipping); }
            if (Ui.Toggle("Noclip", noclipping, 0f))
            { if (p.isLocal) FlightController.ToggleSelfNoclip(); else FlightController.SetForPlayer(p, flying, !noclipping); }
            if (Ui.Toggle("Infinite battery", DevActions.HasInfiniteEnergy(p), 0f))
                DevActions.ToggleInfiniteItemEnergy(p);
            if (Ui.Toggle("Infinite sprint", DevActions.HasInfiniteSprint(p), 0f))
                DevActions.ToggleInfiniteSprint(p);
            // Towing is offered only for other players.
            if (!p.isLocal && Ui.Toggle("Tow", FlightController.IsTowing(p), 0f)) FlightController.ToggleTow(p);
            Ui.EndRow();

            Ui.BeginRow();
            Ui.Text("<color=#9aa0aa>Punish</color>", null, 80f);
            if (Ui.Toggle("Kill loop", PlayerPunish.IsLooping(p), 0f)) PlayerPunish.ToggleLoop(p);
            if (Ui.Toggle("Force crouch", PlayerPunish.IsForcedCrouch(p), 0f))
                PlayerPunish.ToggleForceCrouch(p);
            if (Ui.Toggle("No crouch", PlayerPunish.IsCrouchBlocked(p), 0f))
                PlayerPunish.ToggleBlockCrouch(p);
            if (Ui.Toggle("No tumble", PlayerPunish.IsTumbleBlocked(p), 0f))
                PlayerPunish.ToggleNoTumble(p);
            Ui.EndRow();

            // Every other non-null player becomes a send-to target.
            var others = players.Where(o => o != null && o != p).ToList();
            if (others.Count > 0)
            {
                Ui.BeginRow();
                Ui.Text("<color=#9aa0aa>Send to</color>", null, 80f);
                foreach (var o in others)
                {
                        if (Ui.Button("→ " + SemiFunc.PlayerGetName(o), null, 0f))
                            DevActions.TeleportPlayerToPlayer(p, o);
                }
                Ui.EndRow();
            }
        }

        // -----------------------------------------------------------------
        //  VOICE
        // -----------------------------------------------------------------

        // One meter per card.
        static void DrawVoice(PlayerAvatar p)
        {
            // The meter is drawn only when the voice monitor is on and there is a track for this
            // player.
            if (!Plugin.VoiceMonitorEnabled.Value) return;
            var t = VoiceMonitor.For(p);
            if (t == null) return;                                  // not loaded yet

            // Ten marks span twice the loud threshold.
            float full = Mathf.Max(0.05f, Plugin.VoiceLoudThreshold.Value * 2f);
            // With the loud threshold at 0.2, full is 0.4, and a current level of 0.25 gives 6.25,
            // rounded to 6 marks: "||||||....". The floor of 0.05 on full keeps the divisor above
            // zero.
            int now = Mathf.Clamp(Mathf.RoundToInt(t.Current / full * 10f), 0, 10);
            string bar = new string('|', now) + new string('.', 10 - now);

            bool hot = VoiceMonitor.IsHot(t);
            // Red when VoiceMonitor calls it hot, yellow from 60% of the threshold, green below
            // that.
            string colour = hot ? "#f66" : t.Current >= Plugin.VoiceLoudThreshold.Value * 0.6f ? "#fd6" : "#6d6";

            Ui.Text(string.Format("<color={0}>{1}</color> <color=#888>pk {2:0.00}</color>",
                colour, bar, t.Peak));
        }

        static void DrawAccessButtons(PlayerAvatar p)
        {
            // Only the host of a multiplayer game gets these, and never on their own card.
            if (!SemiFunc.IsMultiplayer()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (p == null || p.isLocal) return;

            // A Steam ID clash shows only the warning, with no access controls.
            if (Moderation.SteamIdClash(p)) { Ui.Text("<color=#f66>⚠ Steam ID clash</color>"); return; }
            if (!Moderation.HasLanviVan(p)) { Ui.Text("<color=#777>no LanviVan</color>"); return; }

            // Access and Mod are offered only to players running LanviVan.
            if (Ui.Toggle("Access", Moderation.AccessFor(p))) Moderation.ToggleAccess(p);

            // A moderator who was stood down is marked as such.
            bool mod = Moderation.IsModerator(p);
            if (Ui.Toggle(!mod && Moderation.WasModerator(p) ? "Mod (was)" : "Mod", mod)) Moderation.Toggle(p);
            // The fingerprint lets the host compare it with the code the guest is shown in
            // DrawStanding.
            Ui.Text("<color=#9aa0aa>" + Moderation.FingerprintFor(p) + "</color>");
        }

        /// <summary>
        /// The voice settings, then one meter per recently heard voice, then the latest loud
        /// incidents.
        /// </summary>
        static void DrawVoiceSection()
        {
            Ui.Heading("Voice");

            Ui.BeginRow();
            Ui.LocalToggle("Voice meter", Plugin.VoiceMonitorEnabled);
            if (Plugin.VoiceMonitorEnabled.Value)
            {
                Ui.LocalToggle("Banner when loud", Plugin.VoiceNotify);
                Ui.Break();

                float now = Plugin.VoiceLoudThreshold.Value;
                // The threshold slider runs from 0.05 to 0.6.
                float next = Ui.Slider(SoloShared.Loc.F("Loud at {0}", now.ToString("0.00")), now, 0.05f, 0.6f, 180f);
                if (Mathf.Abs(next - now) > 0.004f)
                    Plugin.VoiceLoudThreshold.Value = Mathf.Round(next * 100f) / 100f;   // snap to 0.01, so it is not logged on every pixel
                Ui.Text("<color=#9aa0aa>higher = less sensitive</color>");
            }
            Ui.EndRow();

            if (!Plugin.VoiceMonitorEnabled.Value) return;

            float flag = Plugin.VoiceLoudThreshold.Value;
            var fresh = VoiceMonitor.Tracks;
            foreach (var t in fresh)
            {
                if (Time.unscaledTime - t.LastSeen > 5f) continue;  // only voices heard in the last 5s

                // Ten marks span twice the loud threshold.
                float full = Mathf.Max(0.05f, flag * 2f);
                // Uses the same scale as the card meter.
                int now = Mathf.Clamp(Mathf.RoundToInt(t.Current / full * 10f), 0, 10);
                string draw = new string('|', now) + new string('.', 10 - now);

                bool hot = VoiceMonitor.IsHot(t);
                string colour = hot ? "#f66" : t.Current >= flag * 0.6f ? "#fd6" : "#6d6";

                Ui.BeginRow();
                Ui.Text(t.Name, null, 150f);
                Ui.Text(string.Format("<color={0}>{1}</color>  <color=#888>now {2:0.00}  peak {3:0.00}</color>",
                    colour, draw, t.Current, t.Peak));
                Ui.EndRow();
            }

            var loud = VoiceMonitor.Incidents;
            if (loud.Count > 0)
            {
                Ui.SubHeading("Loud recently");
                // Newest first, at most six: with ten incidents it shows indices 9 down to 4.
                for (int i = loud.Count - 1; i >= 0 && i >= loud.Count - 6; i--)
                {
                    var x = loud[i];
                    // Seconds since the incident, rounded.
                    int ago = Mathf.RoundToInt(Time.unscaledTime - x.At);
                    Ui.Line(string.Format("<color=#f99>{0}</color>  {1:0.00}  <color=#888>{2}</color>",
                        x.Name, x.Level, Ago(ago)));
                }
            }
        }

        /// <summary>
        /// Integer division: 125 seconds is "2m ago", and 7300 is "2h ago".
        /// </summary>
        static string Ago(int seconds)
        {
            if (seconds < 60) return seconds + "s ago";
            if (seconds < 3600) return (seconds / 60) + "m ago";
            return (seconds / 3600) + "h ago";
        }

        static void DrawGuestsRunningLanviVan()
        {
            // Host-only, and only in a multiplayer lobby.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            if (!SemiFunc.IsMultiplayer()) return;

            Ui.Heading("Guests running LanviVan");

            Ui.BeginRow();
            bool locked = Plugin.LockOtherPlayers.Value;
            // The toggle is lit when guests are allowed, which is the opposite of the stored
            // LockOtherPlayers.
            if (Ui.Toggle(locked ? "New guests: blocked" : "New guests: allowed", !locked))
                Plugin.LockOtherPlayers.Value = !locked;

            int mods = Moderation.ModeratorCount;
            // Shown only while there are moderators.
            if (mods > 0)
                if (Ui.Danger(SoloShared.Loc.F("Remove all {0} moderator(s)", mods)))
                    Moderation.ClearAll();

            if (Ui.Button("Send ban list to moderators", null, 0f)) Moderation.BroadcastBanList();
            Ui.EndRow();

            Ui.Hint(SoloShared.Loc.F("{0} guest(s) running LanviVan, each on its own encrypted session. Access (the whole menu, carried out by you) and Mod (kick, ban, godmode, heal, revive, powers and punishments) are on each person's card. Anyone running LanviVan gets real godmode; players without it get health top-ups.",
                Moderation.SecureGuestCount));
        }

        static void DrawTeleports()
        {
            Ui.Heading("Truck");
            Ui.BeginRow();
            if (Ui.Button("Me → truck", null, 0f)) DevActions.TeleportToTruck();
            if (Ui.Button("Everyone → truck", null, 0f)) DevActions.SendAllToTruck();
            Ui.EndRow();

            Ui.Heading("Extraction");
            Ui.BeginRow();
            if (Ui.Button("Me → active one", null, 0f)) DevActions.TeleportToCurrentExtraction();
            if (Ui.Button("Everyone → active one", null, 0f)) DevActions.SendAllToExtraction();
            Ui.Break();

            var points = DevActions.AllExtractions();
            // Points are numbered from 1 in list order, and the active one is ticked.
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                // A null point counts as inactive.
                bool active = point != null && point.currentState == ExtractionPoint.State.Active;
                if (Ui.Button(SoloShared.Loc.F("Me → #{0}", i + 1) + (active ? " ✓" : ""), null, 0f))
                    DevActions.TeleportToExtraction(point);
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

        static void DrawBansAndFlags()
        {
            // Cheat flags are listed only while HostGate is active; the ban list follows either
            // way.
            if (HostGate.Active)
            {
                Ui.Heading(SoloShared.Loc.F("Cheat flags ({0})", AntiCheat.FlagCount));
                if (AntiCheat.FlagCount == 0)
                    Ui.Hint("<color=#8f8>Nothing flagged.</color> Things you did yourself are never flagged.");
                else
                {
                    Ui.BeginRow();
                    if (Ui.Button("Clear flags", null, 0f)) AntiCheat.Clear();
                    Ui.EndRow();

                    // At most the first 20 flags are listed.
                    foreach (var f in AntiCheat.Flags.Take(20))
                    {
                        Ui.BeginRow();
                        Ui.Text("<color=#fc6>" + f.Name + "</color>: " + f.Reason + (f.Count > 1 ? string.Format(" ×{0}", f.Count) : ""));
                        var p = SemiFunc.PlayerAvatarGetFromSteamID(f.SteamId);
                        // Ban is offered only while the flagged player's avatar can still be found
                        // by Steam ID.
                        if (p != null && Ui.Danger("Ban", 0f)) BanManager.Ban(p);
                        Ui.EndRow();
                    }
                }
            }

            // The bans are copied first, so un-banning during the draw does not change the
            // collection being enumerated. Each entry's Key is what Unban takes; its Value is
            // shown beside it.
            var bans = BanManager.Bans.ToList();
            Ui.Heading(SoloShared.Loc.F("Ban list ({0})", bans.Count));
            if (bans.Count == 0)
            {
                Ui.Hint("<color=#8f8>Nobody is banned.</color> Banned players are kicked the moment they join.");
                return;
            }

            Ui.BeginRow();
            if (Ui.Danger("Un-ban everyone", 0f)) BanManager.UnbanAll();
            Ui.EndRow();

            foreach (var b in bans)
            {
                Ui.BeginRow();
                Ui.Text(b.Value + "  <color=#888>" + b.Key + "</color>", null, 260f);
                if (Ui.Button("Un-ban", null, 0f)) BanManager.Unban(b.Key);
                Ui.EndRow();
            }
        }

        /// <summary>
        /// Tells a guest in a multiplayer game where they stand with the host; the host and
        /// singleplayer see nothing here.
        /// </summary>
        static void DrawStanding()
        {
            if (!SemiFunc.IsMultiplayer()) return;
            if (SemiFunc.IsMasterClientOrSingleplayer()) return;

            if (!Moderation.HostRunsLanviVan)
            {
                Ui.Hint("<color=#f88>This host isn't running LanviVan, so everything that changes the lobby is theirs alone. Your own flight, looks and settings still work.</color>");
                return;
            }

            // The first matching state wins: Access, then moderator, then allowed, then blocked.
            // Every case ends with the guest's own fingerprint.
            Ui.Hint((Relay.Mirroring
                    ? "<color=#8f8>The host has given you Access — the whole menu works, and the host carries out each action for you."
                      + (Moderation.CanModerate ? " You're also a moderator." : "") + "</color>"
                    : Moderation.CanModerate
                    ? "<color=#8f8>You are a moderator — kick, ban, godmode, heal, revive, powers and punishments are carried out by the host on your behalf.</color>"
                    : Moderation.SelfHasAccess
                    ? "<color=#8f8>The host allows your LanviVan's shared features.</color>"
                    : "<color=#f88>The host has blocked your LanviVan's shared features — your own visuals still work.</color>")
                + "  <color=#9aa0aa>Encrypted to the host · key " + Moderation.SelfFingerprint
                + " — the host sees the same code on your card if nobody is in between.</color>");
        }

        // -----------------------------------------------------------------
        //  A GUEST'S LIST
        //
        //  The Players tab, for somebody without Access. A moderator's requests
        //  are sent to the host, who carries them out.
        // -----------------------------------------------------------------
        static void DrawGuestPlayers()
        {
            // Moderators also get the voice section.
            DrawGuestPlayerList();
            if (Moderation.CanModerate) DrawVoiceSection();
        }

        static void DrawGuestPlayerList()
        {
            // Moderators get one-shot request buttons that show no current state, unlike the
            // host's toggles.
            bool canModerate = Moderation.CanModerate;

            if (!canModerate)
                Ui.Hint("The host can make you a moderator, which puts kick, ban, godmode, heal, revive, powers and punishments here.");

            foreach (var p in Players())
            {
                Ui.BeginRow();
                Ui.Text(NameTag(p), null, 150f);

                if (canModerate)
                {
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
                    if (Ui.Button("Infinite sprint", null, 0f)) Moderation.Request(Moderation.Act.InfiniteSprint, p);
                    if (Ui.Button("Infinite battery", null, 0f)) Moderation.Request(Moderation.Act.InfiniteBattery, p);
                    Ui.EndRow();

                    Ui.BeginRow();
                    Ui.Text("<color=#9aa0aa>Punish</color>", null, 80f);
                    if (Ui.Button("No tumble", null, 0f)) Moderation.Request(Moderation.Act.NoTumble, p);
                    if (Ui.Button("Force crouch", null, 0f)) Moderation.Request(Moderation.Act.ForceCrouch, p);
                    if (Ui.Button("No crouch", null, 0f)) Moderation.Request(Moderation.Act.NoCrouch, p);
                    if (Ui.Danger("Kill loop", 0f)) Moderation.Request(Moderation.Act.KillLoop, p);
                    if (Ui.Danger("Kill", 0f)) Moderation.Request(Moderation.Act.Kill, p);
                }
                // Closes the punish row for a moderator, or the name row for everyone else.
                Ui.EndRow();
            }
        }

        // -----------------------------------------------------------------
        //  ME
        // -----------------------------------------------------------------

        void SeedFields()
        {
            // The fields are copied from config on the first open only, so later config changes do
            // not reach them.
            if (_seeded) return;
            _upgAmt = Plugin.UpgradeAmount.Value.ToString();
            _cashAmt = Plugin.CashAmount.Value.ToString();
            _lvlAmt = Plugin.TargetLevel.Value.ToString();
            _seeded = true;
        }

        /// <summary>
        /// Cheats, cash and level need the full menu. Movement, looks and performance are shown to
        /// everyone.
        /// </summary>
        void DrawMe()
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
                if (Ui.Button(SoloShared.Loc.F("Spawn one-shot gun ({0})", Hosted.Get(Plugin.GunDisplayName)), null, 0f))
                    DevActions.SpawnOneShotGun();
                Ui.EndRow();

                Ui.Heading("Upgrades, cash and level");
                Ui.BeginRow();
                Ui.Text("Every upgrade +");
                _upgAmt = Ui.Field(_upgAmt, 60f);
                if (Ui.Button("Give all upgrades", null, 0f))
                    DevActions.MaxUpgrades(ParseOr(_upgAmt, Plugin.UpgradeAmount.Value));
                Ui.Break();
                Ui.Text("Cash $K");
                _cashAmt = Ui.Field(_cashAmt, 130f);
                if (Ui.Button("Set cash", null, 0f))
                    DevActions.GiveCash(ParseLongOr(_cashAmt, Plugin.CashAmount.Value));
                // Multiplies the current balance by ten as a long.
                if (Ui.Button("×10", null, 0f)) DevActions.GiveCash(Wealth.Currency * 10L);
                Ui.Break();
                Ui.Text("Level");
                _lvlAmt = Ui.Field(_lvlAmt, 60f);
                if (Ui.Button("Go to level", null, 0f))
                    DevActions.SetLevel(ParseOr(_lvlAmt, Plugin.TargetLevel.Value));
                Ui.EndRow();
                Ui.Hint(Wealth.Overflowing
                    ? "<color=#8f8>Balance $" + Wealth.Format(Wealth.Currency) + "K</color> — past what the game's int holds, so LanviVan tracks it. Everyone else sees it stuck at $2,000,000K."
                    : "Balance $" + Wealth.Format(Wealth.Currency) + "K.");
            }

            Ui.Heading("Movement");
            Ui.BeginRow();
            // With no avatar, both read false and the toggles are still drawn.
            bool flying = me != null && FlightController.HasFlight(me);
            bool noclipping = me != null && FlightController.HasNoclip(me);
            if (Ui.Toggle(SoloShared.Loc.F("Fly  [{0}]", Plugin.FlightKey.Value), flying, 0f))
                FlightController.ToggleSelfFlight();
            if (Ui.Toggle(SoloShared.Loc.F("Noclip  [{0}]", Plugin.NoclipKey.Value), noclipping, 0f))
                FlightController.ToggleSelfNoclip();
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
            // The colour names are copied into an array for the picker.
            Ui.LocalPick("Torch", Plugin.FlashlightColor, Cosmetics.ColorNames.ToArray());
            Ui.EndRow();
            Ui.Hint("Only you see these, except the eyes, which everyone sees.");

            Ui.Heading("Performance");
            Ui.BeginRow();
            if (Ui.Toggle(SoloShared.Loc.F("Perf overlay  [{0}]", Plugin.PerfOverlayKey.Value), PerfMonitor.OverlayVisible, 0f))
                PerfMonitor.OverlayVisible = !PerfMonitor.OverlayVisible;
            if (Ui.Button("Write a perf snapshot to the log", null, 0f)) PerfMonitor.LogNow();
            Ui.EndRow();
        }

        // -----------------------------------------------------------------
        //  GAMES
        // -----------------------------------------------------------------

        void DrawGames() { DrawArenaGames(); DrawPartyGames(); }

        /// <summary>
        /// Arena controls. Inside an arena there is a way back to the run; otherwise the arena list
        /// and end-of-run choices are shown. Extra lives follow in both cases.
        /// </summary>
        void DrawArenaGames()
        {
            Ui.Heading("Arena mini-games");

            if (SemiFunc.RunIsArena())
            {
                Ui.BeginRow();
                if (Ui.Button("← Back to the run", null, 0f)) MiniGames.Leave();
                Ui.EndRow();
                Ui.Hint("You're in a mini-game. Your run is waiting — leaving returns to it instead of ending it.");
            }
            else
            {
                var arenas = MiniGames.Levels();
                Ui.BeginRow();
                foreach (var lvl in arenas)
                    if (Ui.Button(MiniGames.PrettyName(lvl), null, 0f)) MiniGames.Play(lvl);
                // The first arena that is not a race is the one Sumo starts on.
                var race = arenas.FirstOrDefault(a => !MiniGames.IsRace(a));
                if (race != null && Ui.Button("Sumo", null, 0f)) MiniGames.Play(race, forceSumo: true);
                Ui.EndRow();

                if (arenas.Count == 0) Ui.Hint("No arenas listed yet — start a run.");
                else
                {
                    Ui.BeginRow();
                    Ui.HostPick("Afterwards", Plugin.MiniGameReturn, new[] { "Shop", "Lobby" });

                    Ui.Break();

                    // "BattleRoyale" is shown as "Battle royale"; other choices are shown as
                    // stored.
                    var choice = Ui.Pick("On a lost run", Hosted.Get(Plugin.EndgameChoice), MiniGames.EndgameChoices,
                        c => c == "BattleRoyale" ? "Battle royale" : c);
                    if (choice != null) MiniGames.SetEndgameChoice(choice);
                    Ui.EndRow();

                    // With Random chosen, the hint lists the pool the pick is made from.
                    if (Hosted.Get(Plugin.EndgameChoice) == "Random")
                        Ui.Hint(SoloShared.Loc.F("A lost run picks at random from: {0}", Hosted.Get(Plugin.EndgamePool)));

                }
            }

            // Extra lives for Sumo and Battle Royale.
            Ui.SubHeading("Extra lives");
            Ui.BeginRow();
            Ui.HostStepper("Sumo", Plugin.SumoExtraLives, 0, 20, 1, "off");
            Ui.HostStepper("Battle royale", Plugin.BrawlExtraLives, 0, 20, 1, "off");
            Ui.EndRow();
            Ui.Hint(SoloShared.Loc.F(
                "A player with a life left comes back {0}s later, {1}m above the platform. Races and the end-of-run games never respawn anyone.",
                Hosted.Get(Plugin.ArenaRespawnDelay).ToString("0.#"), Hosted.Get(Plugin.ArenaRespawnHeight).ToString("0")));

            // Lives are listed only inside an arena whose allowance is above 0. Players with a
            // negative count have none tracked and are skipped.
            if (SemiFunc.RunIsArena() && ArenaRules.Allowance() > 0)
            {
                Ui.BeginRow();
                Ui.Text("Lives left:");
                foreach (var pl in Players())
                {
                    int left = ArenaRules.LivesLeft(pl);
                    if (left < 0) continue;   // no lives tracked for this player
                    Ui.Text(left > 0 ? string.Format("<color=#8f8>{0} {1}</color>", SemiFunc.PlayerGetName(pl), left)
                                     : "<color=#f88>" + SemiFunc.PlayerGetName(pl) + " out</color>");
                }
                Ui.EndRow();
            }
        }

        // -----------------------------------------------------------------
        //  UPDATE, SCHEDULING AND INPUT
        // -----------------------------------------------------------------

        private void Update()
        {
            // Nothing runs until the plugin reports that it is ready.
            if (!Plugin.Ready) return;
            Register();

            var round = RoundDirector.instance;
            // A level change shows up as a different RoundDirector instance, null included. It
            // re-arms map upgrades and runs the LevelChanged actions once.
            if (round != _lastRound)
            {
                _lastRound = round;
                _mapUpgradesDone = false;
                Scheduler.RunOnce(LevelChanged);
            }

            // Map upgrades are scheduled once per level, by the host or in singleplayer, after the
            // level has generated.
            if (!_mapUpgradesDone && Plugin.MapUpgradesEnabled.Value && SemiFunc.IsMasterClientOrSingleplayer()
                && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated && SemiFunc.RunIsLevel())
            {
                _mapUpgradesDone = true;
                Scheduler.RunOnce(new[] { ("MapUpgrades.SpawnForLevel", SpawnMapUpgrades) });
            }

            // While a rebind waits, the frame belongs to CaptureRebind alone. The menu key,
            // hotkeys, input hold and scheduled work all wait.
            if (_rebinding != null) { CaptureRebind(); return; }

            bool down = KeyHeld(Plugin.MenuKey.Value);
            // The menu toggles on the frame the key goes down, not while it is held. Closing gives
            // the cursor back to the game, locked and hidden.
            if (down && !_keyWasDown)
            {
                _menuOpen = !_menuOpen;
                MenuOpen = _menuOpen;
                if (!_menuOpen)
                {
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }
            }
            _keyWasDown = down;

            if (HotkeyPressed(Plugin.FlightKey.Value)) FlightController.ToggleSelfFlight();
            if (HotkeyPressed(Plugin.NoclipKey.Value)) FlightController.ToggleSelfNoclip();
            // Cheat hotkeys need the full menu; flight, noclip and the perf overlay work for
            // everyone.
            if (Relay.MenuFull)
            {
                if (HotkeyPressed(Plugin.MaxUpgradesKey.Value)) DevActions.MaxUpgrades(Plugin.UpgradeAmount.Value);
                if (HotkeyPressed(Plugin.GodModeKey.Value)) DevActions.ToggleGodMode();
                if (HotkeyPressed(Plugin.OneShotKey.Value)) DevActions.ToggleOneShot();
            }
            if (HotkeyPressed(Plugin.PerfOverlayKey.Value)) PerfMonitor.OverlayVisible = !PerfMonitor.OverlayVisible;

            // The hold lasts 0.1 s and is renewed every frame the menu is open, so it lapses
            // shortly after the menu closes.
            if (_menuOpen) HoldInputForMenu();

            // Scheduled work runs last in each frame.
            Scheduler.RunDue();
        }

        /// <summary>
        /// Adds each recurring job to the Scheduler once. Each call passes a name, the action, when
        /// it runs, a number that is 0 for every Frame and Critical job and varies for Paced ones,
        /// and an optional condition. The world-changing ticks pass hostOnly, and the rows-only
        /// monster tick passes mirroredMenu.
        /// </summary>
        void Register()
        {
            if (_registered) return;
            _registered = true;

            Func<bool> hostOnly = () => HostGate.Active;
            // True only while the menu is open and the guest has Access.
            Func<bool> mirroredMenu = () => _menuOpen && Relay.Mirroring;

            Scheduler.Add("ClownExtraction.Tick", ClownExtraction.Tick, Scheduler.When.Paced, 0.1f, null);
            Scheduler.Add("SharedUpgrades.PollLateJoiners", SharedUpgrades.PollLateJoiners, Scheduler.When.Paced, 0.5f, null);
            Scheduler.Add("BanManager.PollAutoKick", BanManager.PollAutoKick, Scheduler.When.Paced, 0.25f, null);
            Scheduler.Add("AntiCheat.Poll", AntiCheat.Poll, Scheduler.When.Paced, 0.1f, null);
            Scheduler.Add("UpgradeCaps.Poll", UpgradeCaps.Poll, Scheduler.When.Paced, 0.25f, null);
            Scheduler.Add("HostTakeoverGuard.Tick", HostTakeoverGuard.Tick, Scheduler.When.Critical, 0f, null);
            Scheduler.Add("Moderation.Hook", Moderation.Hook, Scheduler.When.Critical, 0f, null);
            Scheduler.Add("Moderation.Tick", Moderation.Tick, Scheduler.When.Critical, 0f, null);
            Scheduler.Add("Moderation.ForgetIfLeftLobby", Moderation.ForgetIfLeftLobby, Scheduler.When.Paced, 1f, null);
            Scheduler.Add("GameToolsBridge.Tick", GameToolsBridge.Tick, Scheduler.When.Paced, 1f, null);
            Scheduler.Add("FlightController.HookEvents", FlightController.HookEvents, Scheduler.When.Paced, 2f, null);
            Scheduler.Add("GodMode.HookEvents", GodMode.HookEvents, Scheduler.When.Paced, 2f, null);
            Scheduler.Add("GodMode.Tick", GodMode.Tick, Scheduler.When.Paced, 0.2f, null);
            Scheduler.Add("VoiceMonitor.Tick", VoiceMonitor.Tick, Scheduler.When.Paced, 0.05f, null);
            Scheduler.Add("PowersReset.Tick", PowersReset.Tick, Scheduler.When.Paced, 0.2f, null);
            Scheduler.Add("FlightController.Tick", FlightController.Tick, Scheduler.When.Frame, 0f, null);
            Scheduler.Add("SpinModes.Tick", SpinModes.Tick, Scheduler.When.Frame, 0f, null);
            Scheduler.Add("Cosmetics.Tick", Cosmetics.Tick, Scheduler.When.Paced, 0.1f, null);
            Scheduler.Add("PerfMonitor.Tick", PerfMonitor.Tick, Scheduler.When.Frame, 0f, null);
            Scheduler.Add("BackgroundRun.Tick", BackgroundRun.Tick, Scheduler.When.Paced, 1f, null);
            Scheduler.Add("Loc.Tick", () => SoloShared.Loc.Tick(Time.unscaledTime), Scheduler.When.Paced, 1f, null);
            Scheduler.Add("Relay.Tick", Relay.Tick, Scheduler.When.Frame, 0f, null);
            Scheduler.Add("MonsterMonitor.TickRowsOnly", MonsterMonitor.TickRowsOnly, Scheduler.When.Paced, 0.25f, mirroredMenu);
            Scheduler.Add("MiniGames.Tick", MiniGames.Tick, Scheduler.When.Paced, 0.1f, hostOnly);
            Scheduler.Add("ArenaRules.Tick", ArenaRules.Tick, Scheduler.When.Paced, 0.05f, hostOnly);
            Scheduler.Add("GodGuard.Tick", GodGuard.Tick, Scheduler.When.Paced, 0.1f, hostOnly);
            Scheduler.Add("PlayerPunish.Tick", PlayerPunish.Tick, Scheduler.When.Paced, 0.1f, hostOnly);
            Scheduler.Add("Banishment.Tick", Banishment.Tick, Scheduler.When.Paced, 0.2f, hostOnly);
            Scheduler.Add("Wealth.Tick", Wealth.Tick, Scheduler.When.Paced, 0.25f, hostOnly);
            Scheduler.Add("DevActions.Tick", DevActions.Tick, Scheduler.When.Paced, 0.1f, hostOnly);
            Scheduler.Add("MonsterMonitor.Tick", MonsterMonitor.Tick, Scheduler.When.Paced, 0.25f, hostOnly);
            Scheduler.Add("ItemControl.Tick", ItemControl.Tick, Scheduler.When.Paced, 0.5f, hostOnly);
            Scheduler.Add("ItemControl.TickChargingStations", ItemControl.TickChargingStations, Scheduler.When.Paced, 0.2f, hostOnly);
            Scheduler.Add("HostLockout.TickLobbySize", HostLockout.TickLobbySize, Scheduler.When.Paced, 1f, hostOnly);
            Scheduler.Add("FourthSlot.Tick", FourthSlot.Tick, Scheduler.When.Paced, 0.5f, hostOnly);
            Scheduler.Add("PlayerPunish.AutoReviveTick", PlayerPunish.AutoReviveTick, Scheduler.When.Paced, 0.5f, hostOnly);
            Scheduler.Add("CartDimension.Tick", CartDimension.Tick, Scheduler.When.Paced, 0.1f, hostOnly);
            Scheduler.Add("PhysicsTuner.Apply", PhysicsTuner.Apply, Scheduler.When.Paced, 1f, hostOnly);
            Scheduler.Add("PhysicsTuner.SleepPass", PhysicsTuner.SleepPass, Scheduler.When.Paced, 0.25f, hostOnly);
            Scheduler.Add("FlightController.TickTow", FlightController.TickTow, Scheduler.When.Paced, 0.05f, hostOnly);
        }

        // While the menu is open the cursor stays free and the game's aiming and
        // controls are held off, movement too unless walking is allowed.
        void HoldInputForMenu()
        {
            // The cursor is freed on every frame the menu is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Without an InputManager, only the cursor is handled.
            if (InputManager.instance == null) return;
            InputManager.instance.DisableAiming(0.1f);
            if (!_moveWhileOpen) InputManager.instance.DisableMovement(0.1f);
            // With walking on, movement is the only control let through; otherwise nothing is.
            InputManager.instance.DisableControlsExcept(0.1f, _moveWhileOpen ? _movementOnly : _nothingAllowed);
        }

        /// <summary>
        /// No keyboard, or Key.None, reads as not held.
        /// </summary>
        static bool KeyHeld(Key key)
        {
            var kb = Keyboard.current;
            if (kb == null || key == Key.None) return false;
            var ctrl = kb[key];
            return ctrl != null && ctrl.isPressed;
        }

        /// <summary>
        /// Detects the rising edge per key: a key held for three frames returns true on the first
        /// frame only. The last state is stored per Key in _hotkeyWas, which CaptureRebind also
        /// sets so that a newly bound key does not fire at once.
        /// </summary>
        bool HotkeyPressed(Key key)
        {
            bool now = KeyHeld(key);
            _hotkeyWas.TryGetValue(key, out bool was);
            _hotkeyWas[key] = now;
            return now && !was;
        }

    }
}
