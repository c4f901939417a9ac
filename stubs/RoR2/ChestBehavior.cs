// Stand-in for the game's chest: rolls its pickup (from its drop table, else by tier weights from the
// run's drop lists), opens when bought and drops dropCount droplets.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Start rolls only if no pickup was preset, and Roll and ItemDrop pass through the event
    /// chains in On.RoR2.ChestBehavior. Without a drop table, only tiers with non-empty run lists
    /// count: with weights 0.8, 0.2, 0.01 and 0 and an empty tier-2 list, tier 1 wins 0.8/0.81 of
    /// rolls. ItemDrop spreads droplets in a circle, rerolls between them and leaves dropCount at
    /// zero.
    /// </summary>
    public class ChestBehavior : MonoBehaviour
    {
        public PickupDropTable dropTable;
        public float tier1Chance = 0.8f;
        public float tier2Chance = 0.2f;
        public float tier3Chance = 0.01f;
        public float lunarChance;
        public int dropCount = 1;
        public Transform dropTransform;
        public float dropUpVelocityStrength = 20f;
        public float dropForwardVelocityStrength = 2f;

        /// <summary>The pickup the next drop gives; rolled at Start unless already set.</summary>
        public UniquePickup currentPickup = UniquePickup.none;

        public bool isChestOpened { get; private set; }

        public bool NetworkisChestOpened
        {
            get => isChestOpened;
            set => isChestOpened = value;
        }

        private void Start()
        {
            if (!currentPickup.isValid)
            {
                Roll();
            }
        }

        public void Roll() => On.RoR2.ChestBehavior.Roll_Chain(RollOrig)(this);

        private static void RollOrig(ChestBehavior self)
        {
            if (self.dropTable)
            {
                self.currentPickup = self.dropTable.GenerateDrop();
                return;
            }

            Run run = Run.instance;
            if (!run)
            {
                self.currentPickup = UniquePickup.none;
                return;
            }

            var lists = new[] { run.availableTier1DropList, run.availableTier2DropList, run.availableTier3DropList, run.availableLunarItemDropList };
            var weights = new[] { self.tier1Chance, self.tier2Chance, self.tier3Chance, self.lunarChance };
            float total = 0f;
            for (int i = 0; i < lists.Length; i++)
            {
                if (lists[i] != null && lists[i].Count > 0)
                {
                    total += Mathf.Max(0f, weights[i]);
                }
            }

            self.currentPickup = UniquePickup.none;
            if (total <= 0f)
            {
                return;
            }

            float roll = Random.value * total;
            for (int i = 0; i < lists.Length; i++)
            {
                if (lists[i] == null || lists[i].Count == 0 || weights[i] <= 0f)
                {
                    continue;
                }

                roll -= weights[i];
                if (roll < 0f || i == lists.Length - 1)
                {
                    self.currentPickup = new UniquePickup(lists[i][Random.Range(0, lists[i].Count)]);
                    return;
                }
            }
        }

        /// <summary>Opens the chest (after its purchase) and drops its items.</summary>
        public void Open()
        {
            if (isChestOpened)
            {
                return;
            }

            isChestOpened = true;
            ItemDrop();
        }

        /// <summary>Drops dropCount droplets, rolling a fresh pickup between drops; the count is used up.</summary>
        public void ItemDrop() => On.RoR2.ChestBehavior.ItemDrop_Chain(ItemDropOrig)(this);

        private static void ItemDropOrig(ChestBehavior self)
        {
            Vector3 position = self.dropTransform ? self.dropTransform.position : self.transform.position + Vector3.up;
            int total = self.dropCount;
            for (int i = 0; self.dropCount > 0 && self.currentPickup.isValid; i++)
            {
                float angle = total > 1 ? 360f * i / total : 0f;
                Vector3 forward = Quaternion.Euler(0f, angle, 0f) * self.transform.forward;
                Vector3 velocity = Vector3.up * self.dropUpVelocityStrength + forward * self.dropForwardVelocityStrength;
                PickupDropletController.CreatePickupDroplet(self.currentPickup, position, velocity);
                self.dropCount--;
                if (self.dropCount > 0)
                {
                    self.Roll();
                }
            }

            self.currentPickup = UniquePickup.none;
        }
    }
}

namespace On.RoR2
{
    public static class ChestBehavior
    {
        public delegate void orig_Roll(global::RoR2.ChestBehavior self);

        public delegate void hook_Roll(orig_Roll orig, global::RoR2.ChestBehavior self);

        public static event hook_Roll Roll;

        internal static orig_Roll Roll_Chain(orig_Roll orig) => HookChain.Build(Roll, orig);

        public delegate void orig_ItemDrop(global::RoR2.ChestBehavior self);

        public delegate void hook_ItemDrop(orig_ItemDrop orig, global::RoR2.ChestBehavior self);

        public static event hook_ItemDrop ItemDrop;

        internal static orig_ItemDrop ItemDrop_Chain(orig_ItemDrop orig) => HookChain.Build(ItemDrop, orig);
    }
}
