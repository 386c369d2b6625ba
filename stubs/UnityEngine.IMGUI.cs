// Stand-in for Unity's immediate-mode GUI (IMGUI: GUI, GUILayout, GUISkin, GUIStyle, Event, Rect,
// textures) as the plug-in's menu and overlays use it. Nothing is drawn. Each OnGUI pass (between
// GUIStandIn.BeginPass and EndPass, called by StandIn.Frame) records its controls in order (kind,
// text, value); GUIStandIn (stand-in only) lists the last pass and feeds a click, typed text or a
// slider value to control N of the next pass. A light layout keeps rects plausible for GetLastRect.
// GUIStandIn.Drag makes the next passes mouse passes (MouseDown, MouseDrag, MouseUp) on control N.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    // Numbers as in Unity, so a default (0) style is not Bold and not centred.
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, Repaint = 7, Used = 12 }
    public enum FilterMode { Bilinear = 1 }
    public enum FontStyle { Bold = 1 }
    public enum TextAnchor { UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4 }
    public enum TextureFormat { ARGB32 = 5 }
    public enum TextureWrapMode { Clamp = 1 }

    /// <summary>The one event of every pass (one OnGUI call per pass here): a Repaint, or a mouse event
    /// from GUIStandIn.Drag; inside a window function mousePosition is window-local, as in Unity.</summary>
    public sealed class Event
    {
        public static Event current { get; } = new Event();
        internal EventType Type = EventType.Repaint;
        public EventType type => Type;
        public Vector2 mousePosition { get; set; }
        /// <summary>As in Unity, a used event reads as Used, so later controls (GUI.DragWindow) leave it.</summary>
        public void Use() { if (Type != EventType.Repaint) Type = EventType.Used; }
    }

    public sealed class Font : Object { }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly int _width, _height;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = Math.Max(0, width);
            _height = Math.Max(0, height);
            _pixels = new Color[_width * _height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < _width && y < _height) _pixels[y * _width + x] = color;
        }

        // No GPU to upload to: the pixels stay in the array.
        public void Apply() { }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float yMax => y + height;

        public bool Contains(Vector2 point)
            => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        internal int Vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIContent
    {
        internal readonly string Text;
        public GUIContent(string text) { Text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();

        internal GUIStyle() { }

        /// <summary>A copy with its own offsets and states, so changing one style leaves the other alone.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle;
            margin = other.margin?.Copy(); padding = other.padding?.Copy(); border = other.border?.Copy();
            richText = other.richText; wordWrap = other.wordWrap; font = other.font;
            normal = other.normal?.Copy(); hover = other.hover?.Copy(); focused = other.focused?.Copy();
            active = other.active?.Copy(); onNormal = other.onNormal?.Copy();
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        public TextAnchor alignment { get; set; }
        /// <summary>0 means the default size (13).</summary>
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public Font font { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        internal static readonly Regex RichTag = new Regex(@"</?(b|i|size|color)(=[^>]*)?>");

        /// <summary>
        /// Size of the content with padding: 7 px per character and 18 px per line at size 13,
        /// scaled by fontSize; rich-text tags take no room; a fixed width or height wins.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.Text ?? "";
            if (richText) text = RichTag.Replace(text, "");
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            float scale = (fontSize > 0 ? fontSize : 13) / 13f;
            float w = longest * 7f * scale + (padding?.horizontal ?? 0);
            float h = lines.Length * 18f * scale + (padding?.Vertical ?? 0);
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, fixedHeight > 0f ? fixedHeight : h);
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        private Dictionary<string, GUIStyle> _styles;
        private GUIStyle[] _custom = new GUIStyle[0];
        // The skin these styles were made for. Object.Instantiate copies the fields member-wise,
        // so a copy first sees the original's styles; it then takes copies of its own, as a
        // cloned Unity skin does, and changing the copy never changes the original.
        private GUISkin _owner;

        public GUISkin()
        {
            _owner = this;
            _styles = new Dictionary<string, GUIStyle>
            {
                ["box"] = Make(R(4, 4, 4, 4), R(4, 4, 4, 4), TextAnchor.UpperCenter),
                ["button"] = Make(R(6, 6, 3, 3), R(4, 4, 3, 3), TextAnchor.MiddleCenter),
                ["label"] = Make(R(2, 2, 1, 2), R(4, 4, 2, 2), wordWrap: true),
                ["toggle"] = Make(R(16, 0, 3, 0), R(4, 4, 2, 2)),
                ["textField"] = Make(R(3, 3, 3, 3), R(4, 4, 2, 2)),
                ["textArea"] = Make(R(3, 3, 3, 3), R(4, 4, 2, 2), wordWrap: true),
                ["window"] = Make(R(8, 8, 20, 8), R(0, 0, 0, 0), TextAnchor.UpperCenter),
                ["scrollView"] = Make(R(0, 0, 0, 0), R(0, 0, 0, 0)),
                ["horizontalSlider"] = Make(R(0, 0, 0, 0), R(4, 4, 4, 4), fixedH: 12f),
                ["horizontalSliderThumb"] = Make(R(0, 0, 0, 0), R(0, 0, 0, 0), fixedW: 10f, fixedH: 12f),
                ["horizontalScrollbar"] = Make(R(0, 0, 0, 0), R(4, 4, 1, 4), fixedH: 15f),
                ["horizontalScrollbarThumb"] = Make(R(0, 0, 0, 0), R(0, 0, 0, 0), fixedH: 15f),
                ["verticalScrollbar"] = Make(R(0, 0, 0, 0), R(1, 4, 4, 4), fixedW: 15f),
                ["verticalScrollbarThumb"] = Make(R(0, 0, 0, 0), R(0, 0, 0, 0), fixedW: 15f),
            };
        }

        private static RectOffset R(int l, int r, int t, int b) => new RectOffset(l, r, t, b);

        private static GUIStyle Make(RectOffset padding, RectOffset margin, TextAnchor anchor = 0,
            bool wordWrap = false, float fixedW = 0f, float fixedH = 0f)
            => new GUIStyle
            {
                padding = padding, margin = margin, alignment = anchor, wordWrap = wordWrap,
                fixedWidth = fixedW, fixedHeight = fixedH,
            };

        private void Own()
        {
            if (ReferenceEquals(_owner, this)) return;
            var copy = new Dictionary<string, GUIStyle>();
            foreach (var kv in _styles) copy[kv.Key] = kv.Value == null ? null : new GUIStyle(kv.Value);
            _styles = copy;
            _custom = Array.ConvertAll(_custom ?? new GUIStyle[0], s => s == null ? null : new GUIStyle(s));
            _owner = this;
        }

        private GUIStyle Get(string key) { Own(); return _styles[key]; }
        private void Set(string key, GUIStyle value) { Own(); _styles[key] = value; }

        public Font font { get; set; }
        public GUIStyle box { get => Get("box"); set => Set("box", value); }
        public GUIStyle button { get => Get("button"); set => Set("button", value); }
        public GUIStyle label { get => Get("label"); set => Set("label", value); }
        public GUIStyle toggle { get => Get("toggle"); set => Set("toggle", value); }
        public GUIStyle textField { get => Get("textField"); set => Set("textField", value); }
        public GUIStyle textArea { get => Get("textArea"); set => Set("textArea", value); }
        public GUIStyle window { get => Get("window"); set => Set("window", value); }
        public GUIStyle scrollView { get => Get("scrollView"); set => Set("scrollView", value); }
        public GUIStyle horizontalSlider { get => Get("horizontalSlider"); set => Set("horizontalSlider", value); }
        public GUIStyle horizontalSliderThumb { get => Get("horizontalSliderThumb"); set => Set("horizontalSliderThumb", value); }
        public GUIStyle horizontalScrollbar { get => Get("horizontalScrollbar"); set => Set("horizontalScrollbar", value); }
        public GUIStyle horizontalScrollbarThumb { get => Get("horizontalScrollbarThumb"); set => Set("horizontalScrollbarThumb", value); }
        public GUIStyle verticalScrollbar { get => Get("verticalScrollbar"); set => Set("verticalScrollbar", value); }
        public GUIStyle verticalScrollbarThumb { get => Get("verticalScrollbarThumb"); set => Set("verticalScrollbarThumb", value); }
        public GUIStyle[] customStyles { get { Own(); return _custom; } set { Own(); _custom = value; } }
    }

    public static class GUIUtility
    {
        // No control ever holds the mouse here.
        public static int hotControl { get; set; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin _default, _skin;

        internal static GUISkin DefaultSkin => _default == null ? (_default = new GUISkin()) : _default;

        /// <summary>Null (or a destroyed skin) gives the default skin, as in Unity.</summary>
        public static GUISkin skin
        {
            get => _skin == null ? DefaultSkin : _skin;
            set => _skin = value;
        }

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>As in Unity: a MouseDown inside position (window-local) takes the window, a MouseDrag
        /// moves it with the mouse (GUILayout.Window returns the moved rect on the next pass), MouseUp lets go.</summary>
        public static void DragWindow(Rect position) => GUILayout.DragWindow(position);

        public static void Label(Rect position, string text, GUIStyle style)
            => GUIStandIn.Record("Label", text, "", position);

        public static void Box(Rect position, string text, GUIStyle style)
            => GUIStandIn.Record("Box", text, "", position);
    }

    public sealed class GUILayoutOption
    {
        internal readonly char Kind; // 'W' width, 'H' height, 'M' max width
        internal readonly float Value;
        internal GUILayoutOption(char kind, float value) { Kind = kind; Value = value; }
    }

    public static class GUILayoutUtility
    {
        /// <summary>The rect of the last control or group placed by GUILayout.</summary>
        public static Rect GetLastRect() => GUILayout.LastRect;
    }

    public static class GUILayout
    {
        // A layout group: controls go down (vertical) or across (horizontal) from X, Y.
        private sealed class Group
        {
            public float X, Y, W, H, FixedW = -1f, FixedH = -1f;
            public bool Horizontal, Area;
            public RectOffset Pad;
        }

        private static Stack<Group> _groups = NewStack(0f, 0f);
        internal static Rect LastRect;

        private static Stack<Group> NewStack(float x, float y)
        {
            var s = new Stack<Group>();
            s.Push(new Group { X = x, Y = y, Pad = new RectOffset(0, 0, 0, 0) });
            return s;
        }

        internal static void ResetLayout() { _groups = NewStack(0f, 0f); LastRect = default; }

        private static Rect Place(float w, float h)
        {
            var g = _groups.Peek();
            Rect r;
            if (g.Horizontal) { r = new Rect(g.X + g.W, g.Y, w, h); g.W += w; g.H = Math.Max(g.H, h); }
            else { r = new Rect(g.X, g.Y + g.H, w, h); g.H += h; g.W = Math.Max(g.W, w); }
            LastRect = r;
            GUIStandIn.Placed(r);
            return r;
        }

        private static Vector2 Size(Vector2 natural, GUILayoutOption[] options)
        {
            float w = natural.x, h = natural.y;
            if (options != null)
                foreach (var o in options)
                {
                    if (o == null) continue;
                    if (o.Kind == 'W') w = o.Value;
                    else if (o.Kind == 'H') h = o.Value;
                    else if (o.Kind == 'M') w = Math.Min(w, o.Value);
                }
            return new Vector2(w, h);
        }

        private static void PlaceControl(GUIStyle style, string text, GUILayoutOption[] options)
        {
            var s = Size((style ?? GUIStyle.none).CalcSize(new GUIContent(text)), options);
            Place(s.x, s.y);
        }

        private static void Push(bool horizontal, GUIStyle style, GUILayoutOption[] options, Rect? area = null)
        {
            var pad = (style?.padding ?? new RectOffset(0, 0, 0, 0)).Copy();
            var g = new Group { Horizontal = horizontal, Pad = pad };
            if (area is Rect a)
            {
                g.Area = true;
                g.X = a.x + pad.left; g.Y = a.y + pad.top; g.FixedW = a.width; g.FixedH = a.height;
            }
            else
            {
                var p = _groups.Peek();
                g.X = (p.Horizontal ? p.X + p.W : p.X) + pad.left;
                g.Y = (p.Horizontal ? p.Y : p.Y + p.H) + pad.top;
                if (options != null)
                    foreach (var o in options)
                    {
                        if (o == null) continue;
                        if (o.Kind == 'W') g.FixedW = o.Value;
                        else if (o.Kind == 'H') g.FixedH = o.Value;
                    }
            }
            _groups.Push(g);
        }

        // Closes the innermost group (never the root) and places it in its parent.
        private static void Pop()
        {
            if (_groups.Count <= 1) return;
            var g = _groups.Pop();
            float w = g.FixedW >= 0f ? g.FixedW : g.W + g.Pad.horizontal;
            float h = g.FixedH >= 0f ? g.FixedH : g.H + g.Pad.Vertical;
            if (!g.Area) Place(w, h);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIStandIn.Record("Label", text, "");
            PlaceControl(style, text, options);
        }

        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => Label(content?.Text, style, options);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            bool clicked = GUIStandIn.Record("Button", text, "");
            PlaceControl(style, text, options);
            return clicked;
        }

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => Button(content?.Text, style, options);

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var input = GUIStandIn.Peek("TextField");
            string result = input != null ? input.Value.Text : text;
            GUIStandIn.Record("TextField", "", result ?? "");
            PlaceControl(style, result, options);
            return result;
        }

        /// <summary>Returns the value unchanged, or the value set with GUIStandIn.Slide, kept in range.</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            var input = GUIStandIn.Peek("Slider");
            float result = value;
            if (input != null)
                result = Math.Clamp(input.Value.Number, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
            GUIStandIn.Record("Slider", GUIStandIn.F(leftValue) + ".." + GUIStandIn.F(rightValue), GUIStandIn.F(result));
            var slider = GUI.skin.horizontalSlider;
            var s = Size(new Vector2(100f, slider != null && slider.fixedHeight > 0f ? slider.fixedHeight : 12f), options);
            Place(s.x, s.y);
            return result;
        }

        public static void BeginArea(Rect screenRect, GUIStyle style) => Push(false, style, null, screenRect);
        public static void EndArea() => Pop();
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Push(false, style, options);
        public static void EndVertical() => Pop();
        public static void BeginHorizontal(params GUILayoutOption[] options) => Push(true, null, options);
        public static void EndHorizontal() => Pop();

        /// <summary>The scroll position never changes here; the view takes its Width/Height options.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        {
            Push(false, background, options);
            return scrollPosition;
        }

        public static void EndScrollView() => Pop();

        public static void Space(float pixels)
        {
            if (_groups.Peek().Horizontal) Place(pixels, 0f); else Place(0f, pixels);
        }

        public static void FlexibleSpace() => Place(0f, 0f);

        /// <summary>Records the window and returns the rect; as in Unity, its function runs after the OnGUI
        /// that placed it has returned (RunWindows, at the end of the pass), under the skin it was placed with.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            // A window dragged on the last pass comes back moved (once; the caller keeps it or not).
            if (_moved.Remove(id, out var to)) { screenRect.x = to.x; screenRect.y = to.y; }
            // Its recorded rect is its title bar, where a drag takes it.
            GUIStandIn.Record("Window", text, "", new Rect(screenRect.x, screenRect.y, screenRect.width, GUI.skin.window?.padding?.top ?? 0));
            _windows.Add((id, func, GUI.skin));
            _rects[id] = screenRect;
            return screenRect;
        }

        private static readonly List<(int Id, GUI.WindowFunction Func, GUISkin Skin)> _windows = new List<(int, GUI.WindowFunction, GUISkin)>();
        private static readonly Dictionary<int, Rect> _rects = new Dictionary<int, Rect>(), _moved = new Dictionary<int, Rect>();
        private static int _window = -1, _dragged = -1;  // the window whose function runs; the one held by a drag
        private static Vector2 _dragFrom, _dragStart;    // the mouse (screen) and that window's place at the MouseDown

        internal static void DragWindow(Rect position)
        {
            var ev = Event.current;
            if (_window < 0) return;
            Vector2 screen = GUIStandIn.Mouse;
            if (ev.type == EventType.MouseDown && position.Contains(ev.mousePosition))
            {
                _dragged = _window; _dragFrom = screen; _dragStart = new Vector2(_rects[_window].x, _rects[_window].y);
                ev.Use();
            }
            else if (ev.type == EventType.MouseDrag && _dragged == _window)
            {
                _moved[_window] = new Rect(_dragStart.x + screen.x - _dragFrom.x, _dragStart.y + screen.y - _dragFrom.y, 0f, 0f);
                ev.Use();
            }
            else if (ev.type == EventType.MouseUp && _dragged == _window) { _dragged = -1; ev.Use(); }
        }

        // Calls the functions of the windows placed in this pass (window-local layout); a throw is printed.
        internal static void RunWindows()
        {
            var placed = _windows.ToArray();
            _windows.Clear();
            foreach (var w in placed)
            {
                var outerSkin = GUI.skin;
                GUI.skin = w.Skin;
                var pad = GUI.skin.window?.padding ?? new RectOffset(0, 0, 0, 0);
                _groups = NewStack(pad.left, pad.top);
                // Window-local: controls' rects and the mouse are relative to the window's corner.
                var at = _rects[w.Id];
                _window = w.Id;
                GUIStandIn.Origin = new Vector2(at.x, at.y);
                Event.current.mousePosition = new Vector2(GUIStandIn.Mouse.x - at.x, GUIStandIn.Mouse.y - at.y);
                try { w.Func?.Invoke(w.Id); }
                catch (Exception e) { StandIn.Report(e); }
                finally
                {
                    GUI.skin = outerSkin; ResetLayout();
                    _window = -1; GUIStandIn.Origin = default; Event.current.mousePosition = GUIStandIn.Mouse;
                }
            }
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption('W', width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption('H', height);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption('M', maxWidth);
    }

    /// <summary>One control drawn in a pass (stand-in only).</summary>
    public sealed class GUIControl // stand-in only
    {
        internal GUIControl(int index, string kind, string text, string value)
        {
            Index = index; Kind = kind; Text = text ?? ""; Value = value ?? "";
        }

        /// <summary>Position in the pass, from 0 (the same as its place in LastPass).</summary>
        public int Index { get; }
        /// <summary>Label, Button, TextField, Slider, Window or Box.</summary>
        public string Kind { get; }
        /// <summary>Caption (Slider: its range "min..max"; TextField: empty).</summary>
        public string Text { get; }
        /// <summary>TextField: its text; Slider: its value; otherwise empty.</summary>
        public string Value { get; }
        /// <summary>Where it was placed, in screen pixels (a Window: its title bar).</summary>
        internal Rect? Rect;

        public override string ToString()
        {
            // Rich-text tags are left out, so the line reads as the screen would.
            string line = $"{Index,4} {Kind}";
            if (Text.Length > 0) line += "  " + GUIStyle.RichTag.Replace(Text, "");
            if (Value.Length > 0) line += "  = " + Value;
            return line.Replace("\r", "").Replace('\n', ' ');
        }
    }

    /// <summary>Stand-in only: the record of the GUI passes and the inputs queued for the next one.</summary>
    public static class GUIStandIn // stand-in only
    {
        internal struct Input { public string Kind; public string Text; public float Number; }

        private static List<GUIControl> _current = new List<GUIControl>();
        private static List<GUIControl> _last = new List<GUIControl>();
        private static Dictionary<int, Input> _queued = new Dictionary<int, Input>();
        private static Dictionary<int, Input> _active = new Dictionary<int, Input>();
        // The mouse events (screen position) of a drag, one for each coming pass.
        private static readonly Queue<(EventType Type, Vector2 At)> _mouse = new Queue<(EventType, Vector2)>();
        internal static Vector2 Mouse, Origin;  // this pass's mouse (screen); the corner of the window being drawn

        /// <summary>The controls of the last finished pass, in drawing order.</summary>
        public static IReadOnlyList<GUIControl> LastPass => _last;

        /// <summary>Starts a pass: inputs queued so far apply to it; skin and matrix start as default, as in each Unity OnGUI.</summary>
        public static void BeginPass()
        {
            _current = new List<GUIControl>();
            _active = _queued;
            _queued = new Dictionary<int, Input>();
            var ev = _mouse.Count > 0 ? _mouse.Dequeue() : (EventType.Repaint, Mouse);
            Event.current.Type = ev.Item1;
            Event.current.mousePosition = Mouse = ev.Item2;
            GUILayout.ResetLayout();
            GUI.skin = null;
            GUI.matrix = Matrix4x4.identity;
        }

        /// <summary>Ends the pass; inputs whose control was not drawn (or is of another kind) are dropped.</summary>
        public static void EndPass()
        {
            GUILayout.RunWindows();
            // The listing stays the last Repaint's, what the screen shows.
            if (Event.current.Type == EventType.Repaint) _last = _current;
            _current = new List<GUIControl>();
            _active = new Dictionary<int, Input>();
            GUILayout.ResetLayout();
        }

        /// <summary>Button N of the next pass returns true (once).</summary>
        public static void Click(int n) => _queued[n] = new Input { Kind = "Button" };

        /// <summary>TextField N of the next pass returns this text.</summary>
        public static void Type(int n, string text) => _queued[n] = new Input { Kind = "TextField", Text = text ?? "" };

        /// <summary>Slider N of the next pass returns this value (kept in its range).</summary>
        public static void Slide(int n, float value) => _queued[n] = new Input { Kind = "Slider", Number = value };

        /// <summary>The next three passes are a drag of control N of the last pass: MouseDown at its centre
        /// (a Window: on its title bar), MouseDrag moved by (dx, dy), MouseUp there.</summary>
        public static void Drag(int n, float dx, float dy)
        {
            if (n < 0 || n >= _last.Count || !(_last[n].Rect is Rect r)) return;
            var at = new Vector2(r.x + r.width / 2f, r.y + r.height / 2f);
            var to = new Vector2(at.x + dx, at.y + dy);
            _mouse.Enqueue((EventType.MouseDown, at));
            _mouse.Enqueue((EventType.MouseDrag, to));
            _mouse.Enqueue((EventType.MouseUp, to));
        }

        /// <summary>The last pass as numbered lines, e.g. "  12 Button  Heal all".</summary>
        public static string Format() => string.Join("\n", _last);

        internal static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        // A layout control's rect, given once it is placed (window-local inside a window).
        internal static void Placed(Rect r)
        {
            if (_current.Count > 0 && _current[_current.Count - 1].Rect == null)
                _current[_current.Count - 1].Rect = new Rect(r.x + Origin.x, r.y + Origin.y, r.width, r.height);
        }

        // The input queued for the control about to be recorded, if it is of this kind.
        internal static Input? Peek(string kind)
            => _active.TryGetValue(_current.Count, out var i) && i.Kind == kind ? i : (Input?)null;

        /// <summary>Adds the control; true if an input of its kind was queued for it (now used up).</summary>
        internal static bool Record(string kind, string text, string value, Rect? rect = null)
        {
            int index = _current.Count;
            _current.Add(new GUIControl(index, kind, text, value) { Rect = rect is Rect p ? new Rect(p.x + Origin.x, p.y + Origin.y, p.width, p.height) : (Rect?)null });
            if (_active.TryGetValue(index, out var i) && i.Kind == kind)
            {
                _active.Remove(index);
                return true;
            }
            return false;
        }
    }
}
