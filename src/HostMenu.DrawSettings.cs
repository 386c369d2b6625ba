/*
 * Draws the Settings tab, a general editor for BepInEx config entries, the Round tab and the
 * party-game part of the Games tab. Each window pass calls the settings header and then the body,
 * and _settingsView picks the view: 0 for the menu's look, 1 for mods, and any other value for the
 * config editor. The editor walks the config of each listed plugin and filters it by _cfgSearch.
 * DrawEntry then picks a widget from the setting's type, and keeps typed text in _editBuffers
 * under guid|section|key. A key button stores its entry in _rebinding, and CaptureRebind completes
 * the rebind on a later frame from Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using BepInEx;
using BepInEx.Configuration;

namespace LanviVan
{
    // -----------------------------------------------------------------------------
    //  THE MENU — SETTINGS, ROUND AND PARTY GAMES
    // -----------------------------------------------------------------------------
    internal partial class LanviVanRuntime
    {
        /// <summary>
        /// The view is chosen first because the rest of the header depends on it. View 0 adds
        /// nothing more, view 1 hands over to the mods header, and any other view draws the rebind
        /// prompt and the search row.
        /// </summary>
        void DrawSettingsHeader()
        {
            _settingsView = Ui.Choice(_settingsView, SettingsViews);
            if (_settingsView == 0) return;
            if (_settingsView == 1) { DrawModsHeader(); return; }

            // While a rebind is waiting, the prompt names the entry. CaptureRebind clears
            // _rebinding when a key or Escape arrives.
            if (_rebinding != null)
                Ui.Line(SoloShared.Loc.F("<color=#ff8>Press a key for '{0}'… (Esc cancels)</color>", _rebinding.Definition.Key));

            Ui.BeginRow();
            Ui.Text("Search");
            _cfgSearch = Ui.Field(_cfgSearch, 200f);
            // The clear button appears only when there is text to clear.
            if (_cfgSearch.Length > 0 && Ui.Button("✕", null, 0f)) _cfgSearch = "";
            if (Ui.Toggle(_cfgAllMods ? "All mods" : "My mods", _cfgAllMods))
                _cfgAllMods = !_cfgAllMods;
            // Collapse all folds every plugin listed right now, by GUID. Expand all empties the
            // whole set, which also unfolds plugins that the My mods filter hides.
            if (Ui.Button("Collapse all", null, 0f))
                foreach (var pl in SoloModPlugins(_cfgAllMods)) _cfgCollapsed.Add(pl.Metadata.GUID);
            if (Ui.Button("Expand all", null, 0f))
                _cfgCollapsed.Clear();
            Ui.EndRow();
        }

        void DrawSettingsBody()
        {
            // Same index as in the header: 0 is the menu's look, 1 the mods list, anything else
            // the config editor.
            if (_settingsView == 0) DrawMenuSettings();
            else if (_settingsView == 1) DrawModsBody();
            else DrawConfigEditor();
        }

        // -----------------------------------------------------------------
        //  SETTINGS — this menu's own look, which every tab is drawn in
        // -----------------------------------------------------------------

        void DrawMenuSettings()
        {
            Ui.Heading("Size");
            Ui.BeginRow();
            // Applied when the drag ends, not on every step.
            float was = Ui.DeferredSlider("menu.scale", "Text and buttons {0}×", MenuSkin.Scale,
                0.75f, 3f, 200f, 0.05f, "0.00");
            // Writing only on a real difference keeps the config from being rewritten on passes
            // where the slider just reports the current scale back.
            if (!Mathf.Approximately(was, MenuSkin.Scale)) Plugin.MenuScale.Value = was;
            Ui.Break();
            // Each preset is lit when the live scale is within float tolerance of it. "0.##" drops
            // trailing zeros, so 2 shows as "2×" and 2.25 as "2.25×".
            foreach (float preset in new[] { 1.5f, 1.75f, 2f, 2.25f, 2.5f })
                if (Ui.Toggle(preset.ToString("0.##") + "×", Mathf.Approximately(MenuSkin.Scale, preset)))
                    Plugin.MenuScale.Value = preset;
            // DefaultValue is a boxed object, so it is cast back to float.
            if (Ui.Button("Default", null, 0f)) Plugin.MenuScale.Value = (float)Plugin.MenuScale.DefaultValue;
            Ui.EndRow();
            Ui.Hint("One size for the whole menu — every tab is drawn at it. " +
                "The A− and A+ buttons along the bottom change it too.");

            Ui.Heading("Window");
            Ui.BeginRow();
            // Moving to the origin also clears _placed, so PlaceWindow reads MenuX and MenuY again
            // instead of keeping the current position. PlaceWindow then clamps the oversized width
            // and height to the usable area less 8 px.
            if (Ui.Button("Fill the screen", null, 0f))
            { Plugin.MenuX.Value = 0f; Plugin.MenuY.Value = 0f; _placed = false;
              Plugin.MenuWidth.Value = 8000f; Plugin.MenuHeight.Value = 6000f; }
            if (Ui.Button("Default size", null, 0f))
            { Plugin.MenuWidth.Value = (float)Plugin.MenuWidth.DefaultValue; Plugin.MenuHeight.Value = (float)Plugin.MenuHeight.DefaultValue; }
            Ui.Break();
            // PlaceWindow and DrawResizeGrip add the reach to the usable height, so raising it
            // lets the window extend further down.
            Ui.Text(SoloShared.Loc.F("Reach {0}px", Plugin.MenuOverscanY.Value.ToString("0")));
            // The reach moves in steps of 20 px and is held between −400 and 800. From 780, +
            // taller gives 800 and then stays there.
            if (Ui.Button("− taller", null, 0f))
                Plugin.MenuOverscanY.Value = Mathf.Max(-400f, Plugin.MenuOverscanY.Value - 20f);
            if (Ui.Button("+ taller", null, 0f))
                Plugin.MenuOverscanY.Value = Mathf.Min(800f, Plugin.MenuOverscanY.Value + 20f);
            if (Ui.Button("Reset reach", null, 0f)) Plugin.MenuOverscanY.Value = 0f;
            Ui.EndRow();
            Ui.Hint("Drag the title bar to move the menu and the ◢ corner to resize it. " + MenuMetrics.Describe() +
                " — if the menu stops short of the bottom of your monitor, press + taller until it reaches.");

            Ui.Heading("Look");
            Ui.BeginRow();
            Ui.LocalToggle("Game style", Plugin.MenuGameStyle);
            float opacity = Plugin.MenuOpacity.Value;
            float newOpacity = Ui.Slider(SoloShared.Loc.F("Background {0}%", (opacity * 100f).ToString("0")), opacity, 0.05f, 1f, 160f);
            // Changes under 0.004 are ignored and the rest are rounded to hundredths, so 0.456 is
            // stored as 0.46 and slider jitter does not rewrite the config on every pass.
            if (Mathf.Abs(newOpacity - opacity) > 0.004f)
                Plugin.MenuOpacity.Value = Mathf.Round(newOpacity * 100f) / 100f;
            Ui.EndRow();

            Ui.Heading("Keys");
            Ui.BeginRow();
            Ui.Text("Open this menu");
            // The label changes while this entry is the one being rebound. The test compares by
            // reference against Plugin.MenuKey.
            if (Ui.Button(_rebinding == Plugin.MenuKey ? "press a key…" : Plugin.MenuKey.Value.ToString(), null, 0f))
                _rebinding = Plugin.MenuKey;
            Ui.EndRow();
            Ui.Hint("Every other key — flight, noclip, godmode and the rest — is under All settings. Search for \"key\".");
        }

        // Every setting of the listed mods, filterable, with a widget that fits each type.
        void DrawConfigEditor()
        {
            // An empty filter shows every visible entry and leaves collapsed headers folded.
            string filter = _cfgSearch.Trim();
            bool any = false;
            foreach (var info in SoloModPlugins(_cfgAllMods))
            {
                // Each plugin's config is enumerated as key–value pairs. Hidden entries are
                // dropped before the search filter runs.
                var shown = info.Instance.Config
                    .Select(kv => kv.Value)
                    .Where(e => !IsHiddenEntry(e)
                        && (filter.Length == 0 || Matches(e, info, filter)))
                    .ToList();
                // A plugin with nothing to show gets no header at all, so a search also hides
                // plugins that have no matches.
                if (shown.Count == 0) continue;
                any = true;

                string guid = info.Metadata.GUID;
                // Folding is ignored while a search is active, so matches are not hidden behind a
                // closed header.
                bool collapsed = _cfgCollapsed.Contains(guid) && filter.Length == 0;

                Ui.Gap(4f);
                Ui.BeginRow();
                // The count is of entries left after hiding and filtering, not of the plugin's
                // whole config. A click flips the GUID in _cfgCollapsed.
                if (Ui.Button((collapsed ? "▸ " : "▾ ") + "<b><color=#9cf>" + info.Metadata.Name +
                              "</color></b>  " + string.Format("<color=#888>v{0} · {1}</color>", info.Metadata.Version, shown.Count), MenuSkin.ListButton, 0f))
                {
                    if (collapsed) _cfgCollapsed.Remove(guid); else _cfgCollapsed.Add(guid);
                }
                Ui.EndRow();
                if (collapsed) continue;

                // GroupBy keeps the sections in the order in which their first entry appears.
                foreach (var group in shown.GroupBy(e => e.Definition.Section))
                {
                    Ui.SubHeading(group.Key);
                    foreach (var entry in group)
                    {
                        DrawEntry(guid, entry);
                        string desc = entry.Description?.Description;
                        // Trim flattens each description to one line and cuts it to 220
                        // characters.
                        if (!string.IsNullOrEmpty(desc)) Ui.Hint(Trim(desc, 220));
                    }
                }
            }
            // any stays false only when no plugin had an entry to show. The message then depends
            // on whether a search is active.
            if (!any)
                Ui.Hint(filter.Length > 0 ? "Nothing matches \"" + filter + "\"." : "No settings to show.");
        }

        /// <summary>
        /// A case-insensitive substring test against the entry's key, its section, the plugin's
        /// name and the description, in that order. A match on the plugin's name therefore shows
        /// every visible entry of that plugin. For example, "key" matches an entry named MenuKey.
        /// </summary>
        static bool Matches(ConfigEntryBase e, BepInEx.PluginInfo info, string filter)
        {
            if (e.Definition.Key.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (e.Definition.Section.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (info.Metadata.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var desc = e.Description?.Description;
            return !string.IsNullOrEmpty(desc) && desc.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Line breaks become spaces. Text longer than max is then cut to max − 1 characters plus
        /// an ellipsis, so a 300-character description with max 220 comes out at exactly 220.
        /// </summary>
        static string Trim(string text, int max)
        {
            text = text.Replace("\n", " ").Replace("\r", " ");
            return text.Length <= max ? text : text.Substring(0, max - 1) + "…";
        }

        // Entries kept out of the editor: the clown settings, and the menu's own
        // position and size.
        static bool IsHiddenEntry(ConfigEntryBase e)
        {
            // The Clown test is case-insensitive and applies to every listed plugin. The Menu test
            // needs the section name to match exactly.
            string key = e.Definition.Key;
            if (key.StartsWith("Clown", StringComparison.OrdinalIgnoreCase)) return true;
            return e.Definition.Section == "Menu" &&
                   (key == "X" || key == "Y" || key == "Width" || key == "Height");
        }

        /// <summary>
        /// Only plugins with a live instance are listed. Without allMods, only those whose GUID
        /// contains "solo.repo" are kept. Sorting by display name fixes the order of the headers
        /// and of Collapse all.
        /// </summary>
        static IEnumerable<BepInEx.PluginInfo> SoloModPlugins(bool allMods) =>
            BepInEx.Bootstrap.Chainloader.PluginInfos.Values
                .Where(p => p.Instance != null &&
                            (allMods || p.Metadata.GUID.Contains("solo.repo")))
                .OrderBy(p => p.Metadata.Name);

        // -----------------------------------------------------------------
        //  CONFIG EDITOR
        // -----------------------------------------------------------------

        void DrawEntry(string guid, ConfigEntryBase e)
        {
            var t = e.SettingType;
            // The key includes the plugin GUID and the section, so entries with the same key in
            // different plugins or sections keep separate edit buffers.
            string buffKey = guid + "|" + e.Definition.Section + "|" + e.Definition.Key;

            Ui.BeginRow();
            Ui.Text(e.Definition.Key, null, 190f);

            if (t == typeof(bool))
            {
                bool on = (bool)e.BoxedValue;
                // A click flips a boolean in place.
                if (Ui.Toggle(on ? "ON" : "OFF", on, 44f)) e.BoxedValue = !on;
            }
            else if (t == typeof(Key))
            {
                // Key settings are rebound instead of typed. The click stores the entry in
                // _rebinding, and CaptureRebind later writes the next key pressed into it.
                string label = _rebinding == e ? "press a key…" : e.BoxedValue.ToString();
                if (Ui.Button(label, null, 90f)) _rebinding = e;
            }
            else if (t.IsEnum)
            {
                // Enum values step through CycleEnum, which wraps at both ends.
                if (Ui.Button("◀", null, 0f)) e.BoxedValue = CycleEnum(t, e.BoxedValue, -1);
                Ui.Text(e.BoxedValue.ToString(), MenuSkin.Value, 90f);
                if (Ui.Button("▶", null, 0f)) e.BoxedValue = CycleEnum(t, e.BoxedValue, +1);
            }
            else if (t == typeof(int) || t == typeof(float))
            {
                DrawNumeric(buffKey, e, t);
            }
            else
            {
                // Other types are edited as their serialized text. The buffer is filled once and
                // kept across passes, so typing survives redraws. It is applied only on Set, and
                // TrySetSerialized logs any text that does not convert.
                if (!_editBuffers.TryGetValue(buffKey, out string text))
                    text = _editBuffers[buffKey] = e.GetSerializedValue();
                string edited = Ui.Field(text, 220f);
                if (edited != text) _editBuffers[buffKey] = edited;
                if (Ui.Button("Set", null, 0f)) TrySetSerialized(e, _editBuffers[buffKey]);
            }

            // Boxed values are compared with object.Equals, so Reset appears only while the value
            // differs from its default. Removing the buffer makes the next pass refill it from the
            // restored value.
            if (!Equals(e.BoxedValue, e.DefaultValue))
            {
                if (Ui.Button("Reset", null, 0f))
                {
                    e.BoxedValue = e.DefaultValue;
                    _editBuffers.Remove(buffKey);
                }
            }

            Ui.EndRow();
        }

        // A slider while the range is known, a field when it is not.
        void DrawNumeric(string key, ConfigEntryBase e, Type t)
        {
            var range = e.Description?.AcceptableValues;
            bool deferred = e == Plugin.MenuScale;          // resizes the whole menu per step

            // A known int range gets a slider, and its float result is rounded back: 7.6 becomes
            // 8. The entry is written only when that differs from the current value.
            if (t == typeof(int) && range is AcceptableValueRange<int> ir)
            {
                int cur = (int)e.BoxedValue;
                int next = Mathf.RoundToInt(Ui.Slider(cur.ToString(), cur, ir.MinValue, ir.MaxValue, 160f));
                if (next != cur) e.BoxedValue = next;
                return;
            }
            // A float range gets a slider, and the 0.0001 threshold keeps float noise from writing
            // the entry. The deferred slider's key starts with "cfg." so it never shares state
            // with the "menu.scale" slider in the Menu view.
            if (t == typeof(float) && range is AcceptableValueRange<float> fr)
            {
                float cur = (float)e.BoxedValue;
                float next = deferred
                    ? Ui.DeferredSlider("cfg." + key, "{0}", cur, fr.MinValue, fr.MaxValue, 160f, 0.05f, "0.##")
                    : Ui.Slider(cur.ToString("0.##"), cur, fr.MinValue, fr.MaxValue, 160f);
                if (Mathf.Abs(next - cur) > 0.0001f) e.BoxedValue = next;
                return;
            }

            // Without a range the value is typed. The buffer starts from the current value, and
            // Set writes only text that parses for the setting's type; anything else leaves both
            // the entry and the buffer as they are.
            if (!_editBuffers.TryGetValue(key, out string text))
                text = _editBuffers[key] = e.BoxedValue.ToString();
            string edited = Ui.Field(text, 110f);
            if (edited != text) _editBuffers[key] = edited;
            if (Ui.Button("Set", null, 0f))
            {
                if (t == typeof(int) && int.TryParse(_editBuffers[key], out int v)) e.BoxedValue = v;
                else if (t == typeof(float) && float.TryParse(_editBuffers[key], out float f)) e.BoxedValue = f;
            }
        }

        /// <summary>
        /// The index is found by equality with the current value. Adding the count before the
        /// modulo keeps a step back from going negative: with three values at index 0, direction −1
        /// gives (0 − 1 + 3) % 3 = 2. A value that is not in the list has index −1, so +1 lands on
        /// the first value and −1 on the second.
        /// </summary>
        static object CycleEnum(Type t, object cur, int dir)
        {
            var values = Enum.GetValues(t).Cast<object>().ToList();
            int i = values.IndexOf(cur);
            i = (i + dir + values.Count) % values.Count;
            return values[i];
        }

        static void TrySetSerialized(ConfigEntryBase e, string value)
        {
            // A value that fails to convert is logged as a warning naming the entry's key, instead
            // of escaping into the menu's drawing.
            try { e.SetSerializedValue(value); }
            catch (Exception ex) { Plugin.Log.LogWarning("[LanviVan] Bad value for " + e.Definition.Key + ": " + ex.Message); }
        }

        /// <summary>
        /// Runs from Update in place of the menu key and the hotkeys while _rebinding is set, and
        /// reads one frame's keyboard state per call. With no keyboard, or on Escape, the rebind is
        /// dropped and the setting is left unchanged.
        /// </summary>
        void CaptureRebind()
        {
            var kb = Keyboard.current;
            if (kb == null) { _rebinding = null; return; }
            if (kb[Key.Escape].wasPressedThisFrame) { _rebinding = null; return; }
            // Keys are scanned in ascending enum value, and the first one pressed this frame is
            // taken. If two keys go down in the same frame, the one with the lower value is bound.
            foreach (var k in _allKeys)
            {
                if (k == Key.None || k == Key.Escape) continue;
                var ctrl = kb[k];
                // The key is still held on the next frame, so it counts as already down.
                if (ctrl != null && ctrl.wasPressedThisFrame)
                { _rebinding.BoxedValue = k; _hotkeyWas[k] = true; if (_rebinding == Plugin.MenuKey) _keyWasDown = true;
                  _rebinding = null; break; }
            }
        }

        // -----------------------------------------------------------------
        //  TAB: ROUND
        // -----------------------------------------------------------------
        void DrawMonsters()
        {
            // Monster tools for the Round tab: director controls, a spawn-rate slider, then one
            // row per monster slot from MonsterMonitor.Rows.
            Ui.Heading("Monster director");
            Ui.BeginRow();
            if (Ui.Button("Reset director cooldowns", null, 0f)) MonsterMonitor.ResetDirectorTimers();
            if (Ui.Danger("Kill all monsters", 0f)) DevActions.KillAllMonsters();
            Ui.Break();
            // The hosted multiplier is shown on a 1–50 slider, rounded to a whole number, and
            // written only when it changes.
            int spawnRate = Hosted.Get(Plugin.SpawnRateMultiplier);
            int shownRate = Mathf.RoundToInt(Ui.Slider(SoloShared.Loc.F("Respawn speed {0}×", spawnRate), spawnRate, 1f, 50f, 140f));
            if (shownRate != spawnRate) Hosted.Set(Plugin.SpawnRateMultiplier, shownRate);
            Ui.EndRow();
            Ui.Hint("Monsters coming back instantly is the director's lingering penalty, not the spawn rate — its cooldown multiplier decays to zero the longer you stay. Reset it to get the long waits back.");

            var rows = MonsterMonitor.Rows;
            Ui.Heading(SoloShared.Loc.F("Monster slots ({0})", rows.Count));
            // No rows means no level has been entered, so the list stops here.
            if (rows.Count == 0) { Ui.Hint("No monster slots yet — enter a level."); return; }

            foreach (var r in rows)
            {
                if (r.Parent == null) continue;          // removed for good
                Ui.BeginRow();
                Ui.Text((r.Alive ? "<color=#8f8>●</color> " : "<color=#f88>○</color> ") + r.Name, null, 170f);
                if (r.Alive)
                {
                    // Negative health is shown as "no health" instead of numbers.
                    if (r.Health >= 0)
                    {
                        // Health at or below 30% of the maximum is coloured: 25/100 is, 31/100 is
                        // not. A maximum of zero never turns it red.
                        Ui.Text((r.HealthMax > 0 && r.Health <= r.HealthMax * 0.3f)
                            ? string.Format("<color=#f66>{0}/{1}</color>", r.Health, r.HealthMax)
                            : string.Format("{0}/{1}", r.Health, r.HealthMax), null, 70f);
                    }
                    else Ui.Text("<color=#888>no health</color>", null, 70f);
                    if (Ui.Danger("Kill", 0f)) MonsterMonitor.Kill(r.Parent);
                    if (Ui.Button("Bring", null, 0f)) MonsterMonitor.BringHere(r.Parent);
                    if (Ui.Button("Go to", null, 0f)) MonsterMonitor.GoTo(r.Parent);
                    if (Ui.Button("Despawn", null, 0f)) MonsterMonitor.ForceDespawn(r.Parent);
                }
                else
                {
                    // A dead slot shows the seconds until it returns, rounded to whole seconds,
                    // and can be spawned early.
                    Ui.Text(SoloShared.Loc.F("<color=#aaa>back in {0}s</color>", r.Countdown.ToString("0")), null, 70f);
                    if (Ui.Button("Spawn now", null, 0f)) MonsterMonitor.SpawnNow(r.Parent);
                }
                // Remove is offered for live and dead slots alike.
                if (Ui.Danger("Remove", 0f)) MonsterMonitor.RemoveForGood(r.Parent);
                Ui.EndRow();
            }
        }

        void DrawRound()
        {
            // The run controls come before the monster list, and they also draw the item tools.
            DrawRun();
            DrawMonsters();
        }

        void DrawRun()
        {
            Ui.Heading("Round");
            Ui.BeginRow();
            if (Ui.Button("Open next extraction", null, 0f)) DevActions.OpenNextExtraction();
            if (Ui.Button("Complete extraction", null, 0f)) DevActions.CompleteExtraction();
            if (Ui.Button("Start truck / next level", null, 0f)) DevActions.StartTruck();
            if (Ui.Button("Save run", null, 0f)) DevActions.SaveRunNow();
            if (Ui.Danger("Back to lobby", 0f)) DevActions.ReturnToLobby();
            Ui.Break();
            if (Ui.Danger("Kill all monsters", 0f)) DevActions.KillAllMonsters();
            if (Ui.Button("Teleport all items to me", null, 0f)) DevActions.TeleportAllItems();
            int pending = DevActions.DoorsPending;
            // While doors are pending, the label shows how many are left instead of naming the
            // action.
            if (Ui.Danger(pending > 0 ? string.Format("Destroying doors… ({0})", pending) : "Destroy all doors", 0f))
                DevActions.DestroyAllDoors();
            Ui.Break();
            // Lobby size is held between 1 and 20, in steps of 1.
            Ui.HostStepper("Lobby size", Plugin.MaxPlayers, 1, 20, 1);
            Ui.EndRow();
            Ui.Hint("Destroy all doors takes room, cabinet and fridge doors — everything on a hinge. Toilet lids and the truck door are left alone.");

            Ui.Heading("Fill the extraction");
            Ui.BeginRow();
            Ui.Text("Money");
            _fillMoney = Ui.Field(_fillMoney, 110f);
            if (Ui.Button("Fill it up", null, 0f))
                DevActions.FillExtraction(ParseOr(_fillMoney, Hosted.Get(Plugin.FillMoney)));
            if (Ui.Button(SoloShared.Loc.F("Clear ({0})", DevActions.FilledCount), null, 0f))
                DevActions.ClearFilled();
            Ui.Break();
            Ui.Text("With crates:");
            // types counts the enabled rarities for the hint. The stored name stays "UltraRare";
            // only the label has the space.
            int types = 0;
            foreach (var rarity in new[] { "Common", "Uncommon", "Rare", "UltraRare" })
            {
                bool on = FillTypeEnabled(rarity);
                if (on) types++;
                if (Ui.Toggle(rarity == "UltraRare" ? "Ultra rare" : rarity, on))
                    ToggleFillType(rarity);
            }
            Ui.EndRow();
            Ui.Hint(types == 0 ? "Cash only — no crates will be spawned."
                : string.Format("{0} crate type(s) plus the cash. Switch them all off for cash only.", types));

            Ui.Heading("Next map");
            Ui.BeginRow();
            string[] mapNames = MapPicker.Names();
            // Chosen is null when nothing has been picked, so it maps to the empty option and the
            // picker shows Random.
            var options = new List<string> { "" };                  // "" is 'let the game choose'
            options.AddRange(mapNames);
            var pickedMap = Ui.Pick("", MapPicker.Chosen ?? "", options,
                n => n.Length == 0 ? "Random" : n);
            // A null result means nothing new was picked on this pass, so Choose runs only on an
            // actual choice.
            if (pickedMap != null) MapPicker.Choose(pickedMap);
            Ui.Break();
            if (Ui.Button("Swap map now", null, 0f)) MapPicker.GoNow();
            // The label names the current mode, and a click flips it.
            if (Ui.Toggle(MapPicker.Sticky ? "Every level" : "Next level only", MapPicker.Sticky))
                MapPicker.Sticky = !MapPicker.Sticky;
            Ui.EndRow();
            Ui.Hint(mapNames.Length == 0 ? "No levels listed yet — start a run."
                : MapPicker.Sticky ? "<color=#fc6>Every level change goes here until you set it back to Random.</color>"
                : "Swap map now changes the map at the same point in the run — the run does not move on. Start truck does that.");
            // Item control sits at the end of the run section, above the monster list.
            DrawItemControl();
        }
        /// <summary>
        /// Item tools: protection switches, category teleports driven by _tpCats, teleport pacing,
        /// and the charging-station and cart-storage switches.
        /// </summary>
        void DrawItemControl()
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
            // These three act on the protection switches above through ItemControl.
            if (Ui.Button("All", null, 0f)) ItemControl.SetAll(true);
            if (Ui.Button("None", null, 0f)) ItemControl.SetAll(false);
            if (Ui.Button("Invert", null, 0f)) ItemControl.InvertAll();
            Ui.EndRow();

            Ui.SubHeading("Teleport a category");
            Ui.BeginRow();
            DrawCatPick("Valuables", ItemControl.Category.Valuable);
            DrawCatPick("Orbs", ItemControl.Category.Orb);
            DrawCatPick("Weapons", ItemControl.Category.Weapon);
            DrawCatPick("Carts", ItemControl.Category.Cart);
            DrawCatPick("Crates", ItemControl.Category.Crate);
            DrawCatPick("Other", ItemControl.Category.Other);
            Ui.Break();
            Ui.Text("Send to:");
            // Each destination sends the categories picked in _tpCats. The set stays empty until
            // the player picks, and the hint below says so.
            if (Ui.Button("Me", null, 0f)) ItemControl.TeleportCategories(_tpCats, ItemControl.Destination.ToMe);
            if (Ui.Button("Cart", null, 0f)) ItemControl.TeleportCategories(_tpCats, ItemControl.Destination.ToCart);
            if (Ui.Button("Extraction", null, 0f)) ItemControl.TeleportCategories(_tpCats, ItemControl.Destination.ToExtraction);
            if (Ui.Button("Scatter", null, 0f)) ItemControl.TeleportCategories(_tpCats, ItemControl.Destination.Scattered);
            // Cancel appears only while a teleport is running, with the number of items left.
            if (ItemControl.Busy && Ui.Danger(SoloShared.Loc.F("Cancel ({0})", ItemControl.Remaining), 0f)) ItemControl.Cancel();
            Ui.Break();
            Ui.HostStepper("Batch", Plugin.ItemTeleportBatch, 1, 50, 1);
            // The interval runs from 0.02 to 1 second. A changed value is rounded to hundredths,
            // so 0.137 is stored as 0.14.
            float interval = Hosted.Get(Plugin.ItemTeleportInterval);
            float shown = Ui.Slider(SoloShared.Loc.F("every {0}s", interval.ToString("0.00")), interval, 0.02f, 1f, 110f);
            if (!Mathf.Approximately(shown, interval))
                Hosted.Set(Plugin.ItemTeleportInterval, Mathf.Round(shown * 100f) / 100f);
            Ui.EndRow();
            if (_tpCats.Count == 0) Ui.Hint("Pick one or more categories, then where to send them.");

            Ui.SubHeading("Charging station");
            Ui.BeginRow();
            Ui.HostToggle("Infinite charge", Plugin.InfiniteChargingStation);
            // The label shows the hosted heal rate next to the switch.
            Ui.HostToggle(SoloShared.Loc.F("Heals {0} HP/s", Hosted.Get(Plugin.ChargingStationHealRate)), Plugin.ChargingStationHeals);
            Ui.EndRow();
            Ui.Hint("Healing is applied by the host, so teammates without the mod get it too.");

            Ui.SubHeading("Cart storage");
            Ui.BeginRow();
            // With cart storage on, the label includes the total banked so far.
            Ui.HostToggle(Hosted.Get(Plugin.CartDimensionEnabled)
                ? string.Format("Cart storage (banked ${0:0})", CartDimension.TotalBanked) : "Cart storage", Plugin.CartDimensionEnabled);
            Ui.EndRow();
            Ui.Hint("Carts absorb valuables like the hauler — grief-proof, but one-way. Drones and player heads are skipped.");
        }

        /// <summary>
        /// Adds or removes the category in _tpCats. That is an instance field, so the picks persist
        /// between passes and tabs.
        /// </summary>
        void DrawCatPick(string label, ItemControl.Category cat)
        {
            bool on = _tpCats.Contains(cat);
            if (Ui.Toggle(label, on))
            {
                if (on) _tpCats.Remove(cat); else _tpCats.Add(cat);
            }
        }

        // -----------------------------------------------------------------
        //  FILL — cash plus crates poured into the extraction point
        // -----------------------------------------------------------------

        static bool FillTypeEnabled(string rarity) =>
            Hosted.Get(Plugin.FillCrateTypes).Split(',')
                .Any(t => string.Equals(t.Trim(), rarity, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// FillCrateTypes is a comma-separated list. Entries are trimmed and empty ones dropped, so
        /// "Common, Rare" reads as Common and Rare. Toggling Rare then leaves "Common", and
        /// toggling Uncommon after that gives "Common,Uncommon". Removal is case-insensitive and
        /// takes out every copy of the name.
        /// </summary>
        static void ToggleFillType(string rarity)
        {
            var list = Hosted.Get(Plugin.FillCrateTypes).Split(',')
                .Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            if (FillTypeEnabled(rarity)) list.RemoveAll(t => string.Equals(t, rarity, StringComparison.OrdinalIgnoreCase));
            else list.Add(rarity);
            Hosted.Set(Plugin.FillCrateTypes, string.Join(",", list));
        }

        // -----------------------------------------------------------------
        //  TAB: GAMES
        // -----------------------------------------------------------------

        /// <summary>
        /// Party games from SoloSeek, when it is installed: hide and seek, tag
        /// and freeze tag.
        /// </summary>
        void DrawPartyGames()
        {
            Ui.Heading("Party games");

            // Without SoloSeek, only the install hint is drawn.
            if (!SeekBridge.Present)
            {
                Ui.Hint("Install SoloSeek for hide and seek, tag and freeze tag.");
                return;
            }

            Ui.BeginRow();
            if (Ui.Toggle(SeekBridge.Enabled ? "Party games: ON" : "Party games: OFF", SeekBridge.Enabled))
                SeekBridge.Enabled = !SeekBridge.Enabled;
            if (SeekBridge.Enabled)
            {
                // One button starts or stops a round depending on RoundRunning, and a click does
                // whichever action it showed.
                if (SeekBridge.RoundRunning ? Ui.Danger("Stop round", 0f) : Ui.Button("Start round", null, 0f))
                { if (SeekBridge.RoundRunning) SeekBridge.StopRound(); else SeekBridge.StartRound(); }
                if (Ui.Button("Next map", null, 0f)) SeekBridge.NextLevel();
            }
            Ui.EndRow();

            // With party games off, nothing below the switch row is drawn.
            if (!SeekBridge.Enabled) return;

            string tally = SeekBridge.Tally;
            // Phase, headline and, when there is one, the tally, all on one line.
            Ui.Line("<color=#8f8>" + SeekBridge.Phase + "</color>  " + SeekBridge.Headline
                + (string.IsNullOrEmpty(tally) ? "" : "   <color=#aaa>" + tally + "</color>"));

            if (SeekBridge.HasModes)
            {
                Ui.SubHeading("Game");
                Ui.BeginRow();
                string now = SeekBridge.Mode;
                foreach (var (name, label) in new[] {
                    ("HideAndSeek", "Hide & seek"),
                    ("Tag",         "Tag"),
                    ("FreezeTag",   "Freeze tag"),
                })
                {
                    bool on = now == name;
                    // Only a click on a mode other than the current one acts. The switch calls
                    // CycleMode until Mode matches, at most 8 times, so a name that never comes
                    // round cannot hold the loop.
                    if (Ui.Toggle(label, on) && !on)
                        for (int i = 0; i < 8 && SeekBridge.Mode != name; i++) SeekBridge.CycleMode();
                }
                Ui.EndRow();
                // Any mode other than HideAndSeek or Tag gets the freeze-tag text.
                Ui.Hint(SeekBridge.Mode == "HideAndSeek"
                    ? "Hiders scatter, seekers hunt them."
                    : SeekBridge.Mode == "Tag"
                        ? "Whoever is hit becomes it, and whoever hit them stops being it. Hand out the guns yourself — this spawns none."
                        : "Whoever is hit is held where they stand until a team mate grabs the handle on their back or knocks them over.");
            }

            // What SoloSeek can be told from here. The set belongs to it, so any
            // other version simply has fewer rows.
            Ui.SubHeading("Rules");
            Ui.BeginRow();
            if (SeekBridge.Mode == "HideAndSeek")
            {
                // The label states the current rule and a click flips it. This row exists only in
                // hide and seek.
                if (Ui.Button(SeekBridge.ConvertCaught ? "Caught: becomes a seeker" : "Caught: out for the round", null, 0f))
                    SeekBridge.ConvertCaught = !SeekBridge.ConvertCaught;
                if (SeekBridge.Has("SeekCatchMode"))
                {
                    // The catch mode is read before the picker, so a new pick shows or hides the
                    // gun row from the next pass onward.
                    string catchMode = SeekBridge.GetString("SeekCatchMode", "Grab");
                    Ui.Break();
                    var picked = Ui.Pick("Catch by", catchMode, new[] { "Grab", "Shoot" },
                        m => m == "Shoot" ? "shotgun" : "grabbing");
                    if (picked != null) SeekBridge.SetString("SeekCatchMode", picked);
                    // The gun row needs Shoot as the catch mode and the setting to be present.
                    if (catchMode == "Shoot" && SeekBridge.Has("SeekersGetShotguns"))
                    {
                        bool guns = SeekBridge.GetBool("SeekersGetShotguns", false);
                        if (Ui.Toggle("Hand out guns", guns)) SeekBridge.SetBool("SeekersGetShotguns", !guns);
                    }
                }
            }
            // Each of these rows is drawn only when Has finds its setting.
            if (SeekBridge.Has("MarkHunters"))
            {
                bool mark = SeekBridge.GetBool("MarkHunters", false);
                if (Ui.Toggle("Mark hunters", mark)) SeekBridge.SetBool("MarkHunters", !mark);
            }
            if (SeekBridge.Has("TruckHold"))
            {
                string hold = SeekBridge.GetString("TruckHold", "BetweenRounds");
                Ui.Break();
                var pickedHold = Ui.Pick("Hold in truck", hold, new[] { "BetweenRounds", "Always", "Off" },
                    m => m == "BetweenRounds" ? "between rounds" : m == "Always" ? "always" : "never");
                if (pickedHold != null) SeekBridge.SetString("TruckHold", pickedHold);
            }
            if (SeekBridge.Has("RestoreUpgrades"))
            {
                bool restore = SeekBridge.GetBool("RestoreUpgrades", false);
                // The label names the current choice, and a click flips the stored bool.
                if (Ui.Toggle(restore ? "Give upgrades back after" : "Keep round upgrades", restore))
                    SeekBridge.SetBool("RestoreUpgrades", !restore);
            }
            Ui.EndRow();
            Ui.Hint("Hunters are tinted red on every screen running SoloSeek. A player without it sees them normally — the game gives a host no way to recolour somebody else's model. The map for the next round is chosen on Round → Next map.");

            // During a round the list shows roles and returns early, so hunter picking is not
            // drawn while a round runs.
            if (SeekBridge.RoundRunning)
            {
                Ui.SubHeading("Who's who");
                Ui.BeginRow();
                foreach (var p in Players())
                {
                    string role = SeekBridge.RoleOf(SemiFunc.PlayerGetSteamID(p));
                    // Seeker and Out get their own colours; any other role shares the third.
                    string col = role == "Seeker" ? "#f88" : role == "Out" ? "#888" : "#8f8";
                    Ui.Text("<color=" + col + ">" + SemiFunc.PlayerGetName(p) + " (" + role + ")</color>");
                }
                Ui.EndRow();
                return;
            }

            Ui.SubHeading("Hunters");
            Ui.BeginRow();
            foreach (var p in Players())
            {
                // Hunters are picked by Steam ID, so a pick stays with the person.
                string sid = SemiFunc.PlayerGetSteamID(p);
                bool on = SeekBridge.IsHunterPicked(sid);
                if (Ui.Toggle(SemiFunc.PlayerGetName(p), on)) SeekBridge.ToggleHunter(sid);
            }
            if (Ui.Button("Clear", null, 0f)) SeekBridge.ClearHunters();
            Ui.Break();

            int n = SeekBridge.SeekerCount;
            // The random draw takes 0 to 19 seekers, with 0 labelled "off", and is written only on
            // a change.
            int pickedN = Ui.Stepper("Random draw", n, 0, 19, 1, "off");
            if (pickedN != n) SeekBridge.SeekerCount = pickedN;
            Ui.EndRow();
            // The hint uses the count read before the stepper, so a change shows up from the next
            // pass.
            Ui.Hint("Click names to pick the hunters. Pick nobody and the random draw chooses " +
                (n == 0 ? "— set it above 0 to use it." : string.Format("{0}.", n)));
        }
    }
}
