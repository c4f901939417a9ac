// Stand-in for the game's description of a projectile to fire.
using UnityEngine;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public float damage;
        public float force;
        public bool crit;
        public ProcChainMask procChainMask;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;

        /// <summary>Flight speed to use instead of the prefab's; 0 or less keeps the prefab's.</summary>
        public float speedOverride;
    }
}
