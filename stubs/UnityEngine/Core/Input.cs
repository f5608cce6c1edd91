// Stand-in for the Unity engine: Input (keys, buttons, axes, mouse, touches set by the host for a frame), KeyCode, Touch.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        // Key names: "K" + KeyCode, "B" + button name. A press lasts one frame; its release shows the frame after.
        static readonly HashSet<string> held = new HashSet<string>(), down = new HashSet<string>(), up = new HashSet<string>(), once = new HashSet<string>();
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static readonly Dictionary<string, KeyCode[]> buttonKeys = new Dictionary<string, KeyCode[]>
        {
            ["Cancel"] = new[] { KeyCode.Escape }, ["Submit"] = new[] { KeyCode.Return, KeyCode.KeypadEnter },
        };

        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }
        public static Touch[] touches { get; internal set; } = new Touch[0];
        public static int touchCount => touches.Length;
        public static Touch GetTouch(int index) => touches[index];
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;

        public static bool GetKey(KeyCode key) => held.Contains("K" + key);
        public static bool GetKeyDown(KeyCode key) => down.Contains("K" + key);
        public static bool GetKeyUp(KeyCode key) => up.Contains("K" + key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool GetButton(string buttonName) => Button(held, buttonName);
        public static bool GetButtonDown(string buttonName) => Button(down, buttonName);
        /// <summary>
        /// A button name with no binding gives false in this stub, unlike Unity, which throws an
        /// ArgumentException for a button that is not set up.
        /// </summary>
        static bool Button(HashSet<string> set, string name) =>
            set.Contains("B" + name) || buttonKeys.TryGetValue(name, out var keys) && keys.Any(k => set.Contains("K" + k));

        /// <summary>
        /// Horizontal and Vertical come back at once as -1, 0 or 1 from the arrow and WASD keys,
        /// where Unity smooths them over frames. An unknown axis gives 0 here, unlike Unity, which
        /// throws an ArgumentException.
        /// </summary>
        public static float GetAxis(string axisName)
        {
            if (axes.TryGetValue(axisName, out var v)) return v;
            switch (axisName)
            {
                case "Horizontal": return Dir(KeyCode.RightArrow, KeyCode.D) - Dir(KeyCode.LeftArrow, KeyCode.A);
                case "Vertical": return Dir(KeyCode.UpArrow, KeyCode.W) - Dir(KeyCode.DownArrow, KeyCode.S);
            }
            return 0;
        }
        static float Dir(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1 : 0;

        internal static void Press(string key) { held.Add(key); down.Add(key); once.Add(key); }
        internal static void Set(string key, bool on) { if (on) { if (held.Add(key)) down.Add(key); } else if (held.Remove(key)) up.Add(key); }
        internal static void EndFrame()
        {
            down.Clear(); up.Clear();
            foreach (var k in once) if (held.Remove(k)) up.Add(k);
            once.Clear();
            touches = new Touch[0];
            mouseScrollDelta = Vector2.zero;
        }
        internal static void Reset() { EndFrame(); held.Clear(); up.Clear(); axes.Clear(); mousePosition = Vector3.zero; }
    }
}
