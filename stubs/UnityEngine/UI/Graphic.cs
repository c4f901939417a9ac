// Stand-in for Unity UI's graphics (Graphic, MaskableGraphic, Image, RawImage, Text): they hold
// what they show; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => GetComponent<RectTransform>();

        /// <summary>The nearest Canvas above (or on) this object.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3,
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; }

        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }

        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        /// <summary>
        /// Setting null keeps null in this stub, while Unity's Text stores an empty string in its
        /// place.
        /// </summary>
        public virtual string text { get; set; } = "";

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }
    }
}
