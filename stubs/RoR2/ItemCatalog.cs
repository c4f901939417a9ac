// Stand-in for the game's item catalog: holds the item defs the host sets and numbers them.
using System;

namespace RoR2
{
    public static class ItemCatalog
    {
        private static ItemDef[] _itemDefs = Array.Empty<ItemDef>();

        public static ResourceAvailability availability = new ResourceAvailability();

        public static int itemCount => _itemDefs.Length;

        public static ItemDef GetItemDef(ItemIndex itemIndex)
        {
            int i = (int)itemIndex;
            return i >= 0 && i < _itemDefs.Length ? _itemDefs[i] : null;
        }

        /// <summary>Looks an item up by its def's name; ItemIndex.None when unknown.</summary>
        public static ItemIndex FindItemIndex(string itemName)
        {
            for (int i = 0; i < _itemDefs.Length; i++)
            {
                if (_itemDefs[i] && _itemDefs[i].name == itemName)
                {
                    return (ItemIndex)i;
                }
            }

            return ItemIndex.None;
        }

        /// <summary>The game's catalog setter: numbers the defs, rebuilds the pickups and marks the catalog available.</summary>
        public static void SetItemDefs(ItemDef[] newItemDefs)
        {
            _itemDefs = newItemDefs ?? Array.Empty<ItemDef>();
            for (int i = 0; i < _itemDefs.Length; i++)
            {
                _itemDefs[i].itemIndex = (ItemIndex)i;
            }

            PickupCatalog.Rebuild();
            availability.MakeAvailable();
        }
    }
}
