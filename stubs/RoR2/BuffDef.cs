// Stand-in for the game's buff definition (and its BuffIndex): the flags and looks of one buff kind,
// numbered by BuffCatalog.
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex
    {
        None = -1,
    }

    public class BuffDef : ScriptableObject
    {
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public bool isCooldown;

        /// <summary>True for the buff a damage-over-time effect shows as.</summary>
        public bool isDOT;

        /// <summary>True for an elite aspect buff; a body holding one counts as elite (set by the host side).</summary>
        public bool isElite;

        /// <summary>Given by BuffCatalog.SetBuffDefs.</summary>
        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
    }
}
