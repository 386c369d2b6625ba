using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace LanviVan
{
    /// <summary>
    /// The mod menu's shared dark glass look and its UI scale.
    ///
    ///   Scale   — <see cref="Plugin.MenuScale"/>, clamped to 0.75x–3x. Multiplies
    ///             every size: font size, padding, row height.
    ///   Opacity — <see cref="Plugin.MenuOpacity"/>, the overall translucency of
    ///             the menu (0.0–1.0): every panel/card/button/field fill.
    ///
    /// Both knobs are live: the skin is rebuilt lazily when either of them or the
    /// game-style toggle changes.
    /// </summary>
    internal static class MenuSkin
    {
        /// <summary>Point size of default text before scaling.</summary>
        internal const float BaseFont = 14f;
        internal const float MinScale = 0.75f;
        internal const float MaxScale = 3f;

        // Palette: green headings, amber sub-headings, light ink text. Panel
        // bodies take Plugin.MenuOpacity while text colours stay solid.
        internal static readonly Color Green = new Color(0.42f, 0.94f, 0.56f, 1f);
        internal static readonly Color Amber = new Color(1f, 0.75f, 0.32f, 1f);
        internal static readonly Color Ink = new Color(0.88f, 0.90f, 0.93f, 1f);
        internal static readonly Color InkDim = new Color(0.6f, 0.63f, 0.68f, 1f);

        // One dark glass body, hairline edges, soft-green actives.
        private static Color Panel => new Color(0.055f, 0.062f, 0.075f, Alpha);
        private static Color PanelEdge => new Color(1f, 1f, 1f, Mathf.Min(1f, Alpha * 0.14f));
        private static Color CardFill => new Color(1f, 1f, 1f, Alpha * 0.035f);
        private static Color CardEdge => new Color(1f, 1f, 1f, Alpha * 0.10f);
        private static Color BtnFill => new Color(1f, 1f, 1f, Alpha * 0.07f);
        private static Color BtnFillEdge => new Color(1f, 1f, 1f, Alpha * 0.16f);
        private static Color BtnHover => new Color(0.3f, 0.85f, 0.45f, Mathf.Min(1f, Alpha * 0.26f));
        private static Color BtnActive => new Color(0.32f, 0.88f, 0.48f, Mathf.Min(1f, Alpha * 0.85f));
        private static Color Field => new Color(0f, 0f, 0f, Mathf.Min(1f, Alpha * 0.45f));

        /// <summary>Overall panel translucency (0..1) from the live config knob.</summary>
        private static float Alpha => Plugin.MenuOpacity != null ? Mathf.Clamp01(Plugin.MenuOpacity.Value) : 0.9f;

        /// <summary>The title band's gap, scaled with the menu.</summary>
        internal static float TitleGap => 12.6f * Scale;

        /// <summary>Effective UI scale, clamped to the supported range; 2 when the
        /// config entry is not bound.</summary>
        internal static float Scale =>
            Plugin.MenuScale != null ? Mathf.Clamp(Plugin.MenuScale.Value, MinScale, MaxScale) : 2f;

        /// <summary>Scales a size given in menu units and rounds it to whole pixels.</summary>
        internal static float U(float units) => Mathf.Round(units * Scale);

        /// <summary>Integer IMGUI layout value (padding, border): rounds, 0 floor.</summary>
        private static int Px(float units) => Mathf.Max(0, Mathf.RoundToInt(units * Scale));

        private static RectOffset Pad(float l, float r, float t, float b)
            => new RectOffset(Px(l), Px(r), Px(t), Px(b));

        /// <summary>Section title — bold, green when styled.</summary>
        internal static GUIStyle Heading { get; private set; }
        /// <summary>Group separator label — bold, amber when styled.</summary>
        internal static GUIStyle SubHeading { get; private set; }
        /// <summary>Small explanation under a button.</summary>
        internal static GUIStyle Hint { get; private set; }
        /// <summary>An ON toggle — green fill, white text.</summary>
        internal static GUIStyle ButtonOn { get; private set; }
        /// <summary>Destructive action — red text.</summary>
        internal static GUIStyle ButtonDanger { get; private set; }
        /// <summary>List row — anchored left.</summary>
        internal static GUIStyle ListButton { get; private set; }
        /// <summary>Toggle/slider value readout, centered and bold.</summary>
        internal static GUIStyle Value { get; private set; }
        /// <summary>Section card — a bordered box grouping rows.</summary>
        internal static GUIStyle Card { get; private set; }
        /// <summary>Word-wrapped body text.</summary>
        internal static GUIStyle Wrapped { get; private set; }

        public static GUISkin Skin
        {
            get
            {
                // An unbound toggle counts as on.
                bool gameStyle = Plugin.MenuGameStyle == null || Plugin.MenuGameStyle.Value;
                // Approximately keeps float noise in the config values from triggering a rebuild,
                // and each rebuild recreates every texture.
                if (_skin == null || !Mathf.Approximately(_builtAlpha, Alpha) ||
                    !Mathf.Approximately(_builtScale, Scale) || _builtStyled != gameStyle)
                {
                    // Building from our own skin would copy an already painted skin and then
                    // destroy that source in Release, so only the game's skin is used as the
                    // source. While GUI.skin is ours, the stale skin is returned, and the rebuild
                    // waits for a call made under the game's skin.
                    GUISkin src = GUI.skin == _skin ? null : GUI.skin;
                    if (src == null) return _skin;
                    // Record the inputs before building. Build reads Alpha and Scale again, so the
                    // textures match what was recorded.
                    _builtAlpha = Alpha;
                    _builtScale = Scale;
                    _builtStyled = gameStyle;
                    // Release must run before Build. Build refills _owned, so releasing afterwards
                    // would destroy the textures just made.
                    Release();
                    _skin = Build(src, gameStyle);
                }
                return _skin;
            }
        }

        private static void Release()
        {
            foreach (Texture2D t in _owned) if (t != null) UnityEngine.Object.Destroy(t);
            _owned.Clear();
            if (_skin != null) UnityEngine.Object.Destroy(_skin);
            _skin = null;
        }

        /// <summary>
        /// Every texture made for the skin or a derived style must pass through here, or Release
        /// never frees it. HideAndDontSave textures are not unloaded with scenes.
        /// </summary>
        private static Texture2D Own(Texture2D t)
        {
            _owned.Add(t);
            return t;
        }

        /// <summary>The game's own face, resolved by ResolveGameFont and kept once found.</summary>
        private static Font GameFont()
        {
            // Only a found font is cached. A failed lookup is retried on every rebuild, repeating
            // the object scans each time.
            if (!_fontFound)
            {
                _font = ResolveGameFont();
                _fontFound = _font != null;
            }
            return _font;
        }

        /// <summary>Picks the font the game's text uses: first the font of a TMP text
        /// whose asset has a source font and is not a stock default, then any such TMP
        /// asset, then any TMP source font, then a loaded font named like "teko", and
        /// finally any loaded font. Returns null when nothing is found.</summary>
        private static Font ResolveGameFont()
        {
            try
            {
                var assets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                TMP_FontAsset inUse = Resources.FindObjectsOfTypeAll<TMP_Text>()
                    .Where(t => t != null && t.font != null && t.font.sourceFontFile != null)
                    .Select(t => t.font).FirstOrDefault(f => !IsDefaultFont(f.name));
                if (inUse != null && inUse.sourceFontFile != null)
                {
                    Plugin.Log.LogInfo("[LanviVan] Menu font: using in-use game font '" +
                        inUse.sourceFontFile.name + "' (asset '" + inUse.name + "').");
                    return inUse.sourceFontFile;
                }
                TMP_FontAsset renderable = assets.FirstOrDefault(a =>
                    a != null && a.sourceFontFile != null && !IsDefaultFont(a.name));
                if (renderable != null)
                {
                    Plugin.Log.LogInfo("[LanviVan] Menu font: using game font '" +
                        renderable.sourceFontFile.name + "' (asset '" + renderable.name + "').");
                    return renderable.sourceFontFile;
                }
                // No game font with source data; take any stock source font.
                Font stock = assets.Select(a => a != null ? a.sourceFontFile : null)
                    .FirstOrDefault(f => f != null);
                if (stock != null)
                {
                    Plugin.Log.LogWarning("[LanviVan] Menu font: only stock font available ('" +
                        stock.name + "') — the game's typeface has no usable source font in this build.");
                    return stock;
                }
                // Last resort: anything loaded.
                var fonts = Resources.FindObjectsOfTypeAll<Font>().Where(f => f != null).ToList();
                Font pick = fonts.FirstOrDefault(f =>
                    f.name.IndexOf("teko", StringComparison.OrdinalIgnoreCase) >= 0);
                if (pick != null)
                {
                    Plugin.Log.LogInfo("[LanviVan] Menu font: using loaded font '" + pick.name + "'.");
                    return pick;
                }
                if (fonts.Count > 0)
                {
                    Plugin.Log.LogInfo("[LanviVan] Menu font: falling back to '" + fonts[0].name + "'. " +
                        "(" + assets.Length + " TMP assets seen, none exposed a source font.)");
                    return fonts[0];
                }
                Plugin.Log.LogWarning("[LanviVan] Menu font: no usable Font found — using IMGUI default.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LanviVan] Menu font lookup failed: " + ex.Message);
            }
            return null;
        }

        private static bool IsDefaultFont(string name)
        {
            // A nameless asset is treated as stock, so it never wins the first two passes.
            if (string.IsNullOrEmpty(name)) return true;
            string n = name.ToLowerInvariant();
            return n.Contains("liberation") || n.Contains("arial");
        }

        /// <summary>Builds a square rounded-rectangle texture: the fill colour inside,
        /// blending into the edge colour along the rim, with an antialiased outline.</summary>
        private static Texture2D Rounded(Color fill, Color edge, int radius, int size = 24)
        {
            var t = new Texture2D(size, size, TextureFormat.ARGB32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            // A radius below 1 is raised to 1.
            float r = Mathf.Max(1, radius);
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Centre of the pixel, relative to the rounded-rect core.
                float dx = Mathf.Max(Mathf.Max(r - 0.5f - x, x - (size - r - 0.5f)), 0f);
                float dy = Mathf.Max(Mathf.Max(r - 0.5f - y, y - (size - r - 0.5f)), 0f);
                // Example with size 24 and radius 6. At (0,12), dx is 5.5 and dy is 0, so d is
                // -0.5: fully covered and pure edge colour. At (1,12), d is -1.5 and rim is 0.75.
                // At (2,12), d is -2.5 and rim is 0, so the pixel is pure fill. The corner (0,0)
                // has d of about 1.78 and cover 0, so it is transparent.
                float d = Mathf.Sqrt(dx * dx + dy * dy) - r;    // <0 inside
                float cover = Mathf.Clamp01(0.5f - d);          // 1px antialiased rim
                float rim = Mathf.Clamp01(1.5f - Mathf.Abs(d + 0.75f)); // luminous edge
                Color c = Color.Lerp(fill, edge, Mathf.Clamp01(rim));
                c.a *= cover;
                t.SetPixel(x, y, c);
            }
            t.Apply();
            return t;
        }

        private static GUISkin Build(GUISkin source, bool styled)
        {
            // Instantiate from the ORIGINAL — never mutate the game's own skin.
            GUISkin s = UnityEngine.Object.Instantiate(source);
            // The copy survives scene loads and is never unloaded by Unity, so Release destroys it
            // explicitly.
            s.hideFlags = HideFlags.HideAndDontSave;

            // The game face is applied only in styled mode. Unstyled keeps the source skin's
            // fonts.
            Font game = styled ? GameFont() : null;
            if (game != null)
            {
                s.font = game;
                // A style's own font wins over the skin font, so clear them all
                // or the inherited styles shadow the game face.
                foreach (GUIStyle gs in s.customStyles)
                {
                    if (gs != null) gs.font = null;
                }
                s.label.font = null;
                s.button.font = null;
                s.box.font = null;
                s.window.font = null;
                s.textField.font = null;
            }

            if (styled) Paint(s);

            // At scale 2 the base 14 becomes 28 px. Derived styles without a fontSize of their own
            // inherit it through the label or button.
            int px = Px(BaseFont);
            foreach (var st in new[] { s.label, s.button, s.textField, s.box, s.window, s.toggle })
            {
                st.fontSize = px;
                st.richText = true;
            }
            s.window.padding = new RectOffset(Px(10f), Px(10f), Px(26.6f), Px(8f));
            s.window.contentOffset = new Vector2(0f, Px(3f));
            s.window.fontStyle = FontStyle.Bold;
            s.window.alignment = TextAnchor.UpperCenter;

            // Tight rows.
            s.label.wordWrap = false;
            s.label.padding = Pad(2f, 2f, 2f, 2f);
            s.label.margin = Pad(2f, 2f, 1f, 1f);

            s.button.padding = Pad(6f, 6f, 2f, 3f);
            s.button.margin = Pad(2f, 2f, 2f, 2f);
            s.button.alignment = TextAnchor.MiddleCenter;
            // Long labels stay on a single row.
            s.button.wordWrap = false;

            s.textField.padding = Pad(5f, 5f, 2f, 3f);
            s.textField.margin = Pad(2f, 2f, 2f, 2f);
            s.textField.wordWrap = false;
            // Copied here so the text area takes the field's padding, margin and no-wrap from just
            // above. Later field changes do not reach it.
            s.textArea = new GUIStyle(s.textField);
            s.box.padding = Pad(8f, 8f, 5f, 6f);
            s.box.margin = Pad(0f, 0f, 3f, 3f);

            s.horizontalSlider.fixedHeight = Px(8f);
            s.horizontalSlider.margin = Pad(4f, 6f, 9f, 5f);
            s.horizontalSliderThumb.fixedHeight = Px(16f);
            s.horizontalSliderThumb.fixedWidth = Px(16f);
            // Slim scrollbars, kept between 8 and 22 px.
            float sbW = Mathf.Clamp(Px(10f), 8, 22);
            // At 3x, Px(10) is 30 and is capped at 22. At 0.75x it is 8.
            s.verticalScrollbar.fixedWidth = sbW;
            s.verticalScrollbarThumb.fixedWidth = sbW;
            s.horizontalScrollbar.fixedHeight = sbW;
            s.horizontalScrollbarThumb.fixedHeight = sbW;
            s.scrollView.padding = Pad(4f, 4f, 4f, 4f);
            // Derived styles copy the already sized and painted label and button, so they must
            // come after those are set. They are replaced on every build and are null until the
            // first one.
            Heading = new GUIStyle(s.label)
            {
                fontSize = Px(17.5f),
                fontStyle = FontStyle.Bold,
                margin = Pad(2f, 2f, 8f, 2f),
            };
            if (styled) Heading.normal.textColor = Green;
            SubHeading = new GUIStyle(s.label)
            {
                fontStyle = FontStyle.Bold,
                margin = Pad(2f, 2f, 5f, 1f),
            };
            if (styled) SubHeading.normal.textColor = Amber;
            Hint = new GUIStyle(s.label)
            {
                fontSize = Px(12.04f),
                wordWrap = true,
                padding = Pad(2f, 2f, 0f, 2f),
            };
            // Set whether or not styled, unlike the heading colours.
            Hint.normal.textColor = InkDim;
            Value = new GUIStyle(s.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
            };
            ListButton = new GUIStyle(s.button)
            {
                alignment = TextAnchor.MiddleLeft,
            };
            ButtonDanger = new GUIStyle(s.button);
            ButtonDanger.normal.textColor = new Color(1f, 0.55f, 0.52f);
            ButtonDanger.hover.textColor = new Color(1f, 0.78f, 0.75f);

            // ButtonOn: soft green wash with white text; hover brightens the wash.
            Texture2D onFill = Own(Rounded(
                new Color(0.24f, 0.70f, 0.38f, Mathf.Clamp01(Alpha * 0.5f + 0.25f)),
                new Color(0.42f, 0.94f, 0.56f, 0.95f), 6));
            // The ON fill never drops below 0.25 alpha, so an ON button stays visible even at zero
            // opacity. At opacity 0.9 the fill is 0.70 and the hover 0.84.
            Texture2D onHover = Own(Rounded(
                new Color(0.30f, 0.82f, 0.46f, Mathf.Clamp01(Alpha * 0.6f + 0.30f)),
                new Color(0.60f, 1.00f, 0.70f, 1f), 6));
            ButtonOn = new GUIStyle(s.button) { fontStyle = FontStyle.Bold };
            ButtonOn.normal.background = onFill;
            ButtonOn.hover.background = onHover;
            ButtonOn.focused.background = onHover;
            // Texture borders are in texture pixels and are not scaled. Each is one more than the
            // corner radius, so the rounded corners are never stretched.
            ButtonOn.border = new RectOffset(7, 7, 7, 7);
            ButtonOn.normal.textColor = Color.white;
            ButtonOn.hover.textColor = Color.white;
            ButtonOn.focused.textColor = Color.white;

            // Card: a hairline-edged panel grouping rows.
            Card = new GUIStyle(s.box)
            {
                padding = Pad(8f, 8f, 4f, 6f),
                margin = Pad(0f, 0f, 3f, 3f),
            };
            Wrapped = new GUIStyle(s.label) { wordWrap = true };
            return s;
        }

        /// <summary>
        /// Paints the dark glass textures and text colours onto the skin: window
        /// frame, cards, buttons, text fields, slider and scrollbars.
        /// </summary>
        private static void Paint(GUISkin s)
        {
            Texture2D panelBg = Own(Rounded(Panel, PanelEdge, 10));
            Texture2D btnBg = Own(Rounded(BtnFill, BtnFillEdge, 6));
            Texture2D btnHoverBg = Own(Rounded(BtnHover,
                new Color(0.42f, 0.94f, 0.56f, Mathf.Min(1f, Alpha * 0.55f)), 6));
            // Using one colour for fill and edge gives a solid body with no rim.
            Texture2D btnActiveBg = Own(Rounded(BtnActive, BtnActive, 6));
            Texture2D fieldBg = Own(Rounded(Field, BtnFillEdge, 5));
            s.window.normal.background = panelBg;
            s.window.onNormal.background = panelBg;
            // A border of 11 on the 24 px, radius 10 texture keeps the corners whole and leaves 2
            // px in the middle to stretch.
            s.window.border = new RectOffset(11, 11, 11, 11);
            s.window.normal.textColor = Green;
            s.window.onNormal.textColor = Green;
            s.box.normal.background = Own(Rounded(CardFill, CardEdge, 8));
            s.box.border = new RectOffset(9, 9, 9, 9);
            s.box.normal.textColor = Ink;
            s.label.normal.textColor = Ink;
            s.button.normal.background = btnBg;
            s.button.hover.background = btnHoverBg;
            s.button.active.background = btnActiveBg;
            s.button.focused.background = btnHoverBg;
            s.button.border = new RectOffset(7, 7, 7, 7);
            s.button.normal.textColor = Ink;
            s.button.hover.textColor = Color.white;
            // Dark text, because the pressed fill is a bright green.
            s.button.active.textColor = new Color(0.05f, 0.09f, 0.06f);
            s.button.focused.textColor = Color.white;
            s.textField.normal.background = fieldBg;
            s.textField.focused.background = Own(Rounded(Field, Green, 5));
            s.textField.border = new RectOffset(6, 6, 6, 6);
            s.textField.normal.textColor = Color.white;
            s.textField.focused.textColor = Color.white;
            s.toggle.normal.textColor = Ink;
            s.horizontalSlider.normal.background = Own(Rounded(Field, BtnFillEdge, 3, 12));
            s.horizontalSlider.border = new RectOffset(4, 4, 4, 4);
            Texture2D thumb = Own(Rounded(BtnActive, BtnActive, 6, 14));
            s.horizontalSliderThumb.normal.background = thumb;
            s.horizontalSliderThumb.hover.background = thumb;
            s.horizontalSliderThumb.active.background = thumb;
            s.horizontalSliderThumb.border = new RectOffset(7, 7, 7, 7);
            s.verticalScrollbar.normal.background = Own(Rounded(
                new Color(1f, 1f, 1f, Alpha * 0.05f), new Color(0, 0, 0, 0), 4, 12));
            s.verticalScrollbar.border = new RectOffset(5, 5, 5, 5);
            s.verticalScrollbarThumb.normal.background = Own(Rounded(
                new Color(1f, 1f, 1f, Alpha * 0.22f), new Color(0, 0, 0, 0), 4, 12));
            s.verticalScrollbarThumb.border = new RectOffset(5, 5, 5, 5);
            s.scrollView.normal.background = Own(Rounded(
                new Color(0f, 0f, 0f, Alpha * 0.28f), new Color(1f, 1f, 1f, Alpha * 0.07f), 7));
            s.scrollView.border = new RectOffset(8, 8, 8, 8);
        }

        /// <summary>
        /// No clamped setting yields -1, so the first comparison always differs.
        /// </summary>
        private static float _builtAlpha = -1f;
        private static float _builtScale = -1f;
        private static GUISkin _skin;
        private static bool _builtStyled;
        private static readonly List<Texture2D> _owned = new List<Texture2D>();
        private static Font _font;
        private static bool _fontFound;
    }
}
