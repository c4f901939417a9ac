// Stand-in for the game's cost types: what a purchase charges (gold or items of a tier) and whether
// the interactor can afford it.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum CostTypeIndex
    {
        None = 0,
        Money = 1,
        PercentHealth = 2,
        WhiteItem = 3,
        GreenItem = 4,
        RedItem = 5,
        BossItem = 6,
        LunarItemOrEquipment = 7,
    }

    public class CostTypeDef
    {
        public CostTypeIndex costTypeIndex;
        /// <summary>For item costs: the tier the items are taken from.</summary>
        public ItemTier itemTier = ItemTier.NoTier;
        public ColorCatalog.ColorIndex colorIndex = ColorCatalog.ColorIndex.None;

        public bool IsAffordable(int cost, Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            switch (costTypeIndex)
            {
                case CostTypeIndex.None:
                    return true;
                case CostTypeIndex.Money:
                    return body && body.master && body.master.money >= (uint)Mathf.Max(0, cost);
                case CostTypeIndex.PercentHealth:
                    return body && body.healthComponent && body.healthComponent.alive;
                default:
                    return body && body.inventory && CountPayable(body.inventory) >= cost;
            }
        }

        public void PayCost(int cost, Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            if (!body || cost <= 0)
            {
                return;
            }

            switch (costTypeIndex)
            {
                case CostTypeIndex.None:
                    return;
                case CostTypeIndex.Money:
                    if (body.master)
                    {
                        body.master.money -= (uint)Mathf.Min(cost, (int)body.master.money);
                    }

                    return;
                // No health is taken here, unlike the game, where a percent-health cost damages
                // the buyer.
                case CostTypeIndex.PercentHealth:
                    return;
                default:
                    if (body.inventory)
                    {
                        TakeItems(body.inventory, cost);
                    }

                    return;
            }
        }

        /// <summary>
        /// Only lunar items count for LunarItemOrEquipment here, unlike the game, where that cost
        /// can also take lunar equipment.
        /// </summary>
        private bool Payable(ItemDef def) =>
            def && def.canRemove && !def.hidden &&
            (costTypeIndex == CostTypeIndex.LunarItemOrEquipment ? def.tier == ItemTier.Lunar : def.tier == itemTier);

        private int CountPayable(Inventory inventory)
        {
            int total = 0;
            foreach (ItemIndex item in inventory.itemAcquisitionOrder)
            {
                if (Payable(ItemCatalog.GetItemDef(item)))
                {
                    total += inventory.GetItemCountPermanent(item);
                }
            }

            return total;
        }

        /// <summary>
        /// A random payable stack is picked for each item, unlike the game, which spends scrap of
        /// the tier before other items.
        /// </summary>
        private void TakeItems(Inventory inventory, int cost)
        {
            // Random stacks of the tier, one item at a time.
            for (int n = 0; n < cost; n++)
            {
                var candidates = new List<ItemIndex>();
                foreach (ItemIndex item in inventory.itemAcquisitionOrder)
                {
                    if (Payable(ItemCatalog.GetItemDef(item)) && inventory.GetItemCountPermanent(item) > 0)
                    {
                        candidates.Add(item);
                    }
                }

                if (candidates.Count == 0)
                {
                    return;
                }

                inventory.RemoveItemPermanent(candidates[Random.Range(0, candidates.Count)], 1);
            }
        }
    }

    public static class CostTypeCatalog
    {
        private static readonly Dictionary<CostTypeIndex, CostTypeDef> Defs = new Dictionary<CostTypeIndex, CostTypeDef>
        {
            [CostTypeIndex.None] = new CostTypeDef { costTypeIndex = CostTypeIndex.None },
            [CostTypeIndex.Money] = new CostTypeDef { costTypeIndex = CostTypeIndex.Money, colorIndex = ColorCatalog.ColorIndex.Money },
            [CostTypeIndex.PercentHealth] = new CostTypeDef { costTypeIndex = CostTypeIndex.PercentHealth, colorIndex = ColorCatalog.ColorIndex.Blood },
            [CostTypeIndex.WhiteItem] = new CostTypeDef { costTypeIndex = CostTypeIndex.WhiteItem, itemTier = ItemTier.Tier1, colorIndex = ColorCatalog.ColorIndex.Tier1Item },
            [CostTypeIndex.GreenItem] = new CostTypeDef { costTypeIndex = CostTypeIndex.GreenItem, itemTier = ItemTier.Tier2, colorIndex = ColorCatalog.ColorIndex.Tier2Item },
            [CostTypeIndex.RedItem] = new CostTypeDef { costTypeIndex = CostTypeIndex.RedItem, itemTier = ItemTier.Tier3, colorIndex = ColorCatalog.ColorIndex.Tier3Item },
            [CostTypeIndex.BossItem] = new CostTypeDef { costTypeIndex = CostTypeIndex.BossItem, itemTier = ItemTier.Boss, colorIndex = ColorCatalog.ColorIndex.BossItem },
            [CostTypeIndex.LunarItemOrEquipment] = new CostTypeDef { costTypeIndex = CostTypeIndex.LunarItemOrEquipment, itemTier = ItemTier.Lunar, colorIndex = ColorCatalog.ColorIndex.LunarItem },
        };

        public static CostTypeDef GetCostTypeDef(CostTypeIndex costTypeIndex) =>
            Defs.TryGetValue(costTypeIndex, out CostTypeDef def) ? def : null;
    }
}
