// Stand-in for the game's tooltip source: a UI element carrying a title and body (tokens or
// override texts); pointing at it shows its tooltip through TooltipController.SetTooltip.
using UnityEngine;
using UnityEngine.EventSystems;

namespace RoR2.UI
{
    public class TooltipProvider : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string titleToken = "";
        public Color titleColor = Color.clear;
        public string bodyToken = "";
        public string overrideTitleText = "";
        public string overrideBodyText = "";

        public string titleText => string.IsNullOrEmpty(overrideTitleText) ? Language.GetString(titleToken) : overrideTitleText;

        public string bodyText => string.IsNullOrEmpty(overrideBodyText) ? Language.GetString(bodyToken) : overrideBodyText;

        public void OnPointerEnter(PointerEventData eventData)
        {
            MPEventSystem eventSystem = eventData?.eventSystem as MPEventSystem ?? EventSystem.current as MPEventSystem;
            TooltipController.SetTooltip(eventSystem, this, eventData != null ? eventData.position : Vector2.zero, transform as RectTransform);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            TooltipController.RemoveTooltip(this);
        }

        private void OnDisable()
        {
            TooltipController.RemoveTooltip(this);
        }
    }
}
