using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using SoloShared;

namespace LanviVan
{
    // Layout is automatic. Options flow left to right in "rows" — runs of
    // buttons that sit side by side — and wrap to a new line when the next
    // one wouldn't fit. Inside a row nothing takes more width than its
    // label, so a row always reads as one group.
    internal static class Ui
    {
        /// <summary>
        /// Only true between BeginRow and EndRow. While it is false, Place does no wrapping, so
        /// controls outside a row are laid out by Unity alone.
        /// </summary>
        private static bool _inRow;
        /// <summary>
        /// Width already used on the current line, margins included. Reset to 0 on every new line.
        /// </summary>
        private static float _x;
        private static readonly Stack<float> _widths = new Stack<float>();

        internal static float Width { get; private set; } = 600f;

        // Sets the layout width directly and drops any card widths still
        // pushed. Never narrower than 80.
        internal static void SetWidth(float w)
        {
            // Any card width still pushed is dropped here, so an EndCard after this call has
            // nothing to restore.
            _widths.Clear();
            Width = Mathf.Max(80f, w);
        }

        private static void PushWidth(float w)
        {
            _widths.Push(Width);
            Width = Mathf.Max(80f, w);
        }

        private static void PopWidth()
        {
            // With an empty stack the current Width stays as it is.
            if (_widths.Count > 0) Width = _widths.Pop();
        }

        // Widths are in layout units; U() turns them into pixels.
        internal static float U(float units) => MenuSkin.U(units);
        internal static GUILayoutOption W(float units) => GUILayout.Width(U(units));

        internal static void BeginRow()
        {
            if (_inRow) EndRow();
            GUILayout.BeginHorizontal();
            _inRow = true;
            _x = 0f;
        }

        internal static void EndRow()
        {
            if (!_inRow) return;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            _inRow = false;
        }

        private static void Place(float w)
        {
            if (!_inRow) return;
            // The _x > 0 test keeps a control wider than Width on its own line instead of wrapping
            // before it again and again. Example: Width 600, _x 500, w 150 gives a new line with
            // _x = 150.
            if (_x > 0f && _x + w > Width)
            {
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                _x = 0f;
            }
            _x += w;
        }

        // Forces the next option onto a new line.
        internal static void Break()
        {
            // Any width added to this value still exceeds Width, so the next Place wraps. A row
            // that is still empty is left alone, so no blank line is made.
            if (_inRow && _x > 0f) _x = float.MaxValue / 4f;
        }

        // Each control is sized to its own content: translation changes
        // widths, and sizes that only hold for one language crop the
        // others. CalcSize includes padding but not margins, so callers
        // add the margins when placing — otherwise controls in a row touch.
        // minUnits is a floor, not a target: short labels keep a familiar
        // footprint, long ones grow instead of clipping.
        private static float Measure(GUIStyle style, GUIContent c, float minUnits = 0f)
        {
            return Mathf.Max(style.CalcSize(c).x, U(minUnits));
        }

        internal static bool Button(string text, GUIStyle style = null, float minUnits = 0f)
        {
            style = style ?? GUI.skin.button;
            var content = new GUIContent(Loc.T(text));
            float w = Measure(style, content, minUnits);
            // Margins are counted for the row but kept out of the control's own Width, as the
            // comment above Measure says.
            Place(w + style.margin.horizontal);
            return GUILayout.Button(content, style, GUILayout.Width(w));
        }

        // On/off — tinted when on so the state is clear at a glance.
        internal static bool Toggle(string text, bool on, float minUnits = 0f)
        {
            return Button(text, on ? MenuSkin.ButtonOn : GUI.skin.button, minUnits);
        }

        // A setting the host owns.
        internal static void HostToggle(string text, ConfigEntry<bool> entry)
        {
            bool cur = Hosted.Get(entry);
            // Writes only on a click, and always through Hosted, never through the entry itself.
            if (Toggle(text, cur)) Hosted.Set(entry, !cur);
        }

        // Per-player, always editable.
        internal static void LocalToggle(string text, ConfigEntry<bool> entry)
        {
            if (Toggle(text, entry.Value)) entry.Value = !entry.Value;
        }

