/*
 * Adds a row for the mod's menu key to the game's Controls settings page and lets the player
 * rebind that key there. A Harmony postfix on the page's Start launches a coroutine that waits a
 * frame, clones the lowest existing keybind row and strips its MenuKeybind and any component whose
 * type name contains "Localize". It then attaches a KeybindRow and hooks the row's button click to
 * BeginCapture. Each frame the KeybindRow refreshes its title for the selected locale, then either
 * shows Plugin.MenuKey or, while capturing, writes the next pressed key into it. Bind must run
 * first, since until then _big is null and SetText does nothing.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace LanviVan
{
    [HarmonyPatch(typeof(MenuPageSettingsControls), "Start")]
    internal static class ControlsPagePatch
    {
        private static void Postfix(MenuPageSettingsControls __instance)
        {
            // Nothing is scheduled until the plugin reports ready; AddTo checks Ready again after
            // its one-frame wait.
            if (!Plugin.Ready)
                return;
            try
            {
                // Next frame: the page has its layout by then.
                __instance.StartCoroutine(KeybindRow.AddTo(__instance));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[LanviVan] Controls page hook failed: {e.Message}"); }
        }
    }

    /// <summary>A row in the game's own Controls settings for LanviVan's menu key.</summary>
    internal sealed class KeybindRow : MonoBehaviour
    {
        /// <summary>
        /// The clone is given this name, and AddTo searches for it so a second Start on the same
        /// page does not add a second row.
        /// </summary>
        private const string RowName = "LanviVan Menu Keybind";

        /// <summary>
        /// Title texts are every TextMeshProUGUI under the row, inactive ones included, except the
        /// key's own text. A null big leaves an empty title list, so ApplyTitle and SetText do
        /// nothing to the row.
        /// </summary>
        public void Bind(MenuBigButton big)
        {
            _big = big;
            _button = big != null ? big.menuButton : null;

            // The title lives in a separate text component from the key.
            // Collect every other text in the row so we can fill them all in.
            var keyText = _button != null ? _button.buttonText : null;
            _titles = big == null
                ? new TMPro.TextMeshProUGUI[0]
                : big.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)
                    .Where(t => t != null && t != keyText).ToArray();
            ApplyTitle();
            Show();
        }

        private MenuBigButton _big;
        private MenuButton _button;
        private TMPro.TextMeshProUGUI[] _titles = new TMPro.TextMeshProUGUI[0];
        private string _title = "LanviVan Menu";
        /// <summary>
        /// Starts null, so the first ApplyTitle always calls Translate, even when CurrentLocale
        /// returns "".
        /// </summary>
        private string _titleLocale;
        private bool _capturing;
        /// <summary>
        /// Unscaled time keeps the capture delay working while the game's time scale is zero.
        /// </summary>
        private float _armedAt;
        /// <summary>
        /// Static, so LogLocales logs only once however many rows or pages are created.
        /// </summary>
        private static bool _loggedLocales;

        /// <summary>
        /// Runs every Update; Translate reruns only when the locale code changes, and texts are
        /// written only when they differ from the title.
        /// </summary>
        private void ApplyTitle()
        {
            string locale = CurrentLocale();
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

        private static string CurrentLocale()
        {
            // Any failure or a missing selected locale yields "", which Translate maps to the
            // default label.
            try
            {
                var settings = LocalizationSettings.SelectedLocale;
                return settings != null ? settings.Identifier.Code : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// An entry for the exact locale ("en-US", "pt-BR") wins; failing that,
        /// the first entry for the same language; failing that, the default label.
        /// </summary>
        private static string Translate(string locale)
        {
            string fallback = Plugin.MenuKeyRowLabel.Value;
            if (string.IsNullOrEmpty(locale))
                return fallback;

            // Example: translations "pt-PT=A|pt-BR=B" with locale "pt-BR" skip past A (kept as
            // same-language) and return B; locale "pt-AO" returns A; locale "de" returns the
            // default label.
            string language = locale.Split('-')[0];
            string sameLanguage = null;
            foreach (var pair in (Plugin.MenuKeyRowTranslations.Value ?? "").Split('|'))
            {
                int eq = pair.IndexOf('=');
                // Skips entries with no '=' or with '=' as their first character.
                if (eq <= 0)
                    continue;
                string code = pair.Substring(0, eq).Trim();
                string text = pair.Substring(eq + 1).Trim();
                if (code.Length == 0 || text.Length == 0)
                    continue;
                if (code.Equals(locale, StringComparison.OrdinalIgnoreCase))
                    return text;
                if (sameLanguage == null && code.Split('-')[0].Equals(language, StringComparison.OrdinalIgnoreCase))
                    sameLanguage = text;
            }
            return sameLanguage ?? fallback;
        }

        /// <summary>
        /// The game's registered languages, logged once so the codes for the
        /// translations setting can be read from the log rather than guessed.
        /// </summary>
        internal static void LogLocales()
        {
            if (_loggedLocales)
                return;
            // Set before the try so a failed lookup is not retried.
            _loggedLocales = true;
            try
            {
                var provider = LocalizationSettings.AvailableLocales;
                if (provider == null || provider.Locales == null)
                    return;
                var codes = provider.Locales
                    .Where(l => l != null)
                    .Select(l => l.Identifier.Code);
                Plugin.Log.LogInfo($"[LanviVan] Game languages: {string.Join(", ", codes)}");
            }
            catch { }
        }

        public void BeginCapture()
        {
            // A second click while capturing does not restart the delay.
            if (_capturing)
                return;
            _capturing = true;
            _armedAt = Time.unscaledTime;
            if (_big != null)
                _big.state = MenuBigButton.State.active;
            SetText("...");
        }

        private void Update()
        {
            ApplyTitle();

            // Showing the key every frame keeps the row current if Plugin.MenuKey changes
            // elsewhere.
            if (!_capturing)
            {
                Show();
                return;
            }

            var kb = Keyboard.current;
            if (kb == null)
            {
                Cancel();
                return;
            }

            // Let the click that opened capture finish first.
            if (Time.unscaledTime - _armedAt < 0.1f)
                return;

            // The first pressed key in allKeys order wins; Escape ends capture instead of being
            // bound, so it cannot become the menu key from this row.
            foreach (var control in kb.allKeys)
            {
                if (!control.wasPressedThisFrame)
                    continue;
                if (control.keyCode == Key.Escape)
                {
                    Cancel();
                    return;
                }
                Plugin.MenuKey.Value = control.keyCode;
                Plugin.Log.LogInfo($"[LanviVan] Menu key set to {control.keyCode} from the game's settings.");
                Finish();
                return;
            }
        }

        private void Cancel()
        {
            // Only Update writes Plugin.MenuKey, so cancelling leaves the stored key unchanged.
            Finish();
        }

        private void Finish()
        {
            _capturing = false;
            if (_big != null)
                _big.state = MenuBigButton.State.inactive;
            Show();
        }

        private void Show()
        {
            SetText(Plugin.MenuKey.Value.ToString());
        }

        private void SetText(string text)
        {
            // Both the button's name and its visible text are set so they stay in step.
            if (_big == null)
                return;
            _big.buttonName = text;
            if (_big.menuButton != null && _big.menuButton.buttonText != null)
                _big.menuButton.buttonText.text = text;
        }

        /// <summary>
        /// Clone a keybind row already on the page (so it carries the game's own
        /// style) and turn it into ours, placed below the existing rows; the
        /// page's scroll box is then told to recalculate its height.
        /// </summary>
        internal static IEnumerator AddTo(MenuPageSettingsControls page)
        {
            // Waits one frame before cloning.
            yield return null;
            // The page may be gone, or the setting turned off, by the time the coroutine resumes.
            if (page == null || !Plugin.Ready || !Plugin.ShowMenuKeyInSettings.Value)
                yield break;

            if (page.GetComponentsInChildren<Transform>(true).Any(t => t.name == RowName))
                yield break;

            var existing = page.GetComponentsInChildren<MenuKeybind>(true);
            if (existing.Length == 0)
            {
                Plugin.Log.LogWarning("[LanviVan] No keybind rows to copy — leaving the settings page alone.");
                yield break;
            }

            // Rows are sorted from top to bottom, so last is the lowest. Spacing comes from the
            // first two rows: y 0 and -50 give 50, and the clone of a row at y -200 goes to -250.
            // With one row, or a gap under 1, the distance is 60.
            var rows = existing.Select(r => r.transform).OrderByDescending(t => t.localPosition.y).ToList();
            var last = rows.Last();
            float spacing = rows.Count > 1 ? rows[0].localPosition.y - rows[1].localPosition.y : -60f;
            if (Mathf.Abs(spacing) < 1f)
                spacing = -60f;

            try
            {
                // The clone is parented beside the copied row so it shares the page's layout
                // space.
                var clone = UnityEngine.Object.Instantiate(last.gameObject, last.parent);
                clone.name = RowName;
                clone.transform.localPosition = last.localPosition - new Vector3(0, Mathf.Abs(spacing), 0);
                clone.transform.localScale = last.localScale;

                // The row's own behaviour rebinds to the saved key and won't let go.
                var remove = clone.GetComponent<MenuKeybind>();
                if (remove != null)
                    UnityEngine.Object.Destroy(remove);

                var big = clone.GetComponent<MenuBigButton>();
                if (big == null)
                {
                    // With no MenuBigButton the clone is removed and the coroutine ends before the
                    // scroll box is touched.
                    UnityEngine.Object.Destroy(clone);
                    Plugin.Log.LogWarning("[LanviVan] Cloned row had no MenuBigButton — skipped.");
                    yield break;
                }

                // Any localized component the row carries would paint over the
                // text we set. Matched by type name.
                foreach (var m in clone.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (m == null)
                        continue;
                    // The name match is case-insensitive and removes any such component anywhere
                    // in the clone.
                    if (m.GetType().Name.IndexOf("Localize", StringComparison.OrdinalIgnoreCase) >= 0)
                        UnityEngine.Object.Destroy(m);
                }

                var handler = clone.AddComponent<KeybindRow>();
                handler.Bind(big);

                // Without a button the row still shows the key but cannot start capture.
                var button = big.menuButton != null ? big.menuButton.button : null;
                if (button != null)
                    button.onClick.AddListener(handler.BeginCapture);
                else
                    Plugin.Log.LogWarning("[LanviVan] Keybind row has no button to click.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[LanviVan] Couldn't add the keybind row: {e.Message}");
                // On failure the coroutine ends without recalculating the scroll box or logging
                // success.
                yield break;
            }

            // The scroll height is recalculated so the new row below the old last one can be
            // reached; errors from it are ignored.
            var box = page.GetComponentInChildren<MenuScrollBox>(true);
            if (box != null)
            {
                try { box.RecalculateScrollHeight(); } catch { }
            }

            LogLocales();
            Plugin.Log.LogInfo("[LanviVan] Added the menu key to the game's Controls settings.");
        }
    }
}
