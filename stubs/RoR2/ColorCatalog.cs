// Stand-in for the game's colour catalog: a fixed table of named UI colours looked up by index.
using UnityEngine;

namespace RoR2
{
    public static class ColorCatalog
    {
        public enum ColorIndex
        {
            None = 0,
            Tier1Item = 1,
            Tier2Item = 2,
            Tier3Item = 3,
            LunarItem = 4,
            Equipment = 5,
            Interactable = 6,
            Teleporter = 7,
            Money = 8,
            Blood = 9,
            Unaffordable = 10,
            Unlockable = 11,
            LunarCoin = 12,
            BossItem = 13,
            Error = 14,
            EasyDifficulty = 15,
            NormalDifficulty = 16,
            HardDifficulty = 17,
            Tier1ItemDark = 18,
            Tier2ItemDark = 19,
            Tier3ItemDark = 20,
            LunarItemDark = 21,
            BossItemDark = 22,
            WIP = 23,
            Artifact = 24,
            VoidItem = 25,
            VoidItemDark = 26,
            VoidCoin = 27,
            FoodItem = 28,
            FoodItemDark = 29,
            RepositoryItem = 30,
            RepositoryItemDark = 31,
            NTormatItem = 32,
            NTormatItemDark = 33,
            HexItemDark = 34,
            HexItem = 35,
        }

        private static readonly Color32[] Colors =
        {
            new Color32(255, 255, 255, 255), // None
            new Color32(255, 255, 255, 255), // Tier1Item
            new Color32(119, 255, 23, 255),  // Tier2Item
            new Color32(228, 51, 32, 255),   // Tier3Item
            new Color32(48, 127, 255, 255),  // LunarItem
            new Color32(255, 128, 0, 255),   // Equipment
            new Color32(235, 232, 122, 255), // Interactable
            new Color32(231, 84, 58, 255),   // Teleporter
            new Color32(239, 235, 26, 255),  // Money
            new Color32(206, 0, 23, 255),    // Blood
            new Color32(150, 150, 150, 255), // Unaffordable
            new Color32(178, 151, 255, 255), // Unlockable
            new Color32(198, 173, 250, 255), // LunarCoin
            new Color32(255, 235, 4, 255),   // BossItem
            new Color32(255, 0, 255, 255),   // Error
            new Color32(106, 170, 95, 255),  // EasyDifficulty
            new Color32(242, 188, 65, 255),  // NormalDifficulty
            new Color32(216, 82, 55, 255),   // HardDifficulty
            new Color32(190, 190, 190, 255), // Tier1ItemDark
            new Color32(90, 190, 20, 255),   // Tier2ItemDark
            new Color32(170, 40, 25, 255),   // Tier3ItemDark
            new Color32(35, 95, 190, 255),   // LunarItemDark
            new Color32(190, 175, 5, 255),   // BossItemDark
            new Color32(229, 0, 255, 255),   // WIP
            new Color32(154, 59, 230, 255),  // Artifact
            new Color32(237, 127, 205, 255), // VoidItem
            new Color32(175, 90, 150, 255),  // VoidItemDark
            new Color32(242, 142, 230, 255), // VoidCoin
            new Color32(255, 196, 120, 255), // FoodItem
            new Color32(190, 145, 90, 255),  // FoodItemDark
            new Color32(230, 230, 200, 255), // RepositoryItem
            new Color32(170, 170, 145, 255), // RepositoryItemDark
            new Color32(120, 220, 220, 255), // NTormatItem
            new Color32(85, 165, 165, 255),  // NTormatItemDark
            new Color32(150, 180, 25, 255),  // HexItemDark
            new Color32(200, 240, 40, 255),  // HexItem
        };

        public static Color32 GetColor(ColorIndex colorIndex)
        {
            int i = (int)colorIndex;
            return i >= 0 && i < Colors.Length ? Colors[i] : Colors[(int)ColorIndex.Error];
        }

        /// <summary>The colour as six hex digits, RRGGBB, no '#'.</summary>
        public static string GetColorHexString(ColorIndex colorIndex)
        {
            Color32 c = GetColor(colorIndex);
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        /// <summary>The colour an item tier is shown in (dark variant when asked).</summary>
        internal static ColorIndex GetTierColorIndex(ItemTier tier, bool dark = false)
        {
            switch ((int)tier)
            {
                case (int)ItemTier.Tier1: return dark ? ColorIndex.Tier1ItemDark : ColorIndex.Tier1Item;
                case (int)ItemTier.Tier2: return dark ? ColorIndex.Tier2ItemDark : ColorIndex.Tier2Item;
                case (int)ItemTier.Tier3: return dark ? ColorIndex.Tier3ItemDark : ColorIndex.Tier3Item;
                case (int)ItemTier.Lunar: return dark ? ColorIndex.LunarItemDark : ColorIndex.LunarItem;
                case (int)ItemTier.Boss: return dark ? ColorIndex.BossItemDark : ColorIndex.BossItem;
                case (int)ItemTier.VoidTier1:
                case (int)ItemTier.VoidTier2:
                case (int)ItemTier.VoidTier3:
                case (int)ItemTier.VoidBoss: return dark ? ColorIndex.VoidItemDark : ColorIndex.VoidItem;
                case (int)ItemTier.FoodTier: return dark ? ColorIndex.FoodItemDark : ColorIndex.FoodItem;
                case (int)ItemTier.RepositoryTier: return dark ? ColorIndex.RepositoryItemDark : ColorIndex.RepositoryItem;
                case (int)ItemTier.NTormat: return dark ? ColorIndex.NTormatItemDark : ColorIndex.NTormatItem;
                case 13: return dark ? ColorIndex.HexItemDark : ColorIndex.HexItem;
                default: return ColorIndex.None;
            }
        }
    }
}
