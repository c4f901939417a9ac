// Stand-in for Unity's immediate-mode GUI: nothing is drawn, but each label and texture drawn
// during the current event is listed in Drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        /// <summary>What the current IMGUI event drew, in order; Engine.Gui clears it per event.</summary>
        public static readonly List<(Rect rect, string text, Texture texture, Color color)> Drawn = new List<(Rect, string, Texture, Color)>();

        public static int depth { get; set; }

        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>
        /// The style argument is ignored in this stub, so its font, size and alignment change
        /// nothing; Unity draws the text with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add((position, text, null, color));

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Drawn.Add((position, null, image, color));
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>
        /// Copies only the font size, font style, alignment and normal text colour in this stub;
        /// Unity's copy constructor copies every setting of the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }

        public int right { get; set; }

        public int top { get; set; }

        public int bottom { get; set; }

        public int horizontal => left + right;

        public int vertical => top + bottom;
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }
}
