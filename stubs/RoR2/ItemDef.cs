// Stand-in for the game's item definition and its index, tier and tag enums: plain data the host fills in.
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1,
    }

    // 10-13 are left to the numbered tiers the plug-in casts: 10 FoodTier (Meal), 11 RepositoryTier
    // (Hallowed), 12 NTormat (N'Tormat page), 13 unnamed (Hex).
    public enum ItemTier
    {
        Tier1 = 0,
        Tier2 = 1,
        Tier3 = 2,
        Lunar = 3,
        Boss = 4,
        NoTier = 5,
        VoidTier1 = 6,
        VoidTier2 = 7,
        VoidTier3 = 8,
        VoidBoss = 9,
        FoodTier = 10,
        RepositoryTier = 11,
        NTormat = 12,
        AssignedAtRuntime = 14,
    }

    public enum ItemTag
    {
        Any = 0,
        Damage = 1,
        Healing = 2,
        Utility = 3,
        OnKillEffect = 4,
        EquipmentRelated = 5,
        SprintRelated = 6,
        AIBlacklist = 7,
        BrotherBlacklist = 8,
        Scrap = 9,
        PriorityScrap = 10,
        CannotSteal = 11,
        CannotCopy = 12,
        CannotDuplicate = 13,
        LowHealth = 14,
        WorldUnique = 15,
        HoldoutZoneRelated = 16,
        InteractableRelated = 17,
        OnStageBeginEffect = 18,
    }

    public class ItemDef : ScriptableObject
    {
        public ItemTier tier = ItemTier.NoTier;
        public string nameToken = "";
        public string pickupToken = "";
        public string descriptionToken = "";
        public string loreToken = "";
        public bool hidden;
        public bool canRemove = true;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public Sprite pickupIconSprite;
        public Texture pickupIconTexture;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
        public GameObject pickupModelPrefab;

        /// <summary>Set by ItemCatalog when the host registers its defs.</summary>
        public ItemIndex itemIndex { get; set; } = ItemIndex.None;

        public bool ContainsTag(ItemTag tag) => tag == ItemTag.Any || Array.IndexOf(tags, tag) >= 0;
    }
}
