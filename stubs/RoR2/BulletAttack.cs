// Stand-in for the game's hitscan attack: each bullet is a ray from origin along the aim (turned
// by a random spread between minSpread and maxSpread degrees); the nearest living body not on
// the owner's team whose radius the ray passes within takes the damage.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class BulletAttack
    {
        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector = Vector3.forward;
        public float minSpread;
        public float maxSpread;
        public uint bulletCount = 1;
        /// <summary>
        /// The game's BulletAttack has a falloff model that can lower damage with distance; this
        /// stub has none, so every hit deals the full damage.
        /// </summary>
        public float maxDistance = 200f;
        public float radius;
        public float damage;
        public float force;
        public bool isCrit;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;

        /// <summary>What one firing did: the bodies its bullets hit, one entry per hit.</summary>
        public class FireArgs
        {
            public readonly List<CharacterBody> hitBodies = new List<CharacterBody>();
        }

        public void Fire() => On.RoR2.BulletAttack.Fire_Chain(FireOrig)(this);

        private static void FireOrig(BulletAttack self)
        {
            self.Fire(new FireArgs());
        }

        public void Fire(FireArgs fireArgs) => On.RoR2.BulletAttack.Fire_FireArgs_Chain(FireArgsOrig)(this, fireArgs);

        private static void FireArgsOrig(BulletAttack self, FireArgs fireArgs)
        {
            TeamIndex team = CombatTargets.TeamOf(self.owner);
            CharacterBody ownerBody = self.owner ? self.owner.GetComponent<CharacterBody>() : null;
            for (uint i = 0; i < self.bulletCount; i++)
            {
                Vector3 direction = self.Spread(self.aimVector.normalized);
                CharacterBody hit = null;
                float hitAlong = float.MaxValue;
                // Bodies are treated as spheres of their radius and tested one by one, so walls
                // and other colliders never stop a bullet here, unlike the game's physics casts.
                foreach (CharacterBody body in CombatTargets.Enemies(team))
                {
                    if (body == ownerBody)
                    {
                        continue;
                    }

                    Vector3 toBody = body.corePosition - self.origin;
                    float along = Vector3.Dot(toBody, direction);
                    if (along < 0f || along > self.maxDistance + body.radius)
                    {
                        continue;
                    }

                    float offRay = (toBody - direction * along).magnitude;
                    if (offRay <= self.radius + body.radius && along < hitAlong)
                    {
                        hit = body;
                        hitAlong = along;
                    }
                }

                if (!hit)
                {
                    continue;
                }

                var damageInfo = new DamageInfo
                {
                    attacker = self.owner,
                    inflictor = self.weapon ? self.weapon : self.owner,
                    damage = self.damage,
                    crit = self.isCrit,
                    procCoefficient = self.procCoefficient,
                    procChainMask = self.procChainMask,
                    damageType = self.damageType,
                    damageColorIndex = self.damageColorIndex,
                    position = self.origin + direction * hitAlong,
                    force = direction * self.force,
                    inflictedHurtbox = hit.mainHurtBox,
                };
                fireArgs?.hitBodies.Add(hit);
                CombatTargets.Strike(damageInfo, hit.healthComponent);
            }
        }

        private Vector3 Spread(Vector3 direction)
        {
            float angle = Random.Range(Mathf.Min(minSpread, maxSpread), maxSpread);
            if (angle <= 0f || direction.sqrMagnitude == 0f)
            {
                return direction.sqrMagnitude == 0f ? Vector3.forward : direction;
            }

            Vector3 side = Vector3.Cross(direction, Mathf.Abs(direction.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
            side = Quaternion.AngleAxis(Random.Range(0f, 360f), direction) * side;
            return (Quaternion.AngleAxis(angle, side) * direction).normalized;
        }
    }
}

namespace On.RoR2
{
    public static class BulletAttack
    {
        public delegate void orig_Fire(global::RoR2.BulletAttack self);

        public delegate void hook_Fire(orig_Fire orig, global::RoR2.BulletAttack self);

        public static event hook_Fire Fire;

        internal static orig_Fire Fire_Chain(orig_Fire orig) => HookChain.Build(Fire, orig);

        public delegate void orig_Fire_FireArgs(global::RoR2.BulletAttack self, global::RoR2.BulletAttack.FireArgs fireArgs);

        public delegate void hook_Fire_FireArgs(orig_Fire_FireArgs orig, global::RoR2.BulletAttack self, global::RoR2.BulletAttack.FireArgs fireArgs);

        public static event hook_Fire_FireArgs Fire_FireArgs;

        internal static orig_Fire_FireArgs Fire_FireArgs_Chain(orig_Fire_FireArgs orig) => HookChain.Build(Fire_FireArgs, orig);
    }
}
