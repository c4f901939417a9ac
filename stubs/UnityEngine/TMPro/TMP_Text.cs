// Stand-in for TextMeshPro's text components: they hold their text and settings; the preferred
// size is a plain estimate from the visible characters and the font size; nothing is drawn.
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");
        private string _text = "";

        public virtual string text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public TMP_FontAsset font { get; set; }

        public Material fontSharedMaterial { get; set; }

        public TMP_StyleSheet styleSheet { get; set; }

        public float fontSize { get; set; } = 36f;

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public TextOverflowModes overflowMode { get; set; }

        public bool richText { get; set; } = true;

        public bool enableWordWrapping { get; set; } = true;

        /// <summary>The text without rich-text tags, as it would show.</summary>
        private string GetParsedText() => richText ? Tags.Replace(text, "") : text;

        /// <summary>Estimated: lines x 1.2 x fontSize.</summary>
        public float preferredHeight
        {
            get
            {
                string shown = GetParsedText();
                return shown.Length == 0 ? 0f : shown.Split('\n').Length * fontSize * 1.2f;
            }
        }

        /// <summary>Estimated: longest line x 0.5 x fontSize.</summary>
        public float preferredWidth => GetParsedText().Split('\n').Max(line => line.Length) * fontSize * 0.5f;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public class TMP_StyleSheet : ScriptableObject
    {
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
    }
}
