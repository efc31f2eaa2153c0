// Stand-in for the Unity engine: keyboard and mouse input, driven by the host through Press, Hold and Release.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        // Changes asked for by the host, applied when the next frame begins.
        private static readonly HashSet<KeyCode> PressNext = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> HoldNext = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> ReleaseNext = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> UpNext = new HashSet<KeyCode>();
        // The state during the running frame.
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();

        /// <summary>The pointer in pixels from the bottom left of the screen; the host may set it.</summary>
        public static Vector3 mousePosition { get; set; }

        /// <summary>
        /// Settable here, like mousePosition above, so the host can feed them; in Unity both are
        /// read-only properties.
        /// </summary>
        public static Vector2 mouseScrollDelta { get; set; }

        // ---- stand-in extras ----

        /// <summary>Stand-in only: the key is down during the next engine frame only (GetKeyDown and GetKey true then).</summary>
        public static void Press(KeyCode key) { lock (Held) PressNext.Add(key); }

        /// <summary>Stand-in only: the key goes down with the next frame and stays down until Release.</summary>
        public static void Hold(KeyCode key) { lock (Held) { ReleaseNext.Remove(key); HoldNext.Add(key); } }

        /// <summary>Stand-in only: a held key comes up with the next frame.</summary>
        public static void Release(KeyCode key) { lock (Held) { HoldNext.Remove(key); ReleaseNext.Add(key); } }

        // Called by the engine when a frame begins.
        internal static void BeginFrame()
        {
            lock (Held)
            {
                Down.Clear();
                Up.Clear();
                foreach (var key in UpNext) Up.Add(key);
                UpNext.Clear();
                foreach (var key in PressNext)
                {
                    Pressed.Add(key);
                    if (!Held.Contains(key)) Down.Add(key);
                    Up.Remove(key);
                }
                foreach (var key in HoldNext)
                    if (Held.Add(key) && !Pressed.Contains(key)) { Down.Add(key); Up.Remove(key); }
                foreach (var key in ReleaseNext)
                    if (Held.Remove(key) && !Pressed.Contains(key)) Up.Add(key);
                PressNext.Clear();
                HoldNext.Clear();
                ReleaseNext.Clear();
            }
        }

        // Called by the engine when a frame ends: presses made for it are spent, and come up
        // (GetKeyUp) in the next frame.
        internal static void EndFrame()
        {
            lock (Held)
            {
                Down.Clear();
                Up.Clear();
                foreach (var key in Pressed) if (!Held.Contains(key)) UpNext.Add(key);
                Pressed.Clear();
            }
        }

        internal static void Reset()
        {
            lock (Held)
            {
                PressNext.Clear(); HoldNext.Clear(); ReleaseNext.Clear(); UpNext.Clear();
                Held.Clear(); Pressed.Clear(); Down.Clear(); Up.Clear(); Axes.Clear();
                mousePosition = Vector3.zero;
                mouseScrollDelta = Vector2.zero;
            }
        }

        // ---- Unity's API ----

        public static bool GetKeyDown(KeyCode key) { lock (Held) return Down.Contains(key); }
        public static bool GetKey(KeyCode key) { lock (Held) return Held.Contains(key) || Pressed.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { lock (Held) return Up.Contains(key); }

        public static bool GetKeyDown(string name) => GetKeyDown(Parse(name));
        public static bool GetKey(string name) => GetKey(Parse(name));
        public static bool GetKeyUp(string name) => GetKeyUp(Parse(name));

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        private static KeyCode Parse(string name)
        {
            if (name != null && name.Length == 1 && char.IsLetterOrDigit(name[0]))
                return char.IsDigit(name[0]) ? KeyCode.Alpha0 + (name[0] - '0') : (KeyCode)char.ToLowerInvariant(name[0]);
            // Names other than one letter or digit are matched against the enum member names in
            // any case, so "LeftShift" or a number such as "300" gives a key in this stub, while
            // Unity throws for them, and Unity's own names such as "left shift" throw here though
            // Unity accepts them.
            if (Enum.TryParse(name, true, out KeyCode key)) return key;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
    }

    /// <summary>Unity's key codes with Unity's numbers.</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261,
        Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267,
        KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291,
        F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55,
        Alpha8 = 56, Alpha9 = 57,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108,
        M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119,
        X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310,
        LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316,
        SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333,
        JoystickButton4 = 334, JoystickButton5 = 335, JoystickButton6 = 336, JoystickButton7 = 337,
        JoystickButton8 = 338, JoystickButton9 = 339, JoystickButton10 = 340, JoystickButton11 = 341,
        JoystickButton12 = 342, JoystickButton13 = 343, JoystickButton14 = 344, JoystickButton15 = 345,
        JoystickButton16 = 346, JoystickButton17 = 347, JoystickButton18 = 348, JoystickButton19 = 349,
    }
}
