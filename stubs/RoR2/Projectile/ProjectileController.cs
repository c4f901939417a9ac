// Stand-in for the game's projectile controller: who fired it, its proc chain, and a plain flight:
// each fixed step it moves speed x step toward its target (or straight ahead), and the first
// living body not on the owner's team it comes within reach of takes its ProjectileDamage; it
// is gone on impact or when its lifetime runs out.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public GameObject target;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public float speed = 60f;
        public float lifetime = 10f;

        /// <summary>Extra reach, added to the body radius, at which the projectile hits.</summary>
        public float radius = 0.5f;

        private float _age;

        private void Start() => On.RoR2.Projectile.ProjectileController.Start_Chain(StartOrig)(this);

        private static void StartOrig(ProjectileController self)
        {
            self._age = 0f;
        }

        /// <summary>
        /// This stub moves the projectile itself each fixed step, steering toward the target; in
        /// the game, ProjectileController does no moving, which is left to other projectile
        /// components.
        /// </summary>
        private void FixedUpdate()
        {
            float step = speed * Time.fixedDeltaTime;
            Vector3 position = transform.position;
            Vector3 direction = transform.rotation * Vector3.forward;
            if (target)
            {
                CharacterBody targetBody = target.GetComponent<CharacterBody>();
                Vector3 aim = (targetBody ? targetBody.corePosition : target.transform.position) - position;
                if (aim.sqrMagnitude > 0f)
                {
                    direction = aim.normalized;
                }
            }

            transform.position = position + direction * step;
            if (TryImpact())
            {
                return;
            }

            _age += Time.fixedDeltaTime;
            if (_age >= lifetime)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// This stub finds a hit by distance from each enemy body's core position and deals the
        /// damage here. In the game, impacts come from Unity physics collisions, and separate
        /// projectile components handle them.
        /// </summary>
        private bool TryImpact()
        {
            Vector3 position = transform.position;
            CharacterBody ownerBody = owner ? owner.GetComponent<CharacterBody>() : null;
            foreach (CharacterBody body in CombatTargets.Enemies(CombatTargets.TeamOf(owner)))
            {
                if (body == ownerBody || Vector3.Distance(position, body.corePosition) > body.radius + radius)
                {
                    continue;
                }

                ProjectileDamage projectileDamage = GetComponent<ProjectileDamage>();
                var damageInfo = new DamageInfo
                {
                    attacker = owner,
                    inflictor = gameObject,
                    damage = projectileDamage ? projectileDamage.damage : 0f,
                    crit = projectileDamage && projectileDamage.crit,
                    procCoefficient = procCoefficient,
                    procChainMask = procChainMask,
                    damageType = projectileDamage ? projectileDamage.damageType : default(DamageTypeCombo),
                    damageColorIndex = projectileDamage ? projectileDamage.damageColorIndex : DamageColorIndex.Default,
                    position = position,
                    force = (transform.rotation * Vector3.forward) * (projectileDamage ? projectileDamage.force : 0f),
                    inflictedHurtbox = body.mainHurtBox,
                };
                CombatTargets.Strike(damageInfo, body.healthComponent);
                Destroy(gameObject);
                return true;
            }

            return false;
        }
    }
}

namespace On.RoR2.Projectile
{
    public static class ProjectileController
    {
        public delegate void orig_Start(global::RoR2.Projectile.ProjectileController self);

        public delegate void hook_Start(orig_Start orig, global::RoR2.Projectile.ProjectileController self);

        public static event hook_Start Start;

        internal static orig_Start Start_Chain(orig_Start orig) => global::On.HookChain.Build(Start, orig);
    }
}
