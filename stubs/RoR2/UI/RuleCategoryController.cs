// Stand-in for the game's lobby rule category strip: its hooked SetupGridVoteDisplayPopout fills
// the popout panel's content container with one vote icon per rule of the category that has an
// available choice (the rebuilt grid replaces the previous icons).
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class RuleCategoryController : MonoBehaviour
    {
        /// <summary>The grid the vote icons go in (part of the popout panel the host side builds).</summary>
        public RectTransform popoutPanelContentContainer;

        public void SetupGridVoteDisplayPopout(RuleCategoryDef categoryDef, RuleChoiceMask availability, RuleBook ruleBook) =>
            On.RoR2.UI.RuleCategoryController.SetupGridVoteDisplayPopout_Chain(SetupGridVoteDisplayPopoutOrig)(this, categoryDef, availability, ruleBook);

        private static void SetupGridVoteDisplayPopoutOrig(RuleCategoryController self, RuleCategoryDef categoryDef, RuleChoiceMask availability, RuleBook ruleBook)
        {
            RectTransform content = self.popoutPanelContentContainer;
            if (!content)
            {
                return;
            }

            for (int i = content.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(content.GetChild(i).gameObject);
            }

            if (categoryDef == null)
            {
                return;
            }

            foreach (RuleDef rule in categoryDef.children)
            {
                if (availability != null && !rule.choices.Any(c => availability[c]))
                {
                    continue;
                }

                RuleChoiceDef shown = ruleBook?.GetRuleChoice(rule) ?? rule.choices.FirstOrDefault();
                var icon = new GameObject(rule.globalName ?? "RuleIcon", typeof(RectTransform), typeof(Image));
                icon.transform.SetParent(content, false);
                icon.GetComponent<Image>().sprite = shown?.sprite;
                TooltipProvider tooltip = icon.AddComponent<TooltipProvider>();
                tooltip.titleToken = shown?.tooltipNameToken ?? rule.displayToken ?? "";
                tooltip.bodyToken = shown?.tooltipBodyToken ?? "";
            }
        }
    }
}

namespace On.RoR2.UI
{
    public static class RuleCategoryController
    {
        public delegate void orig_SetupGridVoteDisplayPopout(global::RoR2.UI.RuleCategoryController self, global::RoR2.RuleCategoryDef categoryDef, global::RoR2.RuleChoiceMask availability, global::RoR2.RuleBook ruleBook);

        public delegate void hook_SetupGridVoteDisplayPopout(orig_SetupGridVoteDisplayPopout orig, global::RoR2.UI.RuleCategoryController self, global::RoR2.RuleCategoryDef categoryDef, global::RoR2.RuleChoiceMask availability, global::RoR2.RuleBook ruleBook);

        public static event hook_SetupGridVoteDisplayPopout SetupGridVoteDisplayPopout;

        internal static orig_SetupGridVoteDisplayPopout SetupGridVoteDisplayPopout_Chain(orig_SetupGridVoteDisplayPopout orig) => HookChain.Build(SetupGridVoteDisplayPopout, orig);
    }
}
