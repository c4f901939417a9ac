// Stand-in for the game's health component: the health, shield and barrier pools of a body. Damage
// takes barrier, then shield, then health, raises the server damage event and, at 0 health, the
// death events; healing, barrier, regeneration, shield recharge and barrier decay run plainly.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class HealthComponent : NetworkBehaviour
    {
        /// <summary>Seconds without damage before shield starts to recharge.</summary>
        private const float ShieldRechargeDelay = 7f;

        /// <summary>Seconds a dead body stays in the world before it is removed.</summary>
        private const float CorpseTime = 2f;

        public float health;
        public float shield;
        public float barrier;

        /// <summary>While set, damage is ignored.</summary>
        public bool godMode;

        private float _sinceLastHit = float.PositiveInfinity;
        private bool _deathHandled;

        public CharacterBody body => GetComponent<CharacterBody>();

        /// <summary>
        /// These setters only assign in this stub; UNet's generated sync var setters also mark the
        /// value dirty so that it reaches clients.
        /// </summary>
        public float Networkhealth
        {
            get => health;
            set => health = value;
        }

        public float Networkshield
        {
            get => shield;
            set => shield = value;
        }

        public float Networkbarrier
        {
            get => barrier;
            set => barrier = value;
        }

        public float fullHealth => body ? body.maxHealth : 0f;

        public float fullShield => body ? body.maxShield : 0f;

        public float fullBarrier => body ? body.maxBarrier : 0f;

        public float combinedHealth => health + shield + barrier;

        public bool alive => health > 0f;

        /// <summary>Fills health and shield on a fresh body (called from CharacterBody.Start).</summary>
        internal void FillPools()
        {
            if (health <= 0f && !_deathHandled)
            {
                health = fullHealth;
                shield = fullShield;
            }
        }

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.TakeDamage_Chain(TakeDamageOrig)(this, damageInfo);

        private static void TakeDamageOrig(HealthComponent self, DamageInfo damageInfo)
        {
            // There is no server check in this stub; the game's TakeDamage logs a warning and
            // returns when it is not running on the server.
            if (damageInfo == null || !self.alive || self.godMode || damageInfo.rejected)
            {
                return;
            }

            CharacterBody victimBody = self.body;
            float damage = Mathf.Max(0f, damageInfo.damage);
            if (damageInfo.crit)
            {
                CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
                damage *= attackerBody ? attackerBody.critMultiplier : 2f;
            }

            DamageType flags = damageInfo.damageType.damageType;
            float armor = victimBody ? victimBody.armor : 0f;
            if ((flags & DamageType.BypassArmor) == 0 && armor != 0f)
            {
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }

            float combinedBefore = self.combinedHealth;
            float left = damage;
            float fromBarrier = Mathf.Min(self.barrier, left);
            self.barrier -= fromBarrier;
            left -= fromBarrier;
            float fromShield = Mathf.Min(self.shield, left);
            self.shield -= fromShield;
            left -= fromShield;
            self.health -= left;
            if ((flags & DamageType.NonLethal) != 0 && self.health < 1f)
            {
                self.health = Mathf.Min(1f, combinedBefore);
            }

            self.health = Mathf.Max(0f, self.health);
            self._sinceLastHit = 0f;

            float dealt = combinedBefore - self.combinedHealth;
            var report = new DamageReport(damageInfo, self, dealt, combinedBefore);
            GlobalEventManager.ServerDamageDealt(report);
            if (!self.alive)
            {
                self.Die(report);
            }
        }

        /// <summary>Kills the body outright with a hit as large as all its pools.</summary>
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive)
            {
                return;
            }

            var damageInfo = new DamageInfo
            {
                attacker = killerOverride,
                inflictor = inflictorOverride,
                damage = combinedHealth,
                damageType = damageType | DamageType.BypassArmor | DamageType.BypassBlock | DamageType.BypassOneShotProtection,
                procCoefficient = 0f,
                position = transform.position,
            };
            // Pools are zeroed and Die is called directly in this stub, so TakeDamage hooks and
            // the server damage event never see this hit; the game sends the hit through
            // TakeDamage.
            float combinedBefore = combinedHealth;
            health = 0f;
            shield = 0f;
            barrier = 0f;
            Die(new DamageReport(damageInfo, this, combinedBefore, combinedBefore));
        }

        private void Die(DamageReport report)
        {
            if (_deathHandled)
            {
                return;
            }

            _deathHandled = true;
            GlobalEventManager.instance.OnCharacterDeath(report);
            CharacterBody victimBody = body;
            if (victimBody)
            {
                if (victimBody.master)
                {
                    victimBody.master.OnBodyDeath(victimBody);
                }

                Destroy(victimBody.gameObject, CorpseTime);
            }
        }

        /// <summary>Adds to health up to its maximum; returns how much was healed.</summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) =>
            On.RoR2.HealthComponent.Heal_Chain(HealOrig)(this, amount, procChainMask, nonRegen);

        private static float HealOrig(HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            // There is no server check in this stub, while the game's Heal returns early when it
            // is not running on the server.
            if (!self.alive || amount <= 0f)
            {
                return 0f;
            }

            float before = self.health;
            self.health = Mathf.Min(self.fullHealth, self.health + amount);
            return Mathf.Max(0f, self.health - before);
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) =>
            On.RoR2.HealthComponent.HealFraction_Chain(HealFractionOrig)(this, fraction, procChainMask);

        private static float HealFractionOrig(HealthComponent self, float fraction, ProcChainMask procChainMask)
        {
            return self.Heal(fraction * self.fullHealth, procChainMask, true);
        }

        public void AddBarrier(float value) => On.RoR2.HealthComponent.AddBarrier_Chain(AddBarrierOrig)(this, value);

        private static void AddBarrierOrig(HealthComponent self, float value)
        {
            if (!self.alive)
            {
                return;
            }

            self.barrier = Mathf.Max(0f, Mathf.Min(self.fullBarrier, self.barrier + value));
        }

        /// <summary>Regeneration, shield recharge after a pause in damage, and barrier decay.</summary>
        private void FixedUpdate()
        {
            if (!alive || !NetworkServer.active)
            {
                return;
            }

            float dt = Time.fixedDeltaTime;
            CharacterBody b = body;
            if (b && b.regen > 0f && health < fullHealth)
            {
                health = Mathf.Min(fullHealth, health + b.regen * dt);
            }

            _sinceLastHit += dt;
            if (_sinceLastHit >= ShieldRechargeDelay && shield < fullShield)
            {
                shield = fullShield;
            }

            if (barrier > 0f && b)
            {
                barrier = Mathf.Max(0f, barrier - b.barrierDecayRate * dt);
            }
        }
    }
}

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        public static event hook_TakeDamage TakeDamage;

        internal static orig_TakeDamage TakeDamage_Chain(orig_TakeDamage orig) => HookChain.Build(TakeDamage, orig);

        public delegate float orig_Heal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);

        public delegate float hook_Heal(orig_Heal orig, global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);

        public static event hook_Heal Heal;

        internal static orig_Heal Heal_Chain(orig_Heal orig) => HookChain.Build(Heal, orig);

        public delegate float orig_HealFraction(global::RoR2.HealthComponent self, float fraction, global::RoR2.ProcChainMask procChainMask);

        public delegate float hook_HealFraction(orig_HealFraction orig, global::RoR2.HealthComponent self, float fraction, global::RoR2.ProcChainMask procChainMask);

        public static event hook_HealFraction HealFraction;

        internal static orig_HealFraction HealFraction_Chain(orig_HealFraction orig) => HookChain.Build(HealFraction, orig);

        public delegate void orig_AddBarrier(global::RoR2.HealthComponent self, float value);

        public delegate void hook_AddBarrier(orig_AddBarrier orig, global::RoR2.HealthComponent self, float value);

        public static event hook_AddBarrier AddBarrier;

        internal static orig_AddBarrier AddBarrier_Chain(orig_AddBarrier orig) => HookChain.Build(AddBarrier, orig);
    }
}
