// Stand-in for the game's equipment catalog: holds the equipment defs the host sets and numbers them.
using System;

namespace RoR2
{
    public static class EquipmentCatalog
    {
        private static EquipmentDef[] _equipmentDefs = Array.Empty<EquipmentDef>();

        public static ResourceAvailability availability = new ResourceAvailability();

        public static int equipmentCount => _equipmentDefs.Length;

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex)
        {
            int i = (int)equipmentIndex;
            return i >= 0 && i < _equipmentDefs.Length ? _equipmentDefs[i] : null;
        }

        /// <summary>The game's catalog setter: numbers the defs, rebuilds the pickups and marks the catalog available.</summary>
        public static void SetEquipmentDefs(EquipmentDef[] newEquipmentDefs)
        {
            _equipmentDefs = newEquipmentDefs ?? Array.Empty<EquipmentDef>();
            for (int i = 0; i < _equipmentDefs.Length; i++)
            {
                _equipmentDefs[i].equipmentIndex = (EquipmentIndex)i;
            }

            PickupCatalog.Rebuild();
            availability.MakeAvailable();
        }
    }
}
