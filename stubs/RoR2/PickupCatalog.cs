// Stand-in for the game's pickup catalog: one PickupDef per item then per equipment, rebuilt whenever
// the host sets the item or equipment catalog.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);

        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value < 0 ? -1 : value;
        }

        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;

        public PickupDef pickupDef => PickupCatalog.GetPickupDef(this);

        public ItemIndex itemIndex => pickupDef?.itemIndex ?? ItemIndex.None;

        public EquipmentIndex equipmentIndex => pickupDef?.equipmentIndex ?? EquipmentIndex.None;

        public bool Equals(PickupIndex other) => value == other.value;

        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);

        public override int GetHashCode() => value;

        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;

        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;

        public override string ToString() => pickupDef?.internalName ?? "None";
    }

    /// <summary>
    /// Only part of the game's PickupDef: fields the game has, such as the droplet display prefab
    /// and the coin value, are absent in this stub.
    /// </summary>
    public class PickupDef
    {
        public PickupIndex pickupIndex = PickupIndex.none;
        public string internalName = "";
        public string nameToken = "";
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public bool isLunar;
        public bool isBoss;
        public Color baseColor = Color.white;
        public Color darkColor = Color.white;
        public Sprite iconSprite;
        public Texture iconTexture;
        public AssetReferenceT<Sprite> iconSpriteReference;
        public GameObject displayPrefab;
    }

    public static class PickupCatalog
    {
        private static PickupDef[] _pickupDefs = Array.Empty<PickupDef>();
        private static readonly Dictionary<ItemIndex, PickupIndex> ByItem = new Dictionary<ItemIndex, PickupIndex>();
        private static readonly Dictionary<EquipmentIndex, PickupIndex> ByEquipment = new Dictionary<EquipmentIndex, PickupIndex>();

        public static ResourceAvailability availability = new ResourceAvailability();

        public static int pickupCount => _pickupDefs.Length;

        public static IEnumerable<PickupDef> allPickups => _pickupDefs;

        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
        {
            int i = pickupIndex.value;
            return i >= 0 && i < _pickupDefs.Length ? _pickupDefs[i] : null;
        }

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) =>
            ByItem.TryGetValue(itemIndex, out PickupIndex index) ? index : PickupIndex.none;

        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex) =>
            ByEquipment.TryGetValue(equipmentIndex, out PickupIndex index) ? index : PickupIndex.none;

        public static PickupIndex FindPickupIndex(string pickupName)
        {
            for (int i = 0; i < _pickupDefs.Length; i++)
            {
                if (_pickupDefs[i].internalName == pickupName)
                {
                    return new PickupIndex(i);
                }
            }

            return PickupIndex.none;
        }

        /// <summary>Rebuilt from the current item and equipment catalogs: items first, then equipment.</summary>
        internal static void Rebuild()
        {
            var defs = new List<PickupDef>();
            ByItem.Clear();
            ByEquipment.Clear();
            for (int i = 0; i < ItemCatalog.itemCount; i++)
            {
                ItemDef item = ItemCatalog.GetItemDef((ItemIndex)i);
                var index = new PickupIndex(defs.Count);
                defs.Add(new PickupDef
                {
                    pickupIndex = index,
                    internalName = "ItemIndex." + item.name,
                    nameToken = item.nameToken,
                    itemIndex = item.itemIndex,
                    itemTier = item.tier,
                    isLunar = item.tier == ItemTier.Lunar,
                    isBoss = item.tier == ItemTier.Boss,
                    baseColor = ColorCatalog.GetColor(ColorCatalog.GetTierColorIndex(item.tier)),
                    darkColor = ColorCatalog.GetColor(ColorCatalog.GetTierColorIndex(item.tier, true)),
                    iconSprite = item.pickupIconSprite,
                    iconTexture = item.pickupIconTexture ? item.pickupIconTexture : item.pickupIconSprite ? item.pickupIconSprite.texture : null,
                    iconSpriteReference = item.pickupIconSpriteReference,
                    displayPrefab = item.pickupModelPrefab,
                });
                ByItem[item.itemIndex] = index;
            }

            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
            {
                EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                var index = new PickupIndex(defs.Count);
                ColorCatalog.ColorIndex color = equipment.isLunar ? ColorCatalog.ColorIndex.LunarItem
                    : equipment.isBoss ? ColorCatalog.ColorIndex.BossItem : equipment.colorIndex;
                defs.Add(new PickupDef
                {
                    pickupIndex = index,
                    internalName = "EquipmentIndex." + equipment.name,
                    nameToken = equipment.nameToken,
                    equipmentIndex = equipment.equipmentIndex,
                    isLunar = equipment.isLunar,
                    isBoss = equipment.isBoss,
                    baseColor = ColorCatalog.GetColor(color),
                    darkColor = ColorCatalog.GetColor(color),
                    iconSprite = equipment.pickupIconSprite,
                    iconTexture = equipment.pickupIconTexture ? equipment.pickupIconTexture : equipment.pickupIconSprite ? equipment.pickupIconSprite.texture : null,
                    iconSpriteReference = equipment.pickupIconSpriteReference,
                    displayPrefab = equipment.pickupModelPrefab,
                });
                ByEquipment[equipment.equipmentIndex] = index;
            }

            _pickupDefs = defs.ToArray();
            availability.MakeAvailable();
        }
    }
}
