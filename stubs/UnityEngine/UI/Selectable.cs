// Stand-in for Unity UI's Selectable, Button and Scrollbar: Button.onClick is a UnityEvent that a
// pointer click (OnPointerClick) invokes while the button is interactable and active.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Imitates Unity UI's Selectable, Button and Scrollbar. IsInteractable reads only the
    /// interactable flag, unlike Unity, which also checks CanvasGroup permission. A null event
    /// reaches Press here, where Unity's OnPointerClick throws.
    /// </summary>
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }

        public virtual bool IsInteractable() => interactable;

    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            Press();
        }

        private void Press()
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }

            onClick.Invoke();
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3,
        }

        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float _value;

        public Direction direction { get; set; }

        public RectTransform handleRect { get; set; }

        public float size { get; set; } = 0.2f;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        /// <summary>0..1; a change raises onValueChanged.</summary>
        public float value
        {
            get => _value;
            set
            {
                float v = Mathf.Clamp01(value);

                if (v == _value)
                {
                    return;
                }

                _value = v;
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(float input) => _value = Mathf.Clamp01(input);
    }
}
