// Stand-in for the game's description of one hit: who dealt it, how much, and how it behaves.
using UnityEngine;

namespace RoR2
{
    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public HurtBox inflictedHurtbox;
        public float damage;
        public bool crit;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        /// <summary>The damage-over-time kind this hit is a tick of, None for a direct hit.</summary>
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }
}