        // Destructive actions (delete everything) use this.
        internal static bool Danger(string text, float minUnits = 0f)
        {
            return Button(text, MenuSkin.ButtonDanger, minUnits);
        }

        internal static void Text(string text, GUIStyle style = null, float minUnits = 0f)
        {
            style = style ?? GUI.skin.label;
            var content = new GUIContent(Loc.T(text));
            float w = Measure(style, content, minUnits);
            Place(w + style.margin.horizontal);
            GUILayout.Label(content, style, GUILayout.Width(w));
        }

        internal static string Field(string value, float units)
        {
            var style = GUI.skin.textField;
            // A fixed size: typed text does not widen the field, so the row does not reflow while
            // typing.
            Place(U(units) + style.margin.horizontal);
            return GUILayout.TextField(value ?? "", style, W(units));
        }

        internal static int Stepper(string label, int value, int min, int max, int step = 1, string zeroText = null)
        {
            var lbl = GUI.skin.label;
            var btn = GUI.skin.button;
            // zeroText replaces the number only when the value is exactly 0.
            string txt = (value == 0 && zeroText != null) ? Loc.T(zeroText) : value.ToString();
            var labelContent = new GUIContent(Loc.T(label));
            // An empty label takes no width, and in the next call its margin is not counted
            // either.
            float labelW = string.IsNullOrEmpty(label) ? 0f : lbl.CalcSize(labelContent).x;
            float btnW = Measure(btn, new GUIContent("−"), 22f);
            float valW = Mathf.Max(MenuSkin.Value.CalcSize(new GUIContent(txt)).x, U(30f));
            // This is the same total as the controls drawn below: an optional label, two buttons
            // and the value, each with its margins, so the row wraps as one unit.
            Place(labelW + (labelW > 0f ? lbl.margin.horizontal : 0) + 2f * (btnW + btn.margin.horizontal) +
                  valW + MenuSkin.Value.margin.horizontal);
            if (labelW > 0f) GUILayout.Label(labelContent, lbl, GUILayout.Width(labelW));
            int res = value;
            // Both buttons step from the incoming value and clamp to the bounds. Example: value 3,
            // step 5, min 0 gives 0.
            if (GUILayout.Button("−", btn, GUILayout.Width(btnW))) res = Mathf.Max(min, value - step);
            GUILayout.Label(txt, MenuSkin.Value, GUILayout.Width(valW));
            if (GUILayout.Button("+", btn, GUILayout.Width(btnW))) res = Mathf.Min(max, value + step);
            return res;
        }

        internal static void HostStepper(string label, ConfigEntry<int> entry, int min, int max, int step = 1, string zeroText = null)
        {
            int cur = Hosted.Get(entry);
            int nv = Stepper(label, cur, min, max, step, zeroText);
            if (nv != cur) Hosted.Set(entry, nv);
        }

        internal static float Slider(string label, float value, float min, float max, float units = 140f)
        {
            var lbl = GUI.skin.label;
            var labelContent = new GUIContent(Loc.T(label));
            float labelW = lbl.CalcSize(labelContent).x;
            var slider = GUI.skin.horizontalSlider;
            Place(labelW + lbl.margin.horizontal + U(units) + slider.margin.horizontal);
            GUILayout.Label(labelContent, lbl, GUILayout.Width(labelW));
            return GUILayout.HorizontalSlider(value, min, max, W(units));
        }

        // A slider that shows its result while you drag. The dragged value is
        // queued per id (snapped when snap > 0) and only handed back once the
        // drag has ended; until then the caller keeps getting its own value.
        // label holds {0} for the live value, formatted with format.
        internal static float DeferredSlider(string id, string label, float value,
            float min, float max, float units, float snap, string format)
        {
            // A queued value from an earlier pass wins over the caller's value, so the thumb stays
            // where it was dragged.
            bool queued = _pending.TryGetValue(id, out float val);
            if (!queued) val = value;

            float drawn = Slider(string.Format(label, val.ToString(format)), val, min, max, units);
            // Approximately, not ==, so float noise from the slider does not queue a value.
            if (!Mathf.Approximately(drawn, val))
            {
                // Example: drawn 0.37 with snap 0.25 rounds 1.48 to 1, so 0.25 is queued.
                val = snap > 0f ? Mathf.Round(drawn / snap) * snap : drawn;
                _pending[id] = val;
                queued = true;
            }

            // hotControl 0 means no control holds the mouse, so the drag is over. The queued value
            // is handed back once and then dropped.
            if (queued && GUIUtility.hotControl == 0)
            {
                _pending.Remove(id);
                return val;
            }
            return value;
        }

