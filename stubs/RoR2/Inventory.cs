// Stand-in for the game's inventory: per-item counts kept by kind (permanent, temporary, rented,
// channeled), their total and effective counts, the acquisition order and the equipment slots.
// Every change raises onInventoryChanged.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Item counts indexed by ItemIndex. Add(ItemIndex, int) is its only public method named Add
    /// (the plug-in finds it by name through reflection).
    /// </summary>
    public class ItemCollection
    {
        private int[] _counts = Array.Empty<int>();

        public int this[ItemIndex itemIndex] => Get(itemIndex);

        public int Get(ItemIndex itemIndex)
        {
            int i = (int)itemIndex;
            return i >= 0 && i < _counts.Length ? _counts[i] : 0;
        }

        public void Add(ItemIndex itemIndex, int count)
        {
            int i = (int)itemIndex;
            if (i < 0)
            {
                return;
            }

            if (i >= _counts.Length)
            {
                Array.Resize(ref _counts, Math.Max(i + 1, ItemCatalog.itemCount));
            }

            _counts[i] = Math.Max(0, _counts[i] + count);
        }

        public void Clear() => Array.Clear(_counts, 0, _counts.Length);
    }

    /// <summary>
    /// Unlike the game's Inventory, which is a NetworkBehaviour whose give and remove methods run
    /// only on the server, this stub derives from MonoBehaviour and applies every change locally,
    /// with no server check and no syncing to clients.
    /// </summary>
    public class Inventory : MonoBehaviour
    {
        private ItemCollection permanentItemStacks = new ItemCollection();
        private ItemCollection tempItemStacks = new ItemCollection();
        private ItemCollection rentedItemStacks = new ItemCollection();
        private ItemCollection channeledItemStacks = new ItemCollection();
        private ItemCollection totalItemStacks = new ItemCollection();
        private ItemCollection effectiveItemStacks = new ItemCollection();

        /// <summary>Temporary items, one entry per item, with the time (Time.time) each runs out.</summary>
        private List<(ItemIndex item, float expires)> _tempExpiry = new List<(ItemIndex, float)>();

        private EquipmentState[] _equipmentSlots = Array.Empty<EquipmentState>();

        /// <summary>Items in the order first acquired; an item leaves the list when its total reaches 0.</summary>
        public List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        public event Action onInventoryChanged;

        public static event Action<Inventory> onInventoryChangedGlobal;

        public event Action onEquipmentChanged;

        private void Awake()
        {
            // Collections are made here so a clone of a prefab never shares them with the prefab.
            NewItemStacks();
            _tempExpiry = new List<(ItemIndex, float)>();
            itemAcquisitionOrder = new List<ItemIndex>();
        }

        private void NewItemStacks()
        {
            permanentItemStacks = new ItemCollection();
            tempItemStacks = new ItemCollection();
            rentedItemStacks = new ItemCollection();
            channeledItemStacks = new ItemCollection();
            totalItemStacks = new ItemCollection();
            effectiveItemStacks = new ItemCollection();
        }

        // ----- items: giving -----

        /// <summary>Gives permanent items (the general give), through its hook chain.</summary>
        public void GiveItem(ItemIndex itemIndex, int count = 1) =>
            On.RoR2.Inventory.GiveItem_ItemIndex_int_Chain(GiveItemOrig)(this, itemIndex, count);

        public void GiveItem(ItemDef itemDef, int count = 1) => GiveItem(itemDef ? itemDef.itemIndex : ItemIndex.None, count);

        private static void GiveItemOrig(Inventory self, ItemIndex itemIndex, int count) => self.GiveItemPermanent(itemIndex, count);

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1) =>
            On.RoR2.Inventory.GiveItemPermanent_ItemIndex_int_Chain(GiveItemPermanentOrig)(this, itemIndex, count);

        public void GiveItemPermanent(ItemDef itemDef, int count = 1) => GiveItemPermanent(itemDef ? itemDef.itemIndex : ItemIndex.None, count);

        private static void GiveItemPermanentOrig(Inventory self, ItemIndex itemIndex, int count) =>
            self.Change(self.permanentItemStacks, itemIndex, Math.Max(0, count));

        /// <summary>Gives one temporary item that runs out after duration seconds.</summary>
        public void GiveItemTemp(ItemIndex itemIndex, float duration) =>
            On.RoR2.Inventory.GiveItemTemp_Chain(GiveItemTempOrig)(this, itemIndex, duration);

        private static void GiveItemTempOrig(Inventory self, ItemIndex itemIndex, float duration)
        {
            if (!self.Change(self.tempItemStacks, itemIndex, 1))
            {
                return;
            }

            self._tempExpiry.Add((itemIndex, Time.time + Math.Max(0f, duration)));
        }

        public void GiveItemRented(ItemIndex itemIndex, int count) =>
            On.RoR2.Inventory.GiveItemRented_Chain(GiveItemRentedOrig)(this, itemIndex, count);

        private static void GiveItemRentedOrig(Inventory self, ItemIndex itemIndex, int count) =>
            self.Change(self.rentedItemStacks, itemIndex, Math.Max(0, count));

        public void GiveItemChanneled(ItemIndex itemIndex, int count) =>
            On.RoR2.Inventory.GiveItemChanneled_Chain(GiveItemChanneledOrig)(this, itemIndex, count);

        private static void GiveItemChanneledOrig(Inventory self, ItemIndex itemIndex, int count) =>
            self.Change(self.channeledItemStacks, itemIndex, Math.Max(0, count));

        // ----- items: removing -----

        /// <summary>Removes from the total: temporary copies first, then rented, channeled, permanent.</summary>
        public void RemoveItem(ItemIndex itemIndex, int count = 1)
        {
            int left = count;
            foreach (ItemCollection kind in new[] { tempItemStacks, rentedItemStacks, channeledItemStacks, permanentItemStacks })
            {
                int take = Math.Min(left, kind.Get(itemIndex));
                if (take > 0)
                {
                    if (kind == tempItemStacks)
                    {
                        DropTempEntries(itemIndex, take);
                    }

                    Change(kind, itemIndex, -take);
                    left -= take;
                }
            }
        }

        public void RemoveItem(ItemDef itemDef, int count = 1) => RemoveItem(itemDef ? itemDef.itemIndex : ItemIndex.None, count);

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1) =>
            Change(permanentItemStacks, itemIndex, -Held(permanentItemStacks, itemIndex, count));

        public void RemoveItemPermanent(ItemDef itemDef, int count = 1) => RemoveItemPermanent(itemDef ? itemDef.itemIndex : ItemIndex.None, count);

        /// <summary>Sets this inventory's permanent items to another's (the other kinds are cleared).</summary>
        public void CopyItemsFrom(Inventory other)
        {
            if (!other)
            {
                return;
            }

            NewItemStacks();
            _tempExpiry.Clear();
            itemAcquisitionOrder.Clear();
            foreach (ItemIndex item in other.itemAcquisitionOrder)
            {
                int n = other.GetItemCountPermanent(item);
                if (n > 0)
                {
                    permanentItemStacks.Add(item, n);
                    totalItemStacks.Add(item, n);
                    effectiveItemStacks.Add(item, n);
                    itemAcquisitionOrder.Add(item);
                }
            }

            RaiseChanged();
        }

        public void CopyEquipmentFrom(Inventory other)
        {
            if (!other)
            {
                return;
            }

            _equipmentSlots = (EquipmentState[])other._equipmentSlots.Clone();
            RaiseEquipmentChanged();
        }

        // ----- items: counting -----

        /// <summary>All copies of every kind.</summary>
        public int GetItemCount(ItemIndex itemIndex) => totalItemStacks.Get(itemIndex);

        public int GetItemCount(ItemDef itemDef) => GetItemCount(itemDef ? itemDef.itemIndex : ItemIndex.None);

        public int GetItemCountPermanent(ItemIndex itemIndex) => permanentItemStacks.Get(itemIndex);

        public int GetItemCountPermanent(ItemDef itemDef) => GetItemCountPermanent(itemDef ? itemDef.itemIndex : ItemIndex.None);

        public int GetItemCountRented(ItemIndex itemIndex) => rentedItemStacks.Get(itemIndex);

        /// <summary>The count that takes effect in play, through its hook chain.</summary>
        public int GetItemCountEffective(ItemIndex itemIndex) =>
            On.RoR2.Inventory.GetItemCountEffective_ItemIndex_Chain(GetItemCountEffectiveIndexOrig)(this, itemIndex);

        private static int GetItemCountEffectiveIndexOrig(Inventory self, ItemIndex itemIndex) => self.effectiveItemStacks.Get(itemIndex);

        public int GetItemCountEffective(ItemDef itemDef) =>
            On.RoR2.Inventory.GetItemCountEffective_ItemDef_Chain(GetItemCountEffectiveDefOrig)(this, itemDef);

        private static int GetItemCountEffectiveDefOrig(Inventory self, ItemDef itemDef) =>
            itemDef ? self.effectiveItemStacks.Get(itemDef.itemIndex) : 0;

        // ----- equipment -----

        public EquipmentIndex currentEquipmentIndex => GetEquipmentIndex();

        public EquipmentIndex GetEquipmentIndex() => GetEquipment(0).equipmentIndex;

        public EquipmentState GetEquipment(uint slot) =>
            slot < _equipmentSlots.Length ? _equipmentSlots[slot] : EquipmentState.empty;

        public EquipmentState GetEquipment(ref EquipmentLocation location) => GetEquipment(location.slot);

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex)
        {
            var location = EquipmentLocation.zero;
            SetEquipmentIndex(newEquipmentIndex, ref location);
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex, ref EquipmentLocation location) =>
            SetEquipment(new EquipmentState(newEquipmentIndex, 1), location.slot);

        public void SetEquipment(EquipmentState equipmentState, uint slot)
        {
            if (slot >= _equipmentSlots.Length)
            {
                int old = _equipmentSlots.Length;
                Array.Resize(ref _equipmentSlots, (int)slot + 1);
                for (int i = old; i < _equipmentSlots.Length; i++)
                {
                    _equipmentSlots[i] = EquipmentState.empty;
                }
            }

            if (_equipmentSlots[slot].equipmentIndex == equipmentState.equipmentIndex && _equipmentSlots[slot].charges == equipmentState.charges)
            {
                return;
            }

            _equipmentSlots[slot] = equipmentState;
            RaiseEquipmentChanged();
        }

        // ----- plumbing -----

        private void FixedUpdate()
        {
            // Temporary items run out.
            for (int i = _tempExpiry.Count - 1; i >= 0; i--)
            {
                if (_tempExpiry[i].expires <= Time.time)
                {
                    ItemIndex item = _tempExpiry[i].item;
                    _tempExpiry.RemoveAt(i);
                    Change(tempItemStacks, item, -Math.Min(1, tempItemStacks.Get(item)));
                }
            }
        }

        /// <summary>How many of count copies the kind can give up (0 to what it holds).</summary>
        private static int Held(ItemCollection kind, ItemIndex itemIndex, int count) => Math.Max(0, Math.Min(count, kind.Get(itemIndex)));

        private void DropTempEntries(ItemIndex itemIndex, int count)
        {
            // The ones running out soonest go first.
            for (int n = 0; n < count; n++)
            {
                int best = -1;
                for (int i = 0; i < _tempExpiry.Count; i++)
                {
                    if (_tempExpiry[i].item == itemIndex && (best < 0 || _tempExpiry[i].expires < _tempExpiry[best].expires))
                    {
                        best = i;
                    }
                }

                if (best < 0)
                {
                    return;
                }

                _tempExpiry.RemoveAt(best);
            }
        }

        /// <summary>Adds delta to one kind and to the total and effective counts; false if nothing changed.</summary>
        private bool Change(ItemCollection kind, ItemIndex itemIndex, int delta)
        {
            if (itemIndex == ItemIndex.None || (int)itemIndex < 0 || delta == 0)
            {
                return false;
            }

            kind.Add(itemIndex, delta);
            totalItemStacks.Add(itemIndex, delta);
            effectiveItemStacks.Add(itemIndex, delta);
            if (totalItemStacks.Get(itemIndex) > 0)
            {
                if (!itemAcquisitionOrder.Contains(itemIndex))
                {
                    itemAcquisitionOrder.Add(itemIndex);
                }
            }
            else
            {
                itemAcquisitionOrder.Remove(itemIndex);
            }

            RaiseChanged();
            return true;
        }

        private void RaiseChanged()
        {
            onInventoryChanged?.Invoke();
            onInventoryChangedGlobal?.Invoke(this);
        }

        private void RaiseEquipmentChanged()
        {
            onEquipmentChanged?.Invoke();
            RaiseChanged();
        }
    }
}

