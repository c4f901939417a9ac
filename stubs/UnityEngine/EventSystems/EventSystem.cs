// Stand-in for UnityEngine.EventSystems: the event system (current one), UI behaviour base, raycaster
// base, pointer event data and the pointer handler interfaces.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();

        /// <summary>
        /// In this stub the setter stores any value, which stays until that system is disabled;
        /// Unity's current is always the first enabled event system in its list.
        /// </summary>
        public static EventSystem current { get; set; }

        protected virtual void OnEnable()
        {
            Systems.Add(this);
            if (current == null)
            {
                current = this;
            }
        }

        protected virtual void OnDisable()
        {
            Systems.Remove(this);
            if (current == this)
            {
                current = Systems.Count > 0 ? Systems[0] : null;
            }
        }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }

        public EventSystem eventSystem { get; }

        public bool used { get; private set; }

        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem)
            : base(eventSystem)
        {
        }

        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2,
        }

        public Vector2 position { get; set; }

        public InputButton button { get; set; }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}
