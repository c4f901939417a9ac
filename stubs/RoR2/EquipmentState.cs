// Stand-in for the game's equipment slot contents (EquipmentState) and slot address (EquipmentLocation).
namespace RoR2
{
    /// <summary>
    /// The game's equipment state also holds a charge finish time; this one does not.
    /// </summary>
    public struct EquipmentState
    {
        public static readonly EquipmentState empty = new EquipmentState(EquipmentIndex.None, 0);

        public EquipmentIndex equipmentIndex;
        public byte charges;

        public EquipmentState(EquipmentIndex equipmentIndex, byte charges)
        {
            this.equipmentIndex = equipmentIndex;
            this.charges = charges;
        }

        public EquipmentDef equipmentDef => EquipmentCatalog.GetEquipmentDef(equipmentIndex);
    }

    public struct EquipmentLocation
    {
        public static readonly EquipmentLocation zero = new EquipmentLocation(0, 0);

        public uint slot;
        public uint set;

        public EquipmentLocation(uint slot, uint set)
        {
            this.slot = slot;
            this.set = set;
        }
    }
}
