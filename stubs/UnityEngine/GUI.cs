// Stand-in for Unity's immediate-mode GUI: nothing is drawn. Each pass records the labels,
// buttons, text fields and toolbars drawn, in order, for the host (HostInput.Drawn),
// and answers buttons and fields from what the host clicked and typed. Layout is not computed.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { KeyDown = 4, Repaint = 7, Used = 12 }

    // One pass a frame: a KeyDown event in a frame where a key went down, else Repaint.
    public sealed class Event
    {
        public static Event current { get; } = new Event();

        public EventType type { get; set; } = EventType.Repaint;
        public KeyCode keyCode { get; set; }

        public void Use() { type = EventType.Used; }
    }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent() { text = ""; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextAnchor alignment { get; set; }
        public float fixedHeight { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            richText = other.richText;
            alignment = other.alignment;
            fixedHeight = other.fixedHeight;
        }

        // A plain estimate, allocation-free: a character is half the font size wide and a line
        // 1.2 font sizes tall (size 0 counts as 13).
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13;
            int lines = 1, longest = 0, run = 0;
            foreach (char c in content.text ?? "")
            {
                if (c == '\n') { lines++; run = 0; continue; }
                longest = Mathf.Max(longest, ++run);
            }
            return new Vector2(longest * size * 0.5f,
                fixedHeight > 0 ? fixedHeight : lines * size * 1.2f);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { normal = { textColor = Color.white }, wordWrap = true };
        public GUIStyle button { get; } = new GUIStyle { normal = { textColor = Color.white }, alignment = TextAnchor.MiddleCenter };
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            var at = new Vector3(pivot.x, pivot.y, 0f);
            GUI.matrix = Matrix4x4.TRS(at, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-at, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public static class GUI
    {
        private enum Kind : byte { Label, Button, Field }

        private struct Entry
        {
            public Kind kind;
            public string text;
            public bool enabled, on;
            public int field;
        }

        // Recording must not allocate during OnGUI (GameUI measures it): entries are structs in
        // reused lists, and the text for the host is made after the pass.
        private static List<Entry> pass = new List<Entry>(512), last = new List<Entry>(512);
        private static int fields;
        private static string click;
        private static bool clickLoose, clickHit;
        private static readonly Dictionary<int, string> fieldValues = new Dictionary<int, string>();
        private static int passes;

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        // Called by EngineHost before the frame's OnGUI calls.
        internal static void BeginPass()
        {
            enabled = true;
            color = Color.white;
            matrix = Matrix4x4.identity;
            pass.Clear();
            fields = 0;

            // The click the host queued: if the last pass showed an enabled button with exactly
            // that text, only that text matches; else the first trimmed, case-blind match does.
            click = HostInput.pendingClick;
            HostInput.pendingClick = null;
            clickHit = false;
            clickLoose = false;
            if (click != null && Shown(click, false) == null)
            {
                string shown = Shown(click, true);
                if (shown != null) click = shown;
                else clickLoose = true;
            }

            fieldValues.Clear();
            foreach (var f in HostInput.pendingFields) fieldValues[f.Key] = f.Value;
            HostInput.pendingFields.Clear();

            KeyCode key = Input.FirstKeyDown;
            Event.current.type = key != KeyCode.None ? EventType.KeyDown : EventType.Repaint;
            Event.current.keyCode = key;
        }

        // Called by EngineHost after the frame's OnGUI calls.
        internal static void EndPass()
        {
            if (click != null) HostInput.LastClickHit = clickHit;
            click = null;
            var swap = last;
            last = pass;
            pass = swap;
            passes++;
        }

        // The text of the last pass's first enabled button that matches, or null.
        private static string Shown(string text, bool loose)
        {
            foreach (var e in last)
                if (e.kind == Kind.Button && e.enabled && (loose ? Loose(e.text, text) : e.text == text)) return e.text;
            return null;
        }

        private static bool Loose(string a, string b)
            => a != null && b != null && a.AsSpan().Trim().Equals(b.AsSpan().Trim(), StringComparison.OrdinalIgnoreCase);

        internal static void RecordLabel(string text)
        {
            pass.Add(new Entry { kind = Kind.Label, text = text, enabled = enabled });
        }

        // A button (or toolbar item): true once, when the host's click names it.
        internal static bool RecordButton(string text, bool on)
        {
            pass.Add(new Entry { kind = Kind.Button, text = text, enabled = enabled, on = on });
            if (click == null || clickHit || !enabled) return false;
            if (text != click && !(clickLoose && Loose(text, click))) return false;
            clickHit = true;
            return true;
        }

        internal static string RecordField(string text, int maxLength)
        {
            int n = fields++;
            if (fieldValues.TryGetValue(n, out var typed))
                text = maxLength > 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            text ??= "";
            pass.Add(new Entry { kind = Kind.Field, text = text, enabled = enabled, field = n });
            return text;
        }

        internal static int RecordToolbar(int selected, string[] texts)
        {
            int result = selected;
            for (int i = 0; i < texts.Length; i++) if (RecordButton(texts[i], i == selected)) result = i;
            return result;
        }

        private static readonly Regex Tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>");

        // The last pass as text: labels as they read, buttons as [TEXT] (then * when selected or
        // on, (off) when disabled), fields as {n: value}.
        internal static int Passes => passes;
        internal static List<string> Describe()
        {
            var lines = new List<string>(last.Count);
            foreach (var e in last)
            {
                string text = Tags.Replace(e.text ?? "", "");
                if (e.kind == Kind.Label) lines.Add(text);
                else if (e.kind == Kind.Field) lines.Add("{" + e.field + ": " + text + "}");
                else lines.Add("[" + text + "]" + (e.on ? "*" : "") + (e.enabled ? "" : "(off)"));
            }
            return lines;
        }

        public static void Label(Rect position, string text, GUIStyle style) { RecordLabel(text); }
        public static bool Button(Rect position, string text, GUIStyle style) => RecordButton(text, false);
        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style) => RecordToolbar(selected, texts);
        public static void DrawTexture(Rect position, Texture image) { }
    }

    // Layout calls keep their order; areas, groups and spaces place nothing.
    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.RecordLabel(text); }
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.RecordButton(text, false);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.RecordButton(text, false);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.RecordField(text, maxLength);

        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
    }

    // The host's screen, keyboard and mouse (used by the player, not by the game).
    public static class HostInput
    {
        internal static string pendingClick;
        internal static readonly Dictionary<int, string> pendingFields = new Dictionary<int, string>();
        private static List<string> drawn = new List<string>();
        private static int drawnPass = -1;

        // Held from the next frame until released.
        public static void Hold(KeyCode key) { if (!Input.holding.Contains(key)) Input.holding.Add(key); }
        public static void Release(KeyCode key) { Input.holding.Remove(key); }

        // Down for one frame (the next one), then up. Keys also type their character.
        public static void Press(KeyCode key) { Input.presses.Add(key); }

        // Added to the next frame's "Mouse X" / "Mouse Y".
        public static void Mouse(float dx, float dy) { Input.queuedMouseX += dx; Input.queuedMouseY += dy; }

        // Added to the next frame's Input.inputString ('\b' for Backspace).
        public static void Type(string text) { Input.queuedText.Append(text); }

        // The next pass's first enabled button or toolbar item with this text returns
        // true (once). LastClickHit tells, after that pass, whether one did.
        public static void Click(string text) { pendingClick = text; }
        public static bool LastClickHit { get; internal set; }

        // The n-th (0-based) text field of the next pass returns this text.
        public static void Field(int n, string text) { pendingFields[n] = text; }

        // What the last pass drew, in order.
        public static IReadOnlyList<string> Drawn
        {
            get
            {
                if (drawnPass != GUI.Passes) { drawn = GUI.Describe(); drawnPass = GUI.Passes; }
                return drawn;
            }
        }
    }
}
