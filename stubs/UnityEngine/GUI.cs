// Stand-in for Unity's immediate-mode GUI: calls are accepted and draw nothing; GUI.Button answers
// true when the current event is a left MouseDown inside its rect (and uses the event).
namespace UnityEngine
{
    public static class GUI
    {
        public static int depth { get; set; }

        public static Color color { get; set; } = Color.white;

        public static bool enabled { get; set; } = true;

        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        public static void Label(Rect position, GUIContent content)
        {
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        public static bool Button(Rect position, string text) => Clicked(position);

        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(position);

        public static bool Button(Rect position, GUIContent content) => Clicked(position);

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Clicked(position);

        private static bool Clicked(Rect position)
        {
            Event e = Event.current;
            if (!enabled || e == null || e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition))
            {
                return false;
            }

            e.Use();
            return true;
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();

        public GUIStyle button { get; set; } = new GUIStyle();
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }

            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public RectOffset padding { get; set; } = new RectOffset();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;

        public Texture2D background { get; set; }
    }

    public class GUIContent
    {
        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; } = "";

        public Texture image { get; set; }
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
