// Stand-in for the engine's input (Input, KeyCode) and GUI events (Event, EventType). Nothing is
// read from a keyboard: the stand-in-only Input.Press makes a key go down in the next frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        static readonly List<KeyCode> pressed = new List<KeyCode>();   // pressed for the next frame
        static readonly List<KeyCode> down = new List<KeyCode>();      // went down this frame

        // Stand-in only: the key goes down in the next frame (GetKeyDown and GetKey true, and a
        // KeyDown event reaches OnGUI).
        public static void Press(KeyCode key) { pressed.Add(key); }

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        internal static IReadOnlyList<KeyCode> Down => down;

        internal static void BeginFrame()
        {
            down.Clear();
            down.AddRange(pressed);
            pressed.Clear();
        }

        internal static void Clear() { pressed.Clear(); down.Clear(); }
    }

    public enum EventType
    {
        MouseDown = 0, KeyDown = 4, Repaint = 7, Used = 12
    }

    public sealed class Event
    {
        // Between passes it stays a Repaint event, so drawing code called outside OnGUI still works.
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }

        public void Use() { type = EventType.Used; }
    }
}
