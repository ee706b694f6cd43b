// Stand-in for Unity's keyboard and mouse, screen and cursor: the host feeds keys, mouse
// movement and text through HostInput (GUI.cs); Input.NewFrame makes them this frame's input.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    // Unity's numbering, for the keys the game and the player use.
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, D = 100, E, F, Q = 113, R, S, W = 119, Z = 122,
        F3 = 284,
        LeftShift = 304, Mouse0 = 323, Mouse1 = 324,
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        public static int width => 1280;
        public static int height => 720;
    }

    public static class Input
    {
        // Queued by HostInput for the next frame.
        internal static readonly List<KeyCode> holding = new List<KeyCode>();
        internal static readonly List<KeyCode> presses = new List<KeyCode>();
        internal static float queuedMouseX, queuedMouseY;
        internal static readonly StringBuilder queuedText = new StringBuilder();

        // This frame's input.
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> before = new HashSet<KeyCode>();
        private static readonly List<KeyCode> down = new List<KeyCode>();
        private static float mouseX, mouseY;

        public static string inputString { get; private set; } = "";

        // The first keyboard key (not a mouse button) that went down this frame, for Event.current.
        internal static KeyCode FirstKeyDown
        {
            get
            {
                foreach (var k in down) if (k != KeyCode.Mouse0 && k != KeyCode.Mouse1) return k;
                return KeyCode.None;
            }
        }

        // Called by EngineHost at the start of each frame.
        internal static void NewFrame()
        {
            before.Clear();
            before.UnionWith(held);
            held.Clear();
            down.Clear();
            foreach (var k in holding) held.Add(k);

            // A pressed key is down for one frame; a press of a key still down from the last one
            // waits a frame so the key goes up in between.
            for (int i = 0; i < presses.Count;)
            {
                KeyCode k = presses[i];
                if (holding.Contains(k)) { presses.RemoveAt(i); continue; }
                if (before.Contains(k) || held.Contains(k)) { i++; continue; }
                held.Add(k);
                down.Add(k);
                presses.RemoveAt(i);
            }
            foreach (var k in holding) if (!before.Contains(k) && !down.Contains(k)) down.Add(k);

            // Keys typed as text as well, the way a keyboard types them.
            bool shift = held.Contains(KeyCode.LeftShift);
            foreach (var k in down)
            {
                if (k >= KeyCode.A && k <= KeyCode.Z) queuedText.Append((char)((shift ? 'A' : 'a') + (k - KeyCode.A)));
                else if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) queuedText.Append((char)('0' + (k - KeyCode.Alpha0)));
                else if (k == KeyCode.Space) queuedText.Append(' ');
                else if (k == KeyCode.Backspace) queuedText.Append('\b');
                else if (k == KeyCode.Return) queuedText.Append('\n');
            }
            inputString = queuedText.Length == 0 ? "" : queuedText.ToString();
            queuedText.Clear();

            mouseX = queuedMouseX;
            mouseY = queuedMouseY;
            queuedMouseX = queuedMouseY = 0f;
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        // Keys give -1, 0 or 1; the mouse axes are the frame's movement. No smoothing.
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return (GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.A) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.S) ? 1f : 0f);
                case "Mouse X": return mouseX;
                case "Mouse Y": return mouseY;
                default: throw new System.ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }
    }
}
