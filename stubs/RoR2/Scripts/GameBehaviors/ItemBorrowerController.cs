// Stand-in for the game's item borrower: items borrowed from a lender inventory, handed back together.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Scripts.GameBehaviors
{
    public class ItemBorrowerController : MonoBehaviour
    {
        public Inventory lenderInventory;
        public Inventory borrowerInventory;

        /// <summary>Items borrowed and not yet returned.</summary>
        public readonly Dictionary<ItemIndex, int> borrowedItemStacks = new Dictionary<ItemIndex, int>();

        public void ReturnAllItemsToLender() =>
            On.RoR2.Scripts.GameBehaviors.ItemBorrowerController.ReturnAllItemsToLender_Chain(ReturnAllItemsToLenderOrig)(this);

        private static void ReturnAllItemsToLenderOrig(ItemBorrowerController self)
        {
            foreach (KeyValuePair<ItemIndex, int> entry in self.borrowedItemStacks)
            {
                int n = self.borrowerInventory ? Mathf.Min(entry.Value, self.borrowerInventory.GetItemCountPermanent(entry.Key)) : 0;
                if (n > 0)
                {
                    self.borrowerInventory.RemoveItemPermanent(entry.Key, n);
                }

                if (self.lenderInventory)
                {
                    self.lenderInventory.GiveItemPermanent(entry.Key, entry.Value);
                }
            }

            self.borrowedItemStacks.Clear();
        }
    }
}

namespace On.RoR2.Scripts.GameBehaviors
{
    public static class ItemBorrowerController
    {
        public delegate void orig_ReturnAllItemsToLender(global::RoR2.Scripts.GameBehaviors.ItemBorrowerController self);

        public delegate void hook_ReturnAllItemsToLender(orig_ReturnAllItemsToLender orig, global::RoR2.Scripts.GameBehaviors.ItemBorrowerController self);

        public static event hook_ReturnAllItemsToLender ReturnAllItemsToLender;

        internal static orig_ReturnAllItemsToLender ReturnAllItemsToLender_Chain(orig_ReturnAllItemsToLender orig) => HookChain.Build(ReturnAllItemsToLender, orig);
    }
}
