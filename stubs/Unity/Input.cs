// Stand-in for the engine's input, screen and cursor (not the real engine code): state that the host sets between frames.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        LeftWindows = 311,
        RightWindows = 312,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
        Mouse5 = 328,
        Mouse6 = 329
    }

    /// <summary>
    /// Keys and mouse buttons (KeyCode.Mouse0 + n) are held, pressed this frame or released this frame.
    /// The host changes them between frames; the "this frame" states clear at the end of the next frame.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_tapped = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; set; }

        /// <summary>The wheel movement of this frame; cleared at the end of the frame.</summary>
        public static Vector2 mouseScrollDelta { get; set; }

        public static bool GetKey(KeyCode key) { return s_held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_up.Contains(key); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }

        public static float GetAxis(string axisName)
        {
            return s_axes.TryGetValue(axisName, out float value) ? value : 0f;
        }

        public static void ResetInputAxes()
        {
            s_held.Clear();
            s_down.Clear();
            s_up.Clear();
            s_tapped.Clear();
            s_axes.Clear();
        }

        // ---- host side ----

        /// <summary>Holds or releases a key (or mouse button); a change counts as down/up for the next frame.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && s_held.Add(key))
            {
                s_down.Add(key);
            }
            else if (!held && s_held.Remove(key))
            {
                s_up.Add(key);
            }
        }

        /// <summary>A tap: down (and held) for the next frame, released after it.</summary>
        public static void PressKey(KeyCode key)
        {
            s_held.Add(key);
            s_down.Add(key);
            s_tapped.Add(key);
        }

        /// <summary>Sets an axis ("Mouse X", "Mouse Y", ...); it keeps its value until set again.</summary>
        public static void SetAxis(string axisName, float value)
        {
            s_axes[axisName] = value;
        }

        internal static void EndFrame()
        {
            s_down.Clear();
            s_up.Clear();
            foreach (KeyCode key in s_tapped)
            {
                s_held.Remove(key);
                s_up.Add(key);
            }
            s_tapped.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>Settable by the host.</summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
