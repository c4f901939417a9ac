// Stand-in for the game's projectile spawner: keeps every FireProjectileInfo it is asked to fire
// and, when the prefab is there, spawns it with its controller and damage set from the info.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileManager : MonoBehaviour
    {
        private static ProjectileManager _instance;

        private readonly List<FireProjectileInfo> _fired = new List<FireProjectileInfo>();

        /// <summary>The game keeps one manager for the whole session; it is made on first use.</summary>
        public static ProjectileManager instance
        {
            get
            {
                if (!_instance)
                {
                    _instance = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
                }

                return _instance;
            }
        }

        private void Awake()
        {
            if (!_instance)
            {
                _instance = this;
            }
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        public void FireProjectile(FireProjectileInfo fireProjectileInfo) =>
            On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo_Chain(FireProjectileOrig)(this, fireProjectileInfo);

        private static void FireProjectileOrig(ProjectileManager self, FireProjectileInfo fireProjectileInfo)
        {
            self._fired.Add(fireProjectileInfo);
            if (!fireProjectileInfo.projectilePrefab)
            {
                return;
            }

            // Spawned only as a local object in this stub, where the game spawns projectiles over
            // the network.
            GameObject projectile = Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (!controller)
            {
                controller = projectile.AddComponent<ProjectileController>();
            }

            controller.owner = fireProjectileInfo.owner;
            controller.target = fireProjectileInfo.target;
            controller.procChainMask = fireProjectileInfo.procChainMask;
            if (fireProjectileInfo.speedOverride > 0f)
            {
                controller.speed = fireProjectileInfo.speedOverride;
            }

            ProjectileDamage damage = projectile.GetComponent<ProjectileDamage>();
            if (!damage)
            {
                damage = projectile.AddComponent<ProjectileDamage>();
            }

            damage.damage = fireProjectileInfo.damage;
            damage.force = fireProjectileInfo.force;
            damage.crit = fireProjectileInfo.crit;
            damage.damageColorIndex = fireProjectileInfo.damageColorIndex;
            damage.damageType = fireProjectileInfo.damageType;
        }
    }
}

namespace On.RoR2.Projectile
{
    public static class ProjectileManager
    {
        public delegate void orig_FireProjectile_FireProjectileInfo(global::RoR2.Projectile.ProjectileManager self, global::RoR2.Projectile.FireProjectileInfo fireProjectileInfo);

        public delegate void hook_FireProjectile_FireProjectileInfo(orig_FireProjectile_FireProjectileInfo orig, global::RoR2.Projectile.ProjectileManager self, global::RoR2.Projectile.FireProjectileInfo fireProjectileInfo);

        public static event hook_FireProjectile_FireProjectileInfo FireProjectile_FireProjectileInfo;

        internal static orig_FireProjectile_FireProjectileInfo FireProjectile_FireProjectileInfo_Chain(orig_FireProjectile_FireProjectileInfo orig) => global::On.HookChain.Build(FireProjectile_FireProjectileInfo, orig);
    }
}
