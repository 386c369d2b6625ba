/*
 * Draws the Rules tab and the Mods view of the Settings tab. DrawRules is static and keeps no
 * state of its own: every row is rebuilt on each GUI pass from Plugin config entries, and its few
 * buttons call straight into ClownExtraction and MapUpgrades. DrawModsHeader and DrawModsBody
 * share the _mods list. The header runs first in each pass and fills the list; the body draws it
 * and rescans after a click. SettingsKey turns the chosen settings view into the suffix of a
 * scroll-region key.
 */
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using Steamworks;

namespace LanviVan
{
    // -----------------------------------------------------------------------------
    //  THE MENU — RULES AND MODS (DrawRules .. SettingsKey)
    // -----------------------------------------------------------------------------
    internal partial class LanviVanRuntime
    {
        static void DrawRules()
        {
            Ui.Heading("Extraction");
            Ui.BeginRow();
            Ui.HostToggle("Clown extraction", Plugin.ClownExtractionEnabled);
            Ui.HostToggle("Clown needs the quota", Plugin.ClownRequiresEnough);
            Ui.HostToggle("Clown locked", Plugin.ClownLocked);
            Ui.Break();
            Ui.Text("<color=#9aa0aa>Clown spot</color>");
            if (Ui.Button("Save where it is now", null, 0f)) ClownExtraction.SaveCurrentSpot();
            // Lit only when the default spot is in use and a spot has been saved. A click switches
            // to the default through UseDefaultSpot.
            if (Ui.Toggle("Default", ClownExtraction.IsDefaultSpot && Plugin.ClownSpotSaved.Value))
                ClownExtraction.UseDefaultSpot();
            if (Ui.Button("Place automatically", null, 0f)) ClownExtraction.ClearSavedSpot();
            Ui.EndRow();
            Ui.Hint(SoloShared.Loc.F("Now using: {0}. The spot is kept relative to the extraction point, so it holds at every extraction on every map. Grab a clown, put it where you want it, then Save.",
                ClownExtraction.SpotSummary));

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
            // This button is drawn whether or not map upgrades are switched on, and it spawns the
            // hosted count straight away.
            if (Ui.Button("Scatter some now", null, 0f))
                MapUpgrades.SpawnForLevel(Hosted.Get(Plugin.MapUpgradesCount));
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
            // Only the master client, or a singleplayer game, sees this switch and the hint below
            // it.
            if (SemiFunc.IsMasterClientOrSingleplayer())
                Ui.LocalToggle("Guests can use GameTools", Plugin.GameToolsGuests);
            Ui.EndRow();

            if (SemiFunc.IsMasterClientOrSingleplayer())
                Ui.Hint("GameTools (the F4 menu): switch off and every guest's copy turns itself off in your lobby" +
                    (GameToolsBridge.InstalledHere ? ", yours stays on" : "") +
                    ". It still leaves them its third-person key and infinite stamina.");

            Ui.Heading("Performance");
            Ui.BeginRow();
            Ui.HostToggle("Physics tuning", Plugin.PhysicsTuningEnabled);
            Ui.HostToggle("Sleep distant objects", Plugin.PhysicsSleepDistant);
            Ui.HostToggle("Perf logging", Plugin.PerfLogging);
            Ui.EndRow();

            Ui.Hint("Green is on. Every setting, with what it does, is under Settings → All settings.");
        }

        // -----------------------------------------------------------------
        //  SETTINGS — mods and configuration
        // -----------------------------------------------------------------

        void DrawModsHeader()
        {
            Ui.BeginRow();
            // The button is drawn first so that it shows even on the first pass. A click, or
            // having no list yet, rescans into _mods.
            if (Ui.Button("Refresh", null, 0f) || _mods == null) _mods = ModToggle.Scan();
            int pending = ModToggle.PendingCount;
            // Shown only while changes are queued. After they are cleared the list is rescanned,
            // so the [queued] marks disappear.
            if (pending > 0 && Ui.Button(SoloShared.Loc.F("Undo {0} queued", pending), null, 0f))
            { ModToggle.ClearPending(); _mods = ModToggle.Scan(); }
            Ui.EndRow();
            Ui.Hint("<color=#fc6>Changes take effect when you restart the game</color> — mods can't be loaded or unloaded mid-session.");
        }

        void DrawModsBody()
        {
            // Nothing is drawn until the header has produced a list.
            if (_mods == null) return;
            foreach (var m in _mods)
            {
                Ui.BeginRow();
                // After a toggle the list is rescanned and the loop is left at once, because the
                // rest of the old list is stale. The open row is closed first so that every
                // BeginRow keeps its EndRow.
                if (Ui.Toggle(m.Enabled ? "ON" : "OFF", m.Enabled, 40f))
                { ModToggle.Toggle(m); _mods = ModToggle.Scan(); Ui.EndRow(); return; }
                Ui.Text(m.Display + (m.IsSelf ? "  <color=#8cf>(this mod)</color>" : "") + (m.Pending ? "  <color=#fc6>[queued]</color>" : ""));
                Ui.EndRow();
            }
            Ui.Hint("A disabled mod is renamed to .dll.disabled, which BepInEx skips. If it's loaded right now the change is queued and applies on a later launch.");
        }

        /// <summary>
        /// Appended to the tab name, this gives keys such as "Settings/2", so each settings view
        /// keeps its own scroll position.
        /// </summary>
        string SettingsKey => "/" + _settingsView;
    }
}
