// Stand-in for the game's item thief: items taken from victims are lent to a lendee inventory and
// given back (reclaimed) later. Each StolenInventoryInfo is one victim.
using System.Collections.Generic;
using RoR2.Orbs;
using UnityEngine;

namespace RoR2
{
    public class ItemStealController : MonoBehaviour
    {
        public class StolenInventoryInfo
        {
            public Inventory victimInventory;
            public Inventory lendeeInventory;
            /// <summary>Items taken from the victim and not yet given back.</summary>
            public readonly Dictionary<ItemIndex, int> stolenItemStacks = new Dictionary<ItemIndex, int>();
            /// <summary>Items taken back from the lendee and waiting to go home.</summary>
            public readonly Dictionary<ItemIndex, int> reclaimableItemStacks = new Dictionary<ItemIndex, int>();

            public StolenInventoryInfo(Inventory victimInventory, Inventory lendeeInventory)
            {
                this.victimInventory = victimInventory;
                this.lendeeInventory = lendeeInventory;
            }

            /// <summary>Moves up to count permanent copies from the victim to the lendee; returns how many moved.</summary>
            public int StealItem(ItemIndex itemIndex, int count)
            {
                int n = victimInventory ? Mathf.Min(count, victimInventory.GetItemCountPermanent(itemIndex)) : 0;
                if (n <= 0)
                {
                    return 0;
                }

                victimInventory.RemoveItemPermanent(itemIndex, n);
                if (lendeeInventory)
                {
                    lendeeInventory.GiveItemPermanent(itemIndex, n);
                }

                stolenItemStacks[itemIndex] = (stolenItemStacks.TryGetValue(itemIndex, out int had) ? had : 0) + n;
                return n;
            }

            /// <summary>Takes the lent items off the lendee (as many as it still holds).</summary>
            public void TakeBackItemsFromLendee() =>
                On.RoR2.ItemStealController.StolenInventoryInfo.TakeBackItemsFromLendee_Chain(TakeBackItemsFromLendeeOrig)(this);

            private static void TakeBackItemsFromLendeeOrig(StolenInventoryInfo self)
            {
                foreach (KeyValuePair<ItemIndex, int> entry in new List<KeyValuePair<ItemIndex, int>>(self.stolenItemStacks))
                {
                    int held = self.lendeeInventory ? self.lendeeInventory.GetItemCountPermanent(entry.Key) : entry.Value;
                    int n = Mathf.Min(entry.Value, held);
                    if (n > 0 && self.lendeeInventory)
                    {
                        self.lendeeInventory.RemoveItemPermanent(entry.Key, n);
                    }

                    self.reclaimableItemStacks[entry.Key] = (self.reclaimableItemStacks.TryGetValue(entry.Key, out int had) ? had : 0) + entry.Value;
                }

                self.stolenItemStacks.Clear();
            }

            /// <summary>Gives the taken-back items to the victim, by orb (a non-pickup transfer) unless told otherwise.</summary>
            public void ReclaimAllItems(bool? useOrbOverride) =>
                On.RoR2.ItemStealController.StolenInventoryInfo.ReclaimAllItems_Chain(ReclaimAllItemsOrig)(this, useOrbOverride);

            private static void ReclaimAllItemsOrig(StolenInventoryInfo self, bool? useOrbOverride)
            {
                bool useOrb = useOrbOverride ?? true;
                foreach (KeyValuePair<ItemIndex, int> entry in self.reclaimableItemStacks)
                {
                    if (!self.victimInventory || entry.Value <= 0)
                    {
                        continue;
                    }

                    if (useOrb)
                    {
                        var orb = new ItemTransferOrb
                        {
                            inventoryToGrantTo = self.victimInventory,
                            itemIndex = entry.Key,
                            stack = entry.Value,
                            isPickup = false,
                        };
                        // The orb arrives at once here, so the items reach the victim within this
                        // same call. In the game, an ItemTransferOrb is handed to the OrbManager
                        // instead, which runs OnArrival only after the orb has travelled for its
                        // duration.
                        orb.OnArrival();
                    }
                    else
                    {
                        self.victimInventory.GiveItemPermanent(entry.Key, entry.Value);
                    }
                }

                self.reclaimableItemStacks.Clear();
            }

