// Stand-in for the game's inventory item icon: the item's picture, stack count and tooltip.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class ItemIcon : MonoBehaviour
    {
        public struct SetItemIndexArgs
        {
            public ItemIndex newItemIndex;
            public int newItemCount;
            public bool isTemporary;
        }

        public RawImage image;
        public AsyncRawImage asyncRawImage;
        public TextMeshProUGUI stackText;
        public TooltipProvider tooltipProvider;

        public ItemIndex itemIndex { get; private set; } = ItemIndex.None;

        public int itemCount { get; private set; }

        public void SetItemIndex(ItemIndex newItemIndex, int newItemCount) =>
            SetItemIndex(new SetItemIndexArgs { newItemIndex = newItemIndex, newItemCount = newItemCount });

        public void SetItemIndex(SetItemIndexArgs args) =>
            On.RoR2.UI.ItemIcon.SetItemIndex_SetItemIndexArgs_Chain(SetItemIndexOrig)(this, args);

        private static void SetItemIndexOrig(ItemIcon self, SetItemIndexArgs args)
        {
            self.itemIndex = args.newItemIndex;
            self.itemCount = args.newItemCount;
            ItemDef def = ItemCatalog.GetItemDef(args.newItemIndex);
            if (self.image)
            {
                self.image.texture = !def ? null : def.pickupIconTexture ? def.pickupIconTexture : def.pickupIconSprite ? def.pickupIconSprite.texture : null;
            }

            if (self.stackText)
            {
                // The count shows from two up.
                bool show = args.newItemCount > 1;
                self.stackText.gameObject.SetActive(show);
                self.stackText.text = show ? "x" + args.newItemCount : "";
            }

            if (self.tooltipProvider)
            {
                self.tooltipProvider.titleToken = def ? def.nameToken : "";
                self.tooltipProvider.bodyToken = def ? def.descriptionToken : "";
                self.tooltipProvider.overrideTitleText = "";
                self.tooltipProvider.overrideBodyText = "";
                self.tooltipProvider.titleColor = def ? (Color)ColorCatalog.GetColor(ColorCatalog.GetTierColorIndex(def.tier, true)) : Color.white;
            }
        }
    }
}

namespace On.RoR2.UI
{
    public static class ItemIcon
    {
        public delegate void orig_SetItemIndex_SetItemIndexArgs(global::RoR2.UI.ItemIcon self, global::RoR2.UI.ItemIcon.SetItemIndexArgs args);

        public delegate void hook_SetItemIndex_SetItemIndexArgs(orig_SetItemIndex_SetItemIndexArgs orig, global::RoR2.UI.ItemIcon self, global::RoR2.UI.ItemIcon.SetItemIndexArgs args);

        public static event hook_SetItemIndex_SetItemIndexArgs SetItemIndex_SetItemIndexArgs;

        internal static orig_SetItemIndex_SetItemIndexArgs SetItemIndex_SetItemIndexArgs_Chain(orig_SetItemIndex_SetItemIndexArgs orig) => HookChain.Build(SetItemIndex_SetItemIndexArgs, orig);
    }
}