namespace On.RoR2
{
    public static class Inventory
    {
        public delegate void orig_GiveItem_ItemIndex_int(global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex, int count);

        public delegate void hook_GiveItem_ItemIndex_int(orig_GiveItem_ItemIndex_int orig, global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex, int count);

        public static event hook_GiveItem_ItemIndex_int GiveItem_ItemIndex_int;

        internal static orig_GiveItem_ItemIndex_int GiveItem_ItemIndex_int_Chain(orig_GiveItem_ItemIndex_int orig) => HookChain.Build(GiveItem_ItemIndex_int, orig);

        public delegate void orig_GiveItemPermanent_ItemIndex_int(global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex, int count);

        public delegate void hook_GiveItemPermanent_ItemIndex_int(orig_GiveItemPermanent_ItemIndex_int orig, global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex, int count);

        public static event hook_GiveItemPermanent_ItemIndex_int GiveItemPermanent_ItemIndex_int;

        internal static orig_GiveItemPermanent_ItemIndex_int GiveItemPermanent_ItemIndex_int_Chain(orig_GiveItemPermanent_ItemIndex_int orig) => HookChain.Build(GiveItemPermanent_ItemIndex_int, orig);

        public delegate void orig_GiveItemTemp(global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex, float duration);

        public delegate void hook_GiveItemTemp(orig_GiveItemTemp orig, global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex, float duration);

