// Stand-in for the game's multishop: a row of terminals sold at one price; buying one closes the others.
using UnityEngine;

namespace RoR2
{
    public class MultiShopController : MonoBehaviour
    {
        /// <summary>
        /// Never read in this stub, which hands each terminal the cost field as set; the game
        /// derives cost from baseCost scaled by the run's difficulty.
        /// </summary>
        public int baseCost;
        public int cost;
        public CostTypeIndex costType = CostTypeIndex.Money;

        private void Start()
        {
            foreach (ShopTerminalBehavior terminal in GetComponentsInChildren<ShopTerminalBehavior>(true))
            {
                PurchaseInteraction purchase = terminal.GetComponent<PurchaseInteraction>();
                if (purchase)
                {
                    purchase.cost = cost;
                    purchase.costType = costType;
                }
            }
        }

        private void FixedUpdate()
        {
            // Once one terminal is bought, the rest close.
            ShopTerminalBehavior[] terminals = GetComponentsInChildren<ShopTerminalBehavior>(true);
            bool anyBought = false;
            foreach (ShopTerminalBehavior terminal in terminals)
            {
                anyBought |= terminal.hasBeenPurchased;
            }

            if (!anyBought)
            {
                return;
            }

            foreach (ShopTerminalBehavior terminal in terminals)
            {
                PurchaseInteraction purchase = terminal.GetComponent<PurchaseInteraction>();
                if (purchase && purchase.available)
                {
                    purchase.SetAvailable(false);
                }
            }
        }
    }
}
