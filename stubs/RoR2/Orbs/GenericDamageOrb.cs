// Stand-in for the game's damaging orb: flies to its target at a speed and on arrival hits the
// target's health component with its damage, then runs the on-hit step.
using UnityEngine;

namespace RoR2.Orbs
{
    public class GenericDamageOrb : Orb
    {
        public float damageValue;
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public float speed = 60f;

        public override void Begin()
        {
            duration = TravelTime();
        }

        /// <summary>Seconds to cover the distance to the target at speed.</summary>
        protected float TravelTime() => speed > 0f ? distanceToTarget / speed : 0f;

        public override void OnArrival()
        {
            Strike(target);
        }

        /// <summary>Hits hurtBox's health component with this orb's damage.</summary>
        protected void Strike(HurtBox hurtBox)
        {
            HealthComponent victim = hurtBox ? hurtBox.healthComponent : null;
            if (!victim)
            {
                return;
            }

            var damageInfo = new DamageInfo
            {
                attacker = attacker,
                inflictor = inflictor,
                damage = damageValue,
                crit = isCrit,
                procCoefficient = procCoefficient,
                procChainMask = procChainMask,
                damageType = damageType,
                damageColorIndex = damageColorIndex,
                position = CombatTargets.PositionOf(hurtBox),
                inflictedHurtbox = hurtBox,
            };
            CombatTargets.Strike(damageInfo, victim);
        }
    }
}
