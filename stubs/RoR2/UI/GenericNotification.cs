// Stand-in for the game's pickup notification panel: the title, description and icon of an item or
// equipment, which can be overridden.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class GenericNotification : MonoBehaviour
    {
        public TextMeshProUGUI titleText;
        public TextMeshProUGUI descriptionText;
        public RawImage iconImage;
        public AsyncRawImage asyncIconImage;
        public Color titleColor = Color.white;

        private void Awake()
        {
            // Built in code when no parts were given.
            if (!titleText)
            {
                titleText = Part<TextMeshProUGUI>("Title");
            }

            if (!descriptionText)
            {
                descriptionText = Part<TextMeshProUGUI>("Description");
            }

            if (!iconImage)
            {
                iconImage = Part<RawImage>("Icon");
            }
        }

        private T Part<T>(string partName) where T : Component
        {
            var go = new GameObject(partName, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            return go.AddComponent<T>();
        }

        public void SetItem(ItemDef itemDef) => On.RoR2.UI.GenericNotification.SetItem_Chain(SetItemOrig)(this, itemDef);

        private static void SetItemOrig(GenericNotification self, ItemDef itemDef)
        {
            if (!itemDef)
            {
                return;
            }

            self.OverrideTitle(Language.GetString(itemDef.nameToken));
            self.OverrideDescription(Language.GetString(itemDef.pickupToken));
            // Only stored here; the game paints the title text in this color.
            self.titleColor = ColorCatalog.GetColor(ColorCatalog.GetTierColorIndex(itemDef.tier));
            self.SetIcon(itemDef.pickupIconTexture ? itemDef.pickupIconTexture : itemDef.pickupIconSprite ? itemDef.pickupIconSprite.texture : null);
        }

        public void SetEquipment(EquipmentDef equipmentDef) =>
            On.RoR2.UI.GenericNotification.SetEquipment_Chain(SetEquipmentOrig)(this, equipmentDef);

        private static void SetEquipmentOrig(GenericNotification self, EquipmentDef equipmentDef)
        {
            if (!equipmentDef)
            {
                return;
            }

            self.OverrideTitle(Language.GetString(equipmentDef.nameToken));
            self.OverrideDescription(Language.GetString(equipmentDef.pickupToken));
            self.titleColor = ColorCatalog.GetColor(equipmentDef.isLunar ? ColorCatalog.ColorIndex.LunarItem : equipmentDef.colorIndex);
            self.SetIcon(equipmentDef.pickupIconTexture ? equipmentDef.pickupIconTexture : equipmentDef.pickupIconSprite ? equipmentDef.pickupIconSprite.texture : null);
        }

        public void OverrideTitle(string title)
        {
            if (titleText)
            {
                titleText.text = title;
            }
        }

        public void OverrideDescription(string description)
        {
            if (descriptionText)
            {
                descriptionText.text = description;
            }
        }

        private void SetIcon(Texture texture)
        {
            if (iconImage)
            {
                iconImage.texture = texture;
            }
        }
    }
}

namespace On.RoR2.UI
{
    public static class GenericNotification
    {
        public delegate void orig_SetItem(global::RoR2.UI.GenericNotification self, global::RoR2.ItemDef itemDef);

        public delegate void hook_SetItem(orig_SetItem orig, global::RoR2.UI.GenericNotification self, global::RoR2.ItemDef itemDef);

        public static event hook_SetItem SetItem;

        internal static orig_SetItem SetItem_Chain(orig_SetItem orig) => HookChain.Build(SetItem, orig);

        public delegate void orig_SetEquipment(global::RoR2.UI.GenericNotification self, global::RoR2.EquipmentDef equipmentDef);

        public delegate void hook_SetEquipment(orig_SetEquipment orig, global::RoR2.UI.GenericNotification self, global::RoR2.EquipmentDef equipmentDef);

        public static event hook_SetEquipment SetEquipment;

        internal static orig_SetEquipment SetEquipment_Chain(orig_SetEquipment orig) => HookChain.Build(SetEquipment, orig);
    }
}
