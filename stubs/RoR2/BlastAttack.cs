// Stand-in for the game's area attack: every living body not on the attack's team within the
// radius takes the damage (with falloff by distance) through HealthComponent.TakeDamage.
using UnityEngine;

namespace RoR2
{
    public class BlastAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float baseDamage;
        public float baseForce;
        public bool crit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public AttackerFiltering attackerFiltering = AttackerFiltering.Default;

        /// <summary>
        /// The game's BlastAttack.FalloffModel also has SweetSpot; this stub offers only None and
        /// Linear.
        /// </summary>
        public enum FalloffModel
        {
            None,
            Linear,
        }

        public struct Result
        {
            public int hitCount;
        }

        public Result Fire()
        {
            var result = new Result();
            CharacterBody attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            // Every registered body is tested as a sphere of its own radius, with nothing in the
            // way; the game instead gathers hurt boxes with a physics overlap of the blast radius.
            foreach (CharacterBody body in CombatTargets.Enemies(TeamIndex.None))
            {
                TeamIndex bodyTeam = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
                bool self = attackerBody && body == attackerBody;
                if (self ? attackerFiltering != AttackerFiltering.AlwaysHit : teamIndex != TeamIndex.None && bodyTeam == teamIndex)
                {
                    continue;
                }

                Vector3 toBody = body.corePosition - position;
                float distance = Mathf.Max(0f, toBody.magnitude - body.radius);
                if (distance > radius)
                {
                    continue;
                }

                float falloff = falloffModel == FalloffModel.Linear && radius > 0f ? 1f - Mathf.Clamp01(distance / radius) : 1f;
                var damageInfo = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage * falloff,
                    crit = crit,
                    procCoefficient = procCoefficient,
                    procChainMask = procChainMask,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex,
                    position = body.corePosition,
                    force = toBody.normalized * (baseForce * falloff),
                    inflictedHurtbox = body.mainHurtBox,
                };
                CombatTargets.Strike(damageInfo, body.healthComponent);
                result.hitCount++;
            }

            return result;
        }
    }
}
