// Stand-in for the game's projectile damage data: what the projectile deals when it hits.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }
}
