/*
 * Links the health of every living, player-controlled body on the player team, on the server only,
 * so a change to one player's fraction of health, shield and barrier is copied to the others. The
 * damage, heal and barrier hooks read that fraction before and after the original call.
 * ShareChange scales the change by the Conjoinment level, and MatchFraction pushes the result onto
 * every other linked body through ApplyFraction. A max-pool change seen in RecalculateStats is
 * shared unscaled, and a player's death kills every other linked player. The _syncing and
 * _killingAll flags stop these writes from re-entering the hooks.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia
{
    internal static class ConjoinmentArtifact
    {
        /// <summary>
        /// Used for every write the link makes, so armor, blocking and one-shot protection do not
        /// alter the amount that lands.
        /// </summary>
        private static readonly DamageType LinkedDamageBypass = DamageType.BypassArmor | DamageType.BypassBlock | DamageType.BypassOneShotProtection;

        /// <summary>
        /// Set while MatchFraction or KillAllLinked write to other bodies; every hook checks it so
        /// those writes are not shared again.
        /// </summary>
        private static bool _syncing;
        /// <summary>
        /// Set during KillAllLinked so the deaths it causes do not start another round of kills.
        /// </summary>
        private static bool _killingAll;
        /// <summary>
        /// Last max pool recorded for each linked body; OnRecalculateStats uses it to ignore
        /// recalculations that leave the pool unchanged. Cleared only in Unhooks.
        /// </summary>
        private static readonly Dictionary<HealthComponent, float> LastMaxPool = new Dictionary<HealthComponent, float>();

        public static void Hooks()
        {
            On.RoR2.HealthComponent.TakeDamage += OnTakeDamage;
            On.RoR2.HealthComponent.Heal += OnHeal;
            On.RoR2.HealthComponent.AddBarrier += OnAddBarrier;
            On.RoR2.CharacterBody.RecalculateStats += OnRecalculateStats;
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeath;
        }

        public static void Unhooks()
        {
            On.RoR2.HealthComponent.TakeDamage -= OnTakeDamage;
            On.RoR2.HealthComponent.Heal -= OnHeal;
            On.RoR2.HealthComponent.AddBarrier -= OnAddBarrier;
            On.RoR2.CharacterBody.RecalculateStats -= OnRecalculateStats;
            GlobalEventManager.onCharacterDeathServer -= OnCharacterDeath;
            LastMaxPool.Clear();
        }

        private static void OnTakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Conjoinment);
            // Tracking is decided before orig because IsLinkedPlayer requires the body to be
            // alive, and a lethal hit would otherwise go unseen afterwards.
            bool tracking = !_syncing && !_killingAll && level > 0 && NetworkServer.active && IsLinkedPlayer(self);
            float before = tracking ? GetCombinedFraction(self) : 0f;

            orig(self, damageInfo);

            if (!tracking || !self)
                return;

            // A death from this hit kills the other linked players instead of syncing fractions.
            if (!self.alive)
            {
                KillAllLinked(self);
                return;
            }

            ShareChange(self, before, level);
        }

        private static float OnHeal(On.RoR2.HealthComponent.orig_Heal orig, HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Conjoinment);
            bool tracking = !_syncing && !_killingAll && level > 0 && NetworkServer.active && IsLinkedPlayer(self);
            float before = tracking ? GetCombinedFraction(self) : 0f;

            float healed = orig(self, amount, procChainMask, nonRegen);

            // Healing that restored nothing, such as on a full body, is not shared; orig's healed
            // amount is returned unchanged either way.
            if (!tracking || healed <= 0f || !self || !self.alive)
                return healed;

            ShareChange(self, before, level);
            return healed;
        }

        private static void OnAddBarrier(On.RoR2.HealthComponent.orig_AddBarrier orig, HealthComponent self, float value)
        {
            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Conjoinment);
            bool tracking = !_syncing && !_killingAll && level > 0 && NetworkServer.active && IsLinkedPlayer(self);
            float before = tracking ? GetCombinedFraction(self) : 0f;

            orig(self, value);

            // Non-positive barrier amounts are not shared.
            if (!tracking || value <= 0f || !self || !self.alive)
                return;

            ShareChange(self, before, level);
        }

        private static void OnRecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            orig(self);
            if (_syncing || _killingAll || !NetworkServer.active || !self)
                return;
            if (ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Conjoinment) <= 0)
                return;

            HealthComponent hc = self.healthComponent;
            if (!IsLinkedPlayer(hc))
                return;

            float maxPool = GetCurrentMaxPool(hc);
            // Recalculations that move the max pool by less than 0.01 are ignored; a body with no
            // cached value always syncs once.
            if (LastMaxPool.TryGetValue(hc, out float previous) && Mathf.Abs(previous - maxPool) < 0.01f)
                return;

            LastMaxPool[hc] = maxPool;
            // Passing the current fraction as the before value with level 1 gives a zero delta, so
            // the others receive the source's fraction as it is, without amplification.
            ShareChange(hc, GetCombinedFraction(hc), 1);
        }

        private static void OnCharacterDeath(DamageReport report)
        {
            if (_syncing || _killingAll || !NetworkServer.active || report == null)
                return;
            if (ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Conjoinment) <= 0)
                return;

            CharacterBody victimBody = report.victimBody;
            if (!victimBody || !victimBody.healthComponent || !victimBody.healthComponent.body || !victimBody.healthComponent.body.master)
                return;
            if (!victimBody.master.playerCharacterMasterController)
                return;

            // Only deaths on the player team spread to the others.
            if (!victimBody.teamComponent || victimBody.teamComponent.teamIndex != TeamIndex.Player)
                return;

            KillAllLinked(victimBody.healthComponent);
        }
        
        /// <summary>
        /// Worked example: at level 2, a hit moving the source from 0.8 to 0.6 gives delta -0.2 and
        /// a target of 0.6 + (-0.2 × 1) = 0.4 for the others, while the source keeps 0.6. At level
        /// 1 the others get exactly the source's new fraction. A negative target is clamped to 0,
        /// which ApplyFraction turns into a kill.
        /// </summary>
        private static void ShareChange(HealthComponent source, float beforeFraction, int level)
        {
            float after = GetCombinedFraction(source);
            float delta = after - beforeFraction;

            // With no measurable change at level 1 or below, the others are still re-matched to
            // the source's current fraction.
            if (Mathf.Abs(delta) < 0.0001f && level <= 1)
            {
                MatchFraction(source, after);
                return;
            }

            float target = after + delta * (level - 1);
            if (target < 0f)
                target = 0f;

            MatchFraction(source, target);
        }

        private static void MatchFraction(HealthComponent source, float fraction)
        {
            List<HealthComponent> linked = GetLinkedHealthComponents();
            // The source is in the list but skipped, so at least one other linked body is needed.
            if (linked.Count <= 1)
                return;

            // The cache is refreshed for the source and for each body written, so a later
            // RecalculateStats with the same max pool does not sync again.
            LastMaxPool[source] = GetCurrentMaxPool(source);
            // _syncing stays true across all writes, and the finally clears it even if a write
            // throws.
            _syncing = true;
            try
            {
                foreach (HealthComponent hc in linked)
                {
                    if (hc == source)
                        continue;
                    ApplyFraction(hc, fraction);
                    LastMaxPool[hc] = GetCurrentMaxPool(hc);
                }
            }
            finally
            {
                _syncing = false;
            }
        }
        
        private static void ApplyFraction(HealthComponent hc, float fraction)
        {
            if (fraction < 0f)
                fraction = 0f;

            float maxHealth = hc.body ? hc.body.maxHealth : hc.fullHealth;
            float maxShield = hc.body ? hc.body.maxShield : hc.fullShield;
            float maxPool = Mathf.Max(0f, maxHealth + maxShield);
            if (maxPool <= 0f)
                return;

            // A zero target kills the body rather than leaving it alive at zero health.
            float targetPool = maxPool * fraction;
            if (targetPool <= 0f || fraction <= 0f)
            {
                KillLinked(hc);
                return;
            }

            float currentPool = GetCurrentCombinedPool(hc);
            // Lowering goes through TakeDamage with the bypass flags. Raising, and the final
            // split, go through the network setters, so clients see them.
            if (currentPool > targetPool + 0.01f)
            {
                // This damage re-enters OnTakeDamage, but _syncing stops it from being shared
                // again; it carries no attacker and a zero proc coefficient.
                hc.TakeDamage(new DamageInfo
                {
                    damage = currentPool - targetPool,
                    damageType = LinkedDamageBypass,
                    procCoefficient = 0f,
                    position = hc.body ? hc.body.corePosition : Vector3.zero,
                    force = Vector3.zero,
                    crit = false,
                    attacker = null,
                    inflictor = null,
                    rejected = false
                });

                if (!hc.alive)
                    return;
            }

            // The target fills health first, then shield, and any remainder becomes barrier.
            // Fractions above 1 are possible because barrier counts toward the current pool but
            // not the max. Example: max health 100, max shield 50 and fraction 1.2 give a target
            // of 180, split into 100 health, 50 shield and 30 barrier.
            float remaining = targetPool;
            float newHealth = Mathf.Min(maxHealth, Mathf.Max(0f, remaining));
            remaining -= newHealth;
            float newShield = Mathf.Min(maxShield, Mathf.Max(0f, remaining));
            remaining -= newShield;
            float newBarrier = Mathf.Max(0f, remaining);

            hc.Networkhealth = newHealth;
            hc.Networkshield = newShield;
            hc.Networkbarrier = newBarrier;
        }
        
        private static void KillLinked(HealthComponent hc)
        {
            if (!hc || !hc.alive)
                return;
            // Uses the same bypass flags; missing or already dead bodies are left alone.
            hc.Suicide(null, null, LinkedDamageBypass);
        }

        /// <summary>
        /// Kills every other living linked player once. The _killingAll guard makes nested calls
        /// return at once, and _syncing keeps the resulting damage and deaths from being shared.
        /// The dying source itself is skipped.
        /// </summary>
        private static void KillAllLinked(HealthComponent sourceOfDeath)
        {
            if (_killingAll)
                return;

            _killingAll = true;
            _syncing = true;
            try
            {
                foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
                {
                    if (!pcmc || !pcmc.master || !pcmc.master.hasBody)
                        continue;

                    CharacterBody body = pcmc.master.GetBody();
                    if (!body || !body.healthComponent || !body.healthComponent.alive)
                        continue;

                    if (sourceOfDeath && body.healthComponent == sourceOfDeath)
                        continue;
                    if (!IsLinkedPlayer(body.healthComponent))
                        continue;

                    KillLinked(body.healthComponent);
                }
            }
            finally
            {
                _syncing = false;
                _killingAll = false;
            }
        }
        
        /// <summary>
        /// Linked means alive, owned by a player-controlled master and on the player team, so dead
        /// bodies drop out of every sync.
        /// </summary>
        private static bool IsLinkedPlayer(HealthComponent hc)
        {
            if (!hc || !hc.alive || !hc.body || !hc.body.master)
                return false;
            if (!hc.body.master.playerCharacterMasterController)
                return false;
            return hc.body.teamComponent && hc.body.teamComponent.teamIndex == TeamIndex.Player;
        }

        private static List<HealthComponent> GetLinkedHealthComponents()
        {
            // Built fresh on each call from the player controller instances.
            List<HealthComponent> result = new List<HealthComponent>();
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                if (!pcmc || !pcmc.master || !pcmc.master.hasBody)
                    continue;
                CharacterBody body = pcmc.master.GetBody();
                if (!body || !IsLinkedPlayer(body.healthComponent))
                    continue;
                result.Add(body.healthComponent);
            }
            return result;
        }

        private static float GetCurrentMaxPool(HealthComponent hc)
        {
            if (!hc)
                return 0f;
            if (hc.body)
                return Mathf.Max(0f, hc.body.maxHealth + hc.body.maxShield);
            return Mathf.Max(0f, hc.fullHealth + hc.fullShield);
        }

        private static float GetCurrentCombinedPool(HealthComponent hc)
        {
            if (!hc)
                return 0f;
            return Mathf.Max(0f, hc.health + hc.shield + hc.barrier);
        }

        /// <summary>
        /// Returns 0 for a zero max pool, and can exceed 1 when barrier is present.
        /// </summary>
        private static float GetCombinedFraction(HealthComponent hc)
        {
            float maxPool = GetCurrentMaxPool(hc);
            if (maxPool <= 0f)
                return 0f;
            return Mathf.Max(0f, GetCurrentCombinedPool(hc) / maxPool);
        }
    }
}
