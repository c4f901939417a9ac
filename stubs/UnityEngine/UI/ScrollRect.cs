// Stand-in for Unity UI's ScrollRect: holds its parts and settings; the vertical normalized
// position moves the content within the viewport (1 = top).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2,
        }

        public enum ScrollbarVisibility
        {
            Permanent = 0,
            AutoHide = 1,
            AutoHideAndExpandViewport = 2,
        }

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public bool inertia { get; set; } = true;

        public float scrollSensitivity { get; set; } = 1f;

        public Scrollbar verticalScrollbar { get; set; }

        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        private RectTransform View => viewport ? viewport : transform as RectTransform;

        /// <summary>How far the content can move on each axis (content size less view size, at least 0).</summary>
        private Vector2 Travel
        {
            get
            {
                if (!content || !View)
                {
                    return Vector2.zero;
                }

                Rect c = content.rect;
                Rect v = View.rect;
                return new Vector2(Mathf.Max(0f, c.width - v.width), Mathf.Max(0f, c.height - v.height));
            }
        }

        /// <summary>1 shows the top of the content, 0 the bottom.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                float travel = Travel.y;
                // This stub reads only anchoredPosition.y and clamps the result to 0..1. Unity
                // works from the content and view bounds and can report values outside that range.
                return travel <= 0f || !content ? 1f : Mathf.Clamp01(1f - content.anchoredPosition.y / travel);
            }

            set
            {
                if (!content)
                {
                    return;
                }

                float v = movementType == MovementType.Clamped ? Mathf.Clamp01(value) : value;
                // The content moves at once. This stub has no update step, so no elastic or
                // inertia motion follows, unlike Unity.
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - v) * Travel.y);
                if (verticalScrollbar)
                {
                    verticalScrollbar.SetValueWithoutNotify(v);
                }
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }
}
