using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace LanviVan
{
    // A copy of one of the game's keybind rows: the same button component, so it looks,
    // hovers and laces into the page's navigation like a native one.
    //
    // The game's own keybind component is taken off the copy and a click listener on the
    // row's button starts our own capture, which writes the whole binding at once.
    internal sealed class KeybindRow : MonoBehaviour
    {
        private MenuBigButton _big;
        private MenuButton _button;
        private bool _capturing;

        // The copied title text, shown in our own language or in a chosen one.
        private TextMeshProUGUI[] _titles = new TextMeshProUGUI[0];
        private string _title = "LanviVan Menu";
        private string _titleLocale;

        // Keys are counted from when capture opens, so the press that opened it can't also
        // bind the key.
        private float _armedAt;

        private const string RowName = "LanviVan Menu Keybind";

        public void Bind(MenuBigButton big)
        {
            _big = big;
            _button = big != null ? big.menuButton : null;

            var keyText = _button != null ? _button.buttonText : null;
            // The button's own key text is left out, so the title never overwrites the key name
            // shown beside it.
            _titles = big == null
                ? new TextMeshProUGUI[0]
                : big.GetComponentsInChildren<TextMeshProUGUI>(true)
                    .Where(t => t != null && t != keyText)
                    .ToArray();
            ApplyTitle();

            Show();
        }

        // A chosen language wins: "windows" follows the system; "game" and an empty value
        // follow the game's own language; anything else is used as the locale code.
        private static string CurrentLocale()
        {
            try
            {
                var choice = SoloShared.Loc.Choice;
                if (string.Equals(choice, "windows", StringComparison.OrdinalIgnoreCase))
                    return SoloShared.Loc.Language;
                if (!string.IsNullOrEmpty(choice) && !string.Equals(choice, "game", StringComparison.OrdinalIgnoreCase))
                    return choice;
            }
            catch (Exception e) { Faults.Note(e); }

            // Reached when the choice is "game", empty, or can't be read.
            return GameLocale();
        }

        // The game's own language, so the row's translation runs independently of the system
        // language. Empty if it can't be read.
        private static string GameLocale()
        {
            try
            {
                var locale = LocalizationSettings.SelectedLocale;
                return locale != null ? locale.Identifier.Code : string.Empty;
            }
            catch (Exception e)
            {
                Faults.Note(e);
                return string.Empty;
            }
        }

        // The title in our own language. Translations are "lang=Text" pairs separated by '|'
        // in one config value (Plugin.MenuKeyRowTranslations), so adding one is a config-file
        // edit. An exact code wins; a traditional Chinese locale (zh-TW / zh-HK / zh-MO /
        // zh-Hant...) then takes a "zh-Hant" entry; then a same-language match. Unknown or
        // empty locale → the English label.
        private static string Translate(string locale)
        {
            var english = Plugin.MenuKeyRowLabel.Value;
            if (string.IsNullOrEmpty(locale)) return english;

            // Only the part before the first '-' counts as the language: "zh-CN" gives "zh", "en"
            // stays "en".
            var language = locale.Split('-')[0];
            string traditional = null, sameLanguage = null;
            // Only a traditional Chinese locale looks for a "zh-Hant" entry; for any other locale
            // this stays null.
            var wantRegion = IsTraditionalChinese(locale) ? "zh-Hant" : null;

            foreach (var pair in (Plugin.MenuKeyRowTranslations.Value ?? "").Split('|'))
            {
                var at = pair.IndexOf('=');
                // Skips pieces with no '=' and pieces whose code before the '=' is empty.
                if (at <= 0) continue;
                var code = pair.Substring(0, at).Trim();
                // Only the first '=' splits, so the text may itself hold '='.
                var text = pair.Substring(at + 1).Trim();
                if (code.Length == 0 || text.Length == 0) continue;

                // An exact match wins even if a fallback was already found earlier in the list.
                if (code.Equals(locale, StringComparison.OrdinalIgnoreCase)) return text;
                // The first match is kept. With "zh-CN=A|zh-Hant=B", locale "zh-TW" gets B and
                // "zh-SG" gets A.
                if (traditional == null && wantRegion != null && code.Equals(wantRegion, StringComparison.OrdinalIgnoreCase))
                    traditional = text;
                if (sameLanguage == null && code.Split('-')[0].Equals(language, StringComparison.OrdinalIgnoreCase))
                    sameLanguage = text;
            }
            return traditional ?? sameLanguage ?? english;
        }

        private static bool IsTraditionalChinese(string locale)
        {
            var lower = (locale ?? "").ToLowerInvariant();
            // StartsWith also catches longer codes such as "zh-Hant-TW".
            return lower == "zh-tw" || lower == "zh-hk" || lower == "zh-mo" || lower.StartsWith("zh-hant");
        }

        // The row is checked while the menu is open and put back when its text no longer
        // matches (see Update).
        private void ApplyTitle()
        {
            var locale = CurrentLocale();
            // Translate runs only when the locale changes, so the per-frame call doesn't parse the
            // config again.
            if (locale != _titleLocale)
            {
                _titleLocale = locale;
                _title = Translate(locale);
            }

            if (_big != null)
                _big.buttonTitle = _title;

            foreach (var t in _titles)
                if (t != null && t.text != _title)
                    t.text = _title;
        }

        // Every language the game has, as its tables report them — e.g. "en", "zh-CN". Logged
        // once, so translations can be checked against them.
        internal static void LogLocales()
        {
            if (_loggedLocales) return;
            // The flag is set before the try, so a failed read is not retried and nothing is
            // logged twice.
            _loggedLocales = true;
            try
            {
                var available = LocalizationSettings.AvailableLocales;
                if (available == null || available.Locales == null) return;
                var codes = available.Locales.Where(l => l != null).Select(l => l.Identifier.Code);
                Plugin.Log.LogInfo("[LanviVan] Game languages: " + string.Join(", ", codes));
            }
            catch (Exception e) { Faults.Note(e); }
        }
        private static bool _loggedLocales;

        public void BeginCapture()
        {
            // A second click while capturing is ignored.
            if (_capturing) return;
            _capturing = true;
            // Unscaled time keeps the grace period running when the game's time scale is zero.
            _armedAt = Time.unscaledTime;

            if (_big != null)
                _big.state = MenuBigButton.State.Selected;
            SetText("...");
        }

        private void Update()
        {
            // Runs every frame, so a language change reaches the title while the page is open.
            ApplyTitle();

            if (!_capturing)
            {
                // Refreshed every frame, so a key changed some other way, such as in the config,
                // shows up here.
                Show();
                return;
            }

            // Keyboard only: Escape cancels and any other key is bound.
            var keyboard = Keyboard.current;
            // Without a keyboard, capture ends at once and does not wait forever.
            if (keyboard == null)
            {
                Cancel();
                return;
            }
            if (Time.unscaledTime - _armedAt < 0.1f)
                return;

            // Only one key is taken: the first pressed one in allKeys order, then the method
            // returns.
            foreach (var key in keyboard.allKeys)
            {
                if (!key.wasPressedThisFrame) continue;

                if (key.keyCode == Key.Escape)
                    Cancel();
                else
                {
                    Plugin.MenuKey.Value = key.keyCode;
                    Plugin.Log.LogInfo($"[LanviVan] Menu key set to {key.keyCode} from the game's settings.");
                    Finish();
                }
                return;
            }
        }

        /// <summary>
        /// Cancelling leaves the saved key as it was and only restores the display.
        /// </summary>
        private void Cancel() => Finish();

        private void Finish()
        {
            _capturing = false;
            if (_big != null) _big.state = MenuBigButton.State.Idle;
            Show();
        }

        /// <summary>
        /// Shows the Key enum name, e.g. "F1".
        /// </summary>
        private void Show() => SetText(Plugin.MenuKey.Value.ToString());

        private void SetText(string text)
        {
            if (_big == null) return;
            _big.buttonName = text;
            if (_big.menuButton != null && _big.menuButton.buttonText != null)
                _big.menuButton.buttonText.text = text;
        }

        // How far apart the page's rows sit: the smallest gap of at least one unit between two
        // adjacent rows, 32 when there is none. Read from the page, it holds for whatever the
        // game builds.
        internal static float RowPitch(List<Transform> orderedTopDown)
        {
            var pitch = float.MaxValue;
            for (var i = 1; i < orderedTopDown.Count; i++)
            {
                // Rows at y 0, -40, -80 give 40. Gaps under 1 are skipped, such as rows stacked at
                // the same height. With one row, or no usable gap, the result is 32.
                var gap = orderedTopDown[i - 1].localPosition.y - orderedTopDown[i].localPosition.y;
                if (gap >= 1f && gap < pitch) pitch = gap;
            }
            return pitch != float.MaxValue ? pitch : 32f;
        }

        // Below every row the page shows, so the copy lands at the foot of the list. The
        // page's fixed top children and scroll-skipped ones don't count; the fallback is used
        // when nothing lower shows.
        internal static float LowestShowing(Transform parent, float fallback)
        {
            var lowest = fallback;
            foreach (Transform child in parent)
            {
                // Inactive children take no space, so they can't set the foot of the list.
                if (child == null || !child.gameObject.activeSelf) continue;
                // Only UI elements are counted.
                if (child.GetComponent<RectTransform>() == null) continue;

                var name = child.name;
                if (name == "[ALWAYS TOP CHILD]" || name == "[ALWAYS SECOND CHILD]") continue;
                if (name.EndsWith("[SCROLL SKIP SELF]")) continue;

                if (child.localPosition.y < lowest) lowest = child.localPosition.y;
            }
            return lowest;
        }

        internal static IEnumerator AddTo(MenuPageSettingsControls page)
        {
            // The page builds its rows over its first frame.
            yield return null;

            // Checked after the wait, since the page may be gone or the setting turned off by
            // then.
            if (page == null || !Plugin.Ready || !Plugin.ShowMenuKeyInSettings.Value) yield break;
            // A row that already carries our name means this page has its copy, so no second one
            // is made.
            if (page.GetComponentsInChildren<Transform>(true).Any(t => t.name == RowName)) yield break;

            // Only active rows are copied, so the template is a row that shows.
            var keybinds = page.GetComponentsInChildren<MenuKeybind>(false);
            if (keybinds.Length == 0)
            {
                Plugin.Log.LogWarning("[LanviVan] No keybind rows to copy — leaving the settings page alone.");
                yield break;
            }

            var parent = keybinds[0].transform.parent;
            // Only rows under the first row's parent count, so the gaps are measured within one
            // list.
            var topDown = keybinds.Select(r => r.transform).Where(t => t.parent == parent)
                .OrderByDescending(t => t.localPosition.y).ToList();
            // The list runs from highest to lowest y, so the last entry is the lowest row.
            var template = topDown.Last();

            // The page paces its rows itself, so the pace is taken from the rows instead
            // of being written down as a constant.
            var step = RowPitch(topDown);
            // One step below the lowest showing child. The template's own height is used if
            // nothing lower shows.
            var y = LowestShowing(parent, template.localPosition.y) - step;

            GameObject row;
            MenuScrollBox scroll;
            try
            {
                row = Instantiate(template.gameObject, parent);
                row.name = RowName;
                row.transform.localPosition = new Vector3(template.localPosition.x, y, template.localPosition.z);
                row.transform.localScale = template.localScale;

                // The copy is a new row, not the game's control — take off what drives it.
                var keybind = row.GetComponent<MenuKeybind>();
                // Object.Destroy takes effect at the end of the frame, so the following lookups
                // still see the copy as it was cloned.
                if (keybind != null) Destroy(keybind);

                var big = row.GetComponent<MenuBigButton>();
                if (big == null)
                {
                    // A copy with no MenuBigButton has nothing to drive, so it is removed instead
                    // of left on the page.
                    Destroy(row);
                    Plugin.Log.LogWarning("[LanviVan] Cloned row had no MenuBigButton — skipped.");
                    yield break;
                }

                // Localization components would rewrite the text and step on the title, so
                // any component whose type name holds "Localize" goes.
                foreach (var comp in row.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (comp == null) continue;
                    var n = comp.GetType().Name;
                    if (n.IndexOf("Localize", StringComparison.OrdinalIgnoreCase) >= 0)
                        Destroy(comp);
                }

                var binder = row.AddComponent<KeybindRow>();
                // Bound after the removals, so the title is not taken over by the game's
                // localization or keybind code.
                binder.Bind(big);

                var button = big.menuButton != null ? big.menuButton.button : null;
                if (button != null)
                    button.onClick.AddListener(binder.BeginCapture);
                else
                    Plugin.Log.LogWarning("[LanviVan] Keybind row has no button to click.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[LanviVan] Couldn't add the keybind row: " + e.Message);
                yield break;
            }

            scroll = page.GetComponentInChildren<MenuScrollBox>(true);
            // The scroll height is recomputed so the list can scroll down to the new row. A
            // failure here is only noted.
            if (scroll != null) { try { scroll.RecalculateScrollHeight(false); } catch (Exception e) { Faults.Note(e); } }

            LogLocales();
            Plugin.Log.LogInfo("[LanviVan] Added the menu key to the game's Controls settings.");
        }
    }

    // Controls settings page: add the menu key row, built from the page's own keybind rows.
    [HarmonyPatch(typeof(MenuPageSettingsControls), "Start")]
    internal static class ControlsPagePatch
    {
        private static void Postfix(MenuPageSettingsControls __instance)
        {
            if (!Plugin.Ready) return;
            try
            {
                // The page lays its rows out over its first frame, so the row is
                // added on the next one.
                __instance.StartCoroutine(KeybindRow.AddTo(__instance));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LanviVan] Controls page hook failed: " + e.Message); }
        }
    }
}