            /// <summary>Takes everything back and returns it at once, without orbs.</summary>
            public void ForceReclaimAllItemsImmediately() =>
                On.RoR2.ItemStealController.StolenInventoryInfo.ForceReclaimAllItemsImmediately_Chain(ForceReclaimAllItemsImmediatelyOrig)(this);

            private static void ForceReclaimAllItemsImmediatelyOrig(StolenInventoryInfo self)
            {
                self.TakeBackItemsFromLendee();
                self.ReclaimAllItems(false);
            }
        }

        /// <summary>The inventory the stolen items are lent to (the thief's own).</summary>
        public Inventory lendeeInventory;

        public readonly List<StolenInventoryInfo> stolenInventoryInfos = new List<StolenInventoryInfo>();

        /// <summary>Takes up to count permanent copies of the item from the victim.</summary>
        public int StealItem(Inventory victimInventory, ItemIndex itemIndex, int count)
        {
            if (!victimInventory)
            {
                return 0;
            }

            StolenInventoryInfo info = stolenInventoryInfos.Find(i => i.victimInventory == victimInventory);
            if (info == null)
            {
                info = new StolenInventoryInfo(victimInventory, lendeeInventory ? lendeeInventory : GetComponent<Inventory>());
                stolenInventoryInfos.Add(info);
            }

            return info.StealItem(itemIndex, count);
        }

        /// <summary>Gives every victim back everything taken.</summary>
        public void ReclaimAllItems()
        {
            foreach (StolenInventoryInfo info in stolenInventoryInfos)
            {
                info.TakeBackItemsFromLendee();
                info.ReclaimAllItems(null);
            }
        }

        private void OnDestroy()
        {
            foreach (StolenInventoryInfo info in stolenInventoryInfos)
            {
                info.ForceReclaimAllItemsImmediately();
            }

            stolenInventoryInfos.Clear();
        }
    }
}

namespace On.RoR2
{
    public static class ItemStealController
    {
        public static class StolenInventoryInfo
        {
            public delegate void orig_TakeBackItemsFromLendee(global::RoR2.ItemStealController.StolenInventoryInfo self);

            public delegate void hook_TakeBackItemsFromLendee(orig_TakeBackItemsFromLendee orig, global::RoR2.ItemStealController.StolenInventoryInfo self);

            public static event hook_TakeBackItemsFromLendee TakeBackItemsFromLendee;

            internal static orig_TakeBackItemsFromLendee TakeBackItemsFromLendee_Chain(orig_TakeBackItemsFromLendee orig) => HookChain.Build(TakeBackItemsFromLendee, orig);

            public delegate void orig_ReclaimAllItems(global::RoR2.ItemStealController.StolenInventoryInfo self, bool? useOrbOverride);

            public delegate void hook_ReclaimAllItems(orig_ReclaimAllItems orig, global::RoR2.ItemStealController.StolenInventoryInfo self, bool? useOrbOverride);

            public static event hook_ReclaimAllItems ReclaimAllItems;

            internal static orig_ReclaimAllItems ReclaimAllItems_Chain(orig_ReclaimAllItems orig) => HookChain.Build(ReclaimAllItems, orig);

            public delegate void orig_ForceReclaimAllItemsImmediately(global::RoR2.ItemStealController.StolenInventoryInfo self);

            public delegate void hook_ForceReclaimAllItemsImmediately(orig_ForceReclaimAllItemsImmediately orig, global::RoR2.ItemStealController.StolenInventoryInfo self);

            public static event hook_ForceReclaimAllItemsImmediately ForceReclaimAllItemsImmediately;

            internal static orig_ForceReclaimAllItemsImmediately ForceReclaimAllItemsImmediately_Chain(orig_ForceReclaimAllItemsImmediately orig) => HookChain.Build(ForceReclaimAllItemsImmediately, orig);
        }
    }
}
