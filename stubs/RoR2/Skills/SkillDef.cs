// Stand-in for the game's skill definition: the state a skill enters, its stock and recharge.
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillNameToken = "";
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;

        /// <summary>Set by SkillCatalog when the host registers its defs.</summary>
        public int skillIndex { get; set; } = -1;
    }
}
