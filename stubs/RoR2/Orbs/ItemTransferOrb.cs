// Stand-in for the game's item transfer orb: an orb carrying items to an inventory, handing them over
// (permanent, rented and temporary copies) when it arrives.
using System;

namespace RoR2.Orbs
{
    public class ItemTransferOrb : Orb
    {
        public Inventory inventoryToGrantTo;
        public ItemIndex itemIndex = ItemIndex.None;
        /// <summary>Permanent copies carried (a negative number takes copies away).</summary>
        public int stack;
        public int rentalStack;
        /// <summary>A temporary copy carried: how long it lasts once granted, 0 for none.</summary>
        public float tempStack;
        /// <summary>True when the orb carries a pickup being picked up, false when items are being returned or moved.</summary>
        public bool isPickup;
        public Action<ItemTransferOrb> onArrival = DefaultOnArrivalBehavior;

        public override void OnArrival()
        {
            onArrival?.Invoke(this);
        }

        public static void DefaultOnArrivalBehavior(ItemTransferOrb orb) =>
            On.RoR2.Orbs.ItemTransferOrb.DefaultOnArrivalBehavior_Chain(DefaultOnArrivalBehaviorOrig)(orb);

        private static void DefaultOnArrivalBehaviorOrig(ItemTransferOrb orb)
        {
            Inventory inventory = orb.inventoryToGrantTo;
            if (!inventory || orb.itemIndex == ItemIndex.None)
            {
                return;
            }

            if (orb.rentalStack > 0)
            {
                inventory.GiveItemRented(orb.itemIndex, orb.rentalStack);
            }

            if (orb.tempStack > 0f)
            {
                inventory.GiveItemTemp(orb.itemIndex, orb.tempStack);
            }

            if (orb.stack > 0)
            {
                inventory.GiveItemPermanent(orb.itemIndex, orb.stack);
            }
            else if (orb.stack < 0)
            {
                inventory.RemoveItemPermanent(orb.itemIndex, -orb.stack);
            }
        }
    }
}

namespace On.RoR2.Orbs
{
    public static class ItemTransferOrb
    {
        public delegate void orig_DefaultOnArrivalBehavior(global::RoR2.Orbs.ItemTransferOrb orb);

        public delegate void hook_DefaultOnArrivalBehavior(orig_DefaultOnArrivalBehavior orig, global::RoR2.Orbs.ItemTransferOrb orb);

        public static event hook_DefaultOnArrivalBehavior DefaultOnArrivalBehavior;

        internal static orig_DefaultOnArrivalBehavior DefaultOnArrivalBehavior_Chain(orig_DefaultOnArrivalBehavior orig) => HookChain.Build(DefaultOnArrivalBehavior, orig);
    }
}
