// Stand-in for Unity's engine API (not Unity): immediate-mode GUI. Nothing is drawn; the text of
// labels and boxes drawn in the Repaint pass is recorded with its rectangle for the host to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        Repaint = 7,
        Layout = 8
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
    }

    public enum FontStyle { Normal = 0, Bold = 1 }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        LowerCenter = 7
    }

    public enum TextClipping { Clip = 1 }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIStyle
    {
        internal GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { normal = { textColor = Color.white } };
    }

    public sealed class GUIContent
    {
        public static GUIContent none => new GUIContent();
    }

    public static class GUI
    {
        /// <summary>What the last Repaint pass drew as text.</summary>
        internal static readonly List<KeyValuePair<Rect, string>> drawnText = new List<KeyValuePair<Rect, string>>();

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        /// <summary>
        /// Only stored and reset here, and scripts draw in behaviour order. In Unity, the depth a
        /// script sets in OnGUI decides which scripts' GUI draws on top.
        /// </summary>
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text);
        /// <summary>
        /// Draws nothing and records no text in this stub, while Unity draws a box showing the
        /// content's text or image.
        /// </summary>
        public static void Box(Rect position, GUIContent content) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        private static void Record(Rect position, string text)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint && !string.IsNullOrEmpty(text))
                drawnText.Add(new KeyValuePair<Rect, string>(position, text));
        }

        /// <summary>Unity gives every script's OnGUI call fresh global GUI state.</summary>
        internal static void ResetState()
        {
            color = Color.white;
            contentColor = Color.white;
            depth = 0;
            matrix = Matrix4x4.identity;
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) =>
            GUI.matrix = Matrix4x4.RotationAbout(angle, pivotPoint) * GUI.matrix;
    }
}
