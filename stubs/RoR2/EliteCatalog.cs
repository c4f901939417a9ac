// Stand-in for the game's elite catalog: the elite defs the host sets, each tied to the equipment
// (aspect) that makes its holder that elite.
using System;
using UnityEngine;

namespace RoR2
{
    public enum EliteIndex
    {
        None = -1,
    }

    public class EliteDef : ScriptableObject
    {
        public EquipmentDef eliteEquipmentDef;
        /// <summary>Set by EliteCatalog when the host registers its defs.</summary>
        public EliteIndex eliteIndex { get; set; } = EliteIndex.None;
    }

    public static class EliteCatalog
    {
        private static EliteDef[] _eliteDefs = Array.Empty<EliteDef>();

        /// <summary>The elite whose aspect is this equipment, or null.</summary>
        public static EliteDef GetEliteDefFromEquipmentIndex(EquipmentIndex equipmentIndex)
        {
            if (equipmentIndex == EquipmentIndex.None)
            {
                return null;
            }

            foreach (EliteDef def in _eliteDefs)
            {
                if (def && def.eliteEquipmentDef && def.eliteEquipmentDef.equipmentIndex == equipmentIndex)
                {
                    return def;
                }
            }

            return null;
        }

        /// <summary>The game fills the catalog from its content; the host side does it here.</summary>
        public static void SetEliteDefs(EliteDef[] newEliteDefs)
        {
            _eliteDefs = newEliteDefs ?? Array.Empty<EliteDef>();
            for (int i = 0; i < _eliteDefs.Length; i++)
            {
                _eliteDefs[i].eliteIndex = (EliteIndex)i;
            }
        }
    }
}
