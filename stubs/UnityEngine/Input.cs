// A stand-in for the Unity engine: keyboard and mouse as the host feeds them (no device is read).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; internal set; }

        /// <summary>True while the key is held (the host holds a key for the one frame it presses it in).</summary>
        public static bool GetKey(KeyCode key) => _down.Contains(key);

        /// <summary>True during the frame the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        /// <summary>The key goes down for the next frame only.</summary>
        internal static void Press(KeyCode key) => _pressed.Add(key);

        internal static void BeginFrame()
        {
            _down.Clear();
            _down.UnionWith(_pressed);
            _pressed.Clear();
        }

        internal static void EndFrame() => _down.Clear();

        internal static void Reset()
        {
            _pressed.Clear();
            _down.Clear();
            mousePosition = Vector3.zero;
        }
    }
}