        public static event hook_GiveItemTemp GiveItemTemp;

        internal static orig_GiveItemTemp GiveItemTemp_Chain(orig_GiveItemTemp orig) => HookChain.Build(GiveItemTemp, orig);

        public delegate void orig_GiveItemRented(global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex, int count);

        public delegate void hook_GiveItemRented(orig_GiveItemRented orig, global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex, int count);

        public static event hook_GiveItemRented GiveItemRented;

        internal static orig_GiveItemRented GiveItemRented_Chain(orig_GiveItemRented orig) => HookChain.Build(GiveItemRented, orig);

        public delegate void orig_GiveItemChanneled(global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex, int count);

        public delegate void hook_GiveItemChanneled(orig_GiveItemChanneled orig, global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex, int count);

        public static event hook_GiveItemChanneled GiveItemChanneled;

        internal static orig_GiveItemChanneled GiveItemChanneled_Chain(orig_GiveItemChanneled orig) => HookChain.Build(GiveItemChanneled, orig);

        public delegate int orig_GetItemCountEffective_ItemIndex(global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex);

        public delegate int hook_GetItemCountEffective_ItemIndex(orig_GetItemCountEffective_ItemIndex orig, global::RoR2.Inventory self, global::RoR2.ItemIndex itemIndex);

        public static event hook_GetItemCountEffective_ItemIndex GetItemCountEffective_ItemIndex;

        internal static orig_GetItemCountEffective_ItemIndex GetItemCountEffective_ItemIndex_Chain(orig_GetItemCountEffective_ItemIndex orig) => HookChain.Build(GetItemCountEffective_ItemIndex, orig);

        public delegate int orig_GetItemCountEffective_ItemDef(global::RoR2.Inventory self, global::RoR2.ItemDef itemDef);

        public delegate int hook_GetItemCountEffective_ItemDef(orig_GetItemCountEffective_ItemDef orig, global::RoR2.Inventory self, global::RoR2.ItemDef itemDef);

        public static event hook_GetItemCountEffective_ItemDef GetItemCountEffective_ItemDef;

        internal static orig_GetItemCountEffective_ItemDef GetItemCountEffective_ItemDef_Chain(orig_GetItemCountEffective_ItemDef orig) => HookChain.Build(GetItemCountEffective_ItemDef, orig);
    }
}
