// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the keyboard only.
// Keyboard.current always exists; the start presses and releases keys through the
// stand-in-only Keyboard.Press/Release, and StandIn.Frame decides "this frame".
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>Key names as the Input System names them (they end up in .cfg files).</summary>
    public enum Key
    {
        None = 0,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5,
    }

    public class Keyboard
    {
        static readonly Keyboard s_current = new Keyboard();
        readonly Dictionary<Key, KeyControl> m_keys = new Dictionary<Key, KeyControl>();
        readonly List<KeyControl> m_all = new List<KeyControl>();

        Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) { var c = new KeyControl(k); m_keys[k] = c; m_all.Add(c); }
        }

        public static Keyboard current => s_current;
        /// <summary>The control of a key; null for Key.None.</summary>
        public KeyControl this[Key key] => m_keys.TryGetValue(key, out var c) ? c : null;
        /// <summary>Every key, in Key order.</summary>
        public IReadOnlyList<KeyControl> allKeys => m_all;
        public KeyControl wKey => this[Key.W];
        public KeyControl aKey => this[Key.A];
        public KeyControl sKey => this[Key.S];
        public KeyControl dKey => this[Key.D];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl digit4Key => this[Key.Digit4];

        /// <summary>Stand-in only: the key goes down; wasPressedThisFrame is true during the next frame.</summary>
        public static void Press(Key key) => s_current[key]?.Down(); // stand-in only

        /// <summary>Stand-in only: the key goes up.</summary>
        public static void Release(Key key) => s_current[key]?.Up(); // stand-in only

        internal static void ResetAll() { foreach (var c in s_current.m_all) c.Clear(); }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool m_down;
        internal int m_pressFrame = -1;
        public bool isPressed => m_down;
        /// <summary>True during the first frame after a press (even if already released).</summary>
        public bool wasPressedThisFrame => m_pressFrame == StandIn.FrameCount;

        internal void Down() { if (!m_down) { m_down = true; m_pressFrame = StandIn.FrameCount + 1; } }
        internal void Up() => m_down = false;
        internal void Clear() { m_down = false; m_pressFrame = -1; }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
        public override string ToString() => "Key:/Keyboard/" + keyCode;
    }
}
