// Stand-in for the game's missile helper: fires a homing missile projectile at a victim.
using RoR2.Projectile;
using UnityEngine;

namespace RoR2
{
    public static class MissileUtils
    {
        public static void FireMissile(Vector3 position, CharacterBody attackerBody, ProcChainMask procChainMask, GameObject victim, float missileDamage, bool isCrit, GameObject projectilePrefab, DamageColorIndex damageColorIndex, bool addMissileProc)
        {
            if (addMissileProc)
            {
                procChainMask.AddProc(ProcType.Missile);
            }

            // Always fires one missile; in the game, an attacker holding Pocket I.C.B.M. gets
            // extra missiles from this call.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab,
                position = position,
                rotation = Quaternion.LookRotation(Vector3.up),
                owner = attackerBody ? attackerBody.gameObject : null,
                target = victim,
                damage = missileDamage,
                crit = isCrit,
                procChainMask = procChainMask,
                damageColorIndex = damageColorIndex,
            });
        }
    }
}
