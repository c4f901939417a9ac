// Stand-in for the game's tooltip panel: one per event system (owner), made on first use; the
// hooked static SetTooltip fills it from a provider (title, body, title colour) and places it.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class TooltipController : MonoBehaviour
    {
        public static readonly List<TooltipController> instancesList = new List<TooltipController>();

        public MPEventSystem owner;

        public TooltipProvider provider;

        public TMPro.TextMeshProUGUI titleLabel;

        public TMPro.TextMeshProUGUI bodyLabel;

        public Image colorHighlightImage;

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        public static void SetTooltip(MPEventSystem eventSystem, TooltipProvider newTooltipProvider, Vector2 tooltipPosition, RectTransform rectTransform = null) =>
            On.RoR2.UI.TooltipController.SetTooltip_Chain(SetTooltipOrig)(eventSystem, newTooltipProvider, tooltipPosition, rectTransform);

        private static void SetTooltipOrig(MPEventSystem eventSystem, TooltipProvider newTooltipProvider, Vector2 tooltipPosition, RectTransform rectTransform)
        {
            if (!eventSystem || !newTooltipProvider)
            {
                return;
            }

            TooltipController controller = instancesList.Find(c => c && c.owner == eventSystem) ?? Create(eventSystem);
            controller.provider = newTooltipProvider;
            controller.titleLabel.text = newTooltipProvider.titleText;
            controller.bodyLabel.text = newTooltipProvider.bodyText;
            controller.colorHighlightImage.color = newTooltipProvider.titleColor;
            controller.transform.position = new Vector3(tooltipPosition.x, tooltipPosition.y, 0f);
            controller.gameObject.SetActive(true);
        }

        /// <summary>Closes the tooltip a provider opened.</summary>
        public static void RemoveTooltip(TooltipProvider tooltipProvider)
        {
            foreach (TooltipController controller in instancesList.ToArray())
            {
                if (controller && controller.provider == tooltipProvider)
                {
                    controller.provider = null;
                    controller.gameObject.SetActive(false);
                }
            }
        }

        private static TooltipController Create(MPEventSystem eventSystem)
        {
            var root = new GameObject("TooltipPanel", typeof(RectTransform));
            var header = new GameObject("Header", typeof(RectTransform), typeof(Image));
            header.transform.SetParent(root.transform, false);
            var title = new GameObject("TitleLabel", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            title.transform.SetParent(header.transform, false);
            var body = new GameObject("BodyLabel", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            body.transform.SetParent(root.transform, false);
            TooltipController controller = root.AddComponent<TooltipController>();
            controller.owner = eventSystem;
            controller.colorHighlightImage = header.GetComponent<Image>();
            controller.titleLabel = title.GetComponent<TMPro.TextMeshProUGUI>();
            controller.bodyLabel = body.GetComponent<TMPro.TextMeshProUGUI>();
            return controller;
        }
    }
}

namespace On.RoR2.UI
{
    public static class TooltipController
    {
        public delegate void orig_SetTooltip(global::RoR2.UI.MPEventSystem eventSystem, global::RoR2.UI.TooltipProvider newTooltipProvider, global::UnityEngine.Vector2 tooltipPosition, global::UnityEngine.RectTransform rectTransform);

        public delegate void hook_SetTooltip(orig_SetTooltip orig, global::RoR2.UI.MPEventSystem eventSystem, global::RoR2.UI.TooltipProvider newTooltipProvider, global::UnityEngine.Vector2 tooltipPosition, global::UnityEngine.RectTransform rectTransform);

        public static event hook_SetTooltip SetTooltip;

        internal static orig_SetTooltip SetTooltip_Chain(orig_SetTooltip orig) => HookChain.Build(SetTooltip, orig);
    }
}
