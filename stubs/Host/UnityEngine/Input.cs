// Stand-in for the Unity engine (UnityEngine): Input (keys and mouse as the host sets them, read per
// frame), KeyCode, Screen.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>(), released = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> frameHeld = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static float pendingScroll;

        // Host side: a key pressed and released between two frames still counts as held and down for one frame.
        public static void SetKey(KeyCode key, bool isHeld)
        {
            if (isHeld && held.Add(key)) pressed.Add(key);
            else if (!isHeld && held.Remove(key)) released.Add(key);
        }
        public static void SetScroll(float y) => pendingScroll += y;
        /// <summary>
        /// Settable here so the host can place the pointer; in Unity it is read-only and follows
        /// the real pointer.
        /// </summary>
        public static Vector3 mousePosition { get; set; }   // screen pixels, origin bottom-left

        public static bool GetKey(KeyCode key) => frameHeld.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static Vector2 mouseScrollDelta { get; private set; }

        internal static Vector2 GuiMouse => new Vector2(mousePosition.x, Screen.height - mousePosition.y);
        internal static void BeginFrame()
        {
            down.Clear(); down.UnionWith(pressed);
            up.Clear(); up.UnionWith(released);
            frameHeld.Clear(); frameHeld.UnionWith(held); frameHeld.UnionWith(pressed);
            pressed.Clear(); released.Clear();
            mouseScrollDelta = new Vector2(0, pendingScroll); pendingScroll = 0;
        }
        internal static void Clear()
        {
            foreach (var s in new[] { held, pressed, released, frameHeld, down, up }) s.Clear();
            pendingScroll = 0; mouseScrollDelta = new Vector2(0, 0); mousePosition = new Vector3(0, 0, 0);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here, while Unity's Screen.width and Screen.height are read-only and follow the
        /// window.
        /// </summary>
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4,
    }
}
