// Stand-in for the game's equipment definition and index: plain data the host fills in.
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum EquipmentIndex
    {
        None = -1,
    }

    public class EquipmentDef : ScriptableObject
    {
        public string nameToken = "";
        public string pickupToken = "";
        public string descriptionToken = "";
        public string loreToken = "";
        public float cooldown = 30f;
        public bool isLunar;
        public bool isBoss;
        public bool canDrop = true;
        public bool appearsInSinglePlayer = true;
        public bool appearsInMultiPlayer = true;
        public bool enigmaCompatible = true;
        public Sprite pickupIconSprite;
        public Texture pickupIconTexture;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
        public GameObject pickupModelPrefab;
        public ColorCatalog.ColorIndex colorIndex = ColorCatalog.ColorIndex.Equipment;

        /// <summary>Set by EquipmentCatalog when the host registers its defs.</summary>
        public EquipmentIndex equipmentIndex { get; set; } = EquipmentIndex.None;
    }
}
