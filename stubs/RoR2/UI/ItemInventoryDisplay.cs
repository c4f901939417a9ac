// Stand-in for the game's inventory strip: one ItemIcon per visible item of the subscribed inventory,
// in acquisition order, rebuilt whenever the inventory changes.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class ItemInventoryDisplay : MonoBehaviour
    {
        public readonly List<ItemIcon> itemIcons = new List<ItemIcon>();

        public Inventory inventory { get; private set; }

        public void SetSubscribedInventory(Inventory newInventory)
        {
            if (inventory == newInventory)
            {
                return;
            }

            if (inventory)
            {
                inventory.onInventoryChanged -= OnInventoryChanged;
            }

            inventory = newInventory;
            if (inventory)
            {
                inventory.onInventoryChanged += OnInventoryChanged;
            }

            OnInventoryChanged();
        }

        public void OnInventoryChanged()
        {
            var shown = new List<ItemIndex>();
            if (inventory)
            {
                foreach (ItemIndex item in inventory.itemAcquisitionOrder)
                {
                    ItemDef def = ItemCatalog.GetItemDef(item);
                    if (def && !def.hidden && inventory.GetItemCount(item) > 0)
                    {
                        shown.Add(item);
                    }
                }
            }

            while (itemIcons.Count > shown.Count)
            {
                ItemIcon last = itemIcons[itemIcons.Count - 1];
                itemIcons.RemoveAt(itemIcons.Count - 1);
                if (last)
                {
                    Destroy(last.gameObject);
                }
            }

            while (itemIcons.Count < shown.Count)
            {
                itemIcons.Add(CreateIcon());
            }

            // No layout pass here; the game also places the icons in rows and scales them to fit
            // the panel's height.
            for (int i = 0; i < shown.Count; i++)
            {
                itemIcons[i].SetItemIndex(shown[i], inventory.GetItemCount(shown[i]));
            }
        }

        private ItemIcon CreateIcon()
        {
            var go = new GameObject("ItemIcon", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            ItemIcon icon = go.AddComponent<ItemIcon>();
            icon.image = go.AddComponent<RawImage>();
            icon.tooltipProvider = go.AddComponent<TooltipProvider>();
            var stack = new GameObject("StackText", typeof(RectTransform));
            stack.transform.SetParent(go.transform, false);
            icon.stackText = stack.AddComponent<TextMeshProUGUI>();
            return icon;
        }

        private void OnDestroy()
        {
            if (inventory)
            {
                inventory.onInventoryChanged -= OnInventoryChanged;
            }
        }
    }
}
