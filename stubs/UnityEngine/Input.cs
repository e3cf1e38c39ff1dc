// Stand-in for the Unity engine: KeyCode and Input, read from the state the start sets through Engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Exclaim = 33, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma, Minus, Period, Slash,
        Colon = 58, Semicolon, Less, Equals, Greater, Question, At,
        LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr,
        Help = 315, Print, SysReq, Break, Menu,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => InputState.held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => InputState.down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        /// <summary>
        /// An axis name that was never set reads 0 here, unlike Unity, which throws an
        /// ArgumentException for an axis that is not set up.
        /// </summary>
        public static float GetAxis(string name) => InputState.axes.TryGetValue(name, out var v) ? v : 0f;
        // Only the mouse axes are read raw; as in Unity they are the frame's movement, not clamped to ±1.
        public static float GetAxisRaw(string name) => GetAxis(name);
        public static Vector3 mousePosition => InputState.mouse;
        /// <summary>
        /// The x component is always 0 here, so horizontal scrolling never shows, while Unity
        /// reports it in x.
        /// </summary>
        public static Vector2 mouseScrollDelta => new Vector2(0, InputState.scroll);
    }

    // Held keys and the edges of the current frame; Engine queues changes that take effect at the next Step.
    internal static class InputState
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), releaseAfter = new HashSet<KeyCode>();
        static readonly List<(KeyCode key, bool down)> pending = new List<(KeyCode, bool)>();
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        // GUI events of the coming frame, in the order they were queued.
        internal static readonly List<Event> events = new List<Event>();
        internal static Vector3 mouse;
        internal static float scroll, pendingScroll;
        internal static void Down(KeyCode k) { pending.Add((k, true)); events.Add(KeyEvent(k, true)); }
        internal static void Up(KeyCode k) { pending.Add((k, false)); events.Add(KeyEvent(k, false)); }
        static Event KeyEvent(KeyCode k, bool isDown)
        {
            var e = new Event { guiPos = new Vector2(mouse.x, Screen.height - mouse.y) };
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) { e.type = isDown ? EventType.MouseDown : EventType.MouseUp; e.button = k - KeyCode.Mouse0; }
            else { e.type = isDown ? EventType.KeyDown : EventType.KeyUp; e.keyCode = k; if (k >= KeyCode.A && k <= KeyCode.Z || k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9 || k == KeyCode.Space) e.character = (char)k; }
            return e;
        }
        // A move with a mouse button held reaches OnGUI as a drag (GUI y grows downward), as in Unity.
        internal static void Move(Vector3 to)
        {
            for (int b = 0; b < 7; b++)
                if (held.Contains(KeyCode.Mouse0 + b)) { events.Add(new Event { type = EventType.MouseDrag, button = b, delta = new Vector2(to.x - mouse.x, mouse.y - to.y), guiPos = new Vector2(to.x, Screen.height - to.y) }); break; }
            mouse = to;
        }
        internal static void BeginFrame()
        {
            down.Clear();
            foreach (var (k, d) in pending) { if (d) { if (held.Add(k)) down.Add(k); } else held.Remove(k); }
            pending.Clear();
            scroll = pendingScroll; pendingScroll = 0;
            if (scroll != 0) events.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(0, -scroll * 3f), guiPos = new Vector2(mouse.x, Screen.height - mouse.y) });
        }
        internal static void EndFrame() { foreach (var k in releaseAfter) Up(k); releaseAfter.Clear(); }
        internal static void Reset() { held.Clear(); down.Clear(); pending.Clear(); releaseAfter.Clear(); axes.Clear(); events.Clear(); scroll = pendingScroll = 0; mouse = Vector3.zero; }
    }
}
