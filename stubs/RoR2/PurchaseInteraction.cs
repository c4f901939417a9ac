// Stand-in for the game's purchasable interactable: charges its cost, turns unavailable, and opens the
// chest or buys from the shop terminal on the same object.
using UnityEngine;

namespace RoR2
{
    public class PurchaseInteraction : MonoBehaviour, IInteractable
    {
        public string displayNameToken = "";
        public string contextToken = "";
        public CostTypeIndex costType = CostTypeIndex.Money;
        public int cost;
        public bool available = true;
        /// <summary>
        /// Never read in this stub, so the cost is never scaled; in the game, when this is set, the
        /// cost is scaled by the run's difficulty at start.
        /// </summary>
        public bool automaticallyScaleCostWithDifficulty = true;
        /// <summary>
        /// Never read in this stub; in the game, when this is set, the interactable turns
        /// unavailable once the teleporter is activated.
        /// </summary>
        public bool setUnavailableOnTeleporterActivated;
        public bool isShrine;
        /// <summary>The interactor of the last purchase that went through.</summary>
        public Interactor lastActivator;

        public void SetAvailable(bool newAvailable)
        {
            available = newAvailable;
        }

        public bool CanBeAffordedByInteractor(Interactor activator)
        {
            CostTypeDef def = CostTypeCatalog.GetCostTypeDef(costType);
            return def == null || def.IsAffordable(cost, activator);
        }

        public Interactability GetInteractability(Interactor activator)
        {
            if (!available)
            {
                return Interactability.Disabled;
            }

            return CanBeAffordedByInteractor(activator) ? Interactability.Available : Interactability.ConditionsNotMet;
        }

        public string GetDisplayName() => Language.GetString(displayNameToken);

        public string GetContextString(Interactor activator) => Language.GetString(contextToken);

        public void OnInteractionBegin(Interactor activator) =>
            On.RoR2.PurchaseInteraction.OnInteractionBegin_Chain(OnInteractionBeginOrig)(this, activator);

        private static void OnInteractionBeginOrig(PurchaseInteraction self, Interactor activator)
        {
            if (!self.available || !self.CanBeAffordedByInteractor(activator))
            {
                return;
            }

            CostTypeCatalog.GetCostTypeDef(self.costType)?.PayCost(self.cost, activator);
            self.lastActivator = activator;
            if (!self.isShrine)
            {
                self.SetAvailable(false);
            }

            // What the purchase was for: the chest or shop terminal on this object.
            ChestBehavior chest = self.GetComponent<ChestBehavior>();
            if (chest)
            {
                chest.Open();
            }

            ShopTerminalBehavior terminal = self.GetComponent<ShopTerminalBehavior>();
            if (terminal)
            {
                terminal.DropPickup();
            }
        }
    }
}

namespace On.RoR2
{
    public static class PurchaseInteraction
    {
        public delegate void orig_OnInteractionBegin(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);

        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);

        public static event hook_OnInteractionBegin OnInteractionBegin;

        internal static orig_OnInteractionBegin OnInteractionBegin_Chain(orig_OnInteractionBegin orig) => HookChain.Build(OnInteractionBegin, orig);
    }
}