        internal static void Heading(string text)
        {
            EndRow();
            // MaxWidth, not Width: there's a longest heading in every
            // language, and fixing the width to it would throw the Back
            // button past the panel's edge wherever it's shorter.
            GUILayout.Label(Loc.T(text), MenuSkin.Heading, GUILayout.MaxWidth(Width));
        }

        internal static void SubHeading(string text)
        {
            EndRow();
            GUILayout.Label(Loc.T(text), MenuSkin.SubHeading, GUILayout.MaxWidth(Width));
        }

        internal static void Hint(string text)
        {
            EndRow();
            GUILayout.Label(Loc.T(text), MenuSkin.Hint, GUILayout.Width(Width));
        }

        // Body text, wrapped to the panel.
        internal static void Line(string text)
        {
            EndRow();
            GUILayout.Label(Loc.T(text), MenuSkin.Wrapped, GUILayout.Width(Width));
        }

        internal static void Gap(float units = 6f)
        {
            EndRow();
            GUILayout.Space(U(units));
        }

        // A grouped block: buttons inside flow left to right and wrap to
        // the card's width — so several rows of related options read as one
        // card. Put EndCard at the end.
        internal static void BeginCard()
        {
            EndRow();
            var card = MenuSkin.Card;
            GUILayout.BeginVertical(card, GUILayout.Width(Width));
            // Inner rows wrap at the card's content width. Example: Width 600 with padding 20
            // gives 580. The outer width comes back in EndCard.
            PushWidth(Width - card.padding.horizontal);
        }

        internal static void EndCard()
        {
            EndRow();
            // Pop before EndVertical so the code after the card lays out at the outer width again.
            PopWidth();
            GUILayout.EndVertical();
        }

        // A single-choice group: an optional small caption followed by one
        // button per option, the current one highlighted. Returns the newly
        // picked value, or null if nothing changed.
        internal static string Pick(string label, string current, IList<string> options, Func<string, string> display = null)
        {
            if (!string.IsNullOrEmpty(label))
                Text("<color=#9aa0aa>" + Loc.T(label) + "</color>");
            string result = null;
            foreach (var opt in options)
            {
                // Case is ignored, so a stored value in another case still shows as selected.
                bool on = string.Equals(opt, current, StringComparison.OrdinalIgnoreCase);
                // Clicking the option that is already on returns nothing, so the setting is not
                // written again.
                if (Toggle(display != null ? display(opt) : opt, on) && !on) result = opt;
            }
            return result;
        }

        // Host-owned setting picker.
        internal static void HostPick(string label, ConfigEntry<string> entry, IList<string> options, Func<string, string> display = null)
        {
            string next = Pick(label, Hosted.Get(entry), options, display);
            if (next != null) Hosted.Set(entry, next);
        }

        // Per-player setting picker.
        internal static void LocalPick(string label, ConfigEntry<string> entry, IList<string> options)
        {
            string next = Pick(label, entry.Value, options);
            if (next != null) entry.Value = next;
        }

        // A row of choice buttons, highlighting the current one. Returns the
        // new index (== current when nothing was clicked). Starts a fresh
        // row, so the previous block does not wedge its buttons onto this
        // one's line, and closes it again afterwards.
        internal static int Choice(int current, string[] labels)
        {
            BeginRow();
            int result = current;
            for (int i = 0; i < labels.Length; i++)
            {
                if (Toggle(labels[i], i == current) && i != current) result = i;
            }
            EndRow();
            return result;
        }

        internal static void Reset()
        {
            // Clears the row and card state for a fresh pass. _pending is kept, so a drag in
            // progress carries over.
            _inRow = false;
            _x = 0f;
            _widths.Clear();
        }

        // Mid-drag slider values, carried across OnGUI passes.
        static readonly Dictionary<string, float> _pending = new Dictionary<string, float>();
    }
}
