using UnityEngine;

namespace TeddyGame
{
    // The game's own handwriting, kept in one place so the pages can all be
    // re-pointed at a different typeface by one font on the session's
    // GameSettings. With none assigned, Unity's built-in font is used.
    public static class Notes
    {
        public static GameSettings Settings => MatchManager.Instance.settings;
        public static Font Font => Settings.noteFont;

        // Builds a fresh style; the properties below keep one of each.
        static GUIStyle Style(int size, Color color, TextAnchor anchor = TextAnchor.UpperLeft) => new(GUI.skin.label)
        {
            font = Font, fontSize = size, wordWrap = true, richText = true, alignment = anchor,
            normal = { textColor = color },
        };

        static GUIStyle title, heading, body, tab;
        public static readonly Color Ink = new(0.11f, 0.1f, 0.12f);
        public static readonly Color Red = new(0.62f, 0.1f, 0.07f);

        public static GUIStyle Title => title ??= Style(46, Ink, TextAnchor.UpperCenter);
        public static GUIStyle Heading => heading ??= Style(30, Red);
        public static GUIStyle Body => body ??= Style(23, Ink);

        // The menu's two-way switches: faded ink when off, `Red` for the one
        // that is on, and a firm `Ink` under the cursor.
        public static GUIStyle Tab
        {
            get
            {
                if (tab != null) return tab;
                tab = Style(30, new Color(Ink.r, Ink.g, Ink.b, 0.45f), TextAnchor.MiddleCenter);
                tab.onNormal.textColor = tab.onHover.textColor = Red;
                tab.hover.textColor = Ink;
                return tab;
            }
        }

        // A page's heading and body, laid out in proportion to the page: the
        // text sizes and the heights scale with page.height.
        public static void Write(Rect page, string heading, string text)
        {
            float scale = page.height / 650f;
            float left = page.x + page.width * 0.16f;
            float width = page.width * 0.78f;
            var titleStyle = Sized(Title, 52f * scale);
            var bodyStyle = Sized(Body, 36f * scale);
            if (!string.IsNullOrEmpty(heading))
                GUI.Label(new Rect(left, page.y + page.height * 0.03f, width, page.height * 0.11f),
                    heading, titleStyle);
            GUI.Label(new Rect(left, page.y + page.height * 0.15f, width, page.height * 0.82f),
                text, bodyStyle);
        }

        // One copy per style and pixel size, made once and reused every repaint.
        static readonly System.Collections.Generic.Dictionary<(GUIStyle, int), GUIStyle> sized = new();
        static GUIStyle Sized(GUIStyle style, float size)
        {
            int px = Mathf.RoundToInt(size);
            if (!sized.TryGetValue((style, px), out var styled))
            {
                styled = new GUIStyle(style) { fontSize = px };
                sized[(style, px)] = styled;
            }
            return styled;
        }

        static Material worldMaterial;

        // Same choice for the words in a scene. A TextMesh draws through its
        // MeshRenderer's material, so swapping `font` alone would leave the old
        // font's texture; one shared copy of the material is pointed at the new
        // font's texture instead.
        public static void Apply(TextMesh text)
        {
            var font = Font;
            if (!font || text.font == font) return;
            var mesh = text.GetComponent<MeshRenderer>();
            if (!worldMaterial)
                worldMaterial = new Material(mesh.sharedMaterial) { name = "Note text", mainTexture = font.material.mainTexture };
            text.font = font;
            mesh.sharedMaterial = worldMaterial;
        }
    }
}
