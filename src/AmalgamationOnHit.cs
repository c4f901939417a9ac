/*
 * Adds extra on-hit effects, on the server only, for attackers that have a stat bank. It hooks the
 * game's hit handler and runs the original first. It then resolves a profile of per-effect values,
 * from the Amalgamation bank if there is one and otherwise from the Recuperation source. Each Try
 * method turns its value into an integer stack count through StackCount and does nothing when the
 * count is zero or less. Otherwise it scales a proc-damage coefficient, a duration or a heal by
 * that count. The effects run in a fixed order, and each one reads only the hit's incoming proc
 * chain mask.
 */
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace GalvoLia
{
    internal static partial class AmalgamationOnHit
    {
        /// <summary>
        /// Per-effect values copied from a stat bank. Most are chances that TryX methods turn into
        /// stack counts through Stacks; CritHeal is used directly as a flat heal amount, and Bleed
        /// counts only beyond its first stack.
        /// </summary>
        internal struct OnHitProfile
        {
            public float Collapse;
            public float Atg;
            public float PlasmaShrimp;
            public float Ukulele;
            public float Polylute;
            public float StickyBomb;
            public float ChargedPerforator;
            public float MeatHook;
            public float Chronobauble;
            public float Tentabauble;
            public float LeechingSeed;
            public float Bleed;
            public float CritHeal;
            public float Explosion;
            public float Stun;
        }

        /// <summary>
        /// Hook body for GlobalEventManager.OnHitEnemy. The original runs first, so the game's own
        /// on-hit processing happens even when the checks below return early. Hits with a proc
        /// coefficient of zero or less are ignored, which also keeps the zero-coefficient blast
        /// from TryExplosion from re-entering here. victimBody may be null for victims without a
        /// CharacterBody, which is why the methods that take it test it themselves.
        /// </summary>
        internal static void OnHitEnemy(On.RoR2.GlobalEventManager.orig_OnHitEnemy orig,
            GlobalEventManager self, DamageInfo damageInfo, UnityEngine.GameObject victim)
        {
            orig(self, damageInfo, victim);
            if (!NetworkServer.active) return;
            if (damageInfo == null || !victim || damageInfo.rejected || damageInfo.procCoefficient <= 0f) return;
            CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (!attacker || !TryGetProfile(attacker, out OnHitProfile bank)) return;

            CharacterBody victimBody = victim.GetComponent<CharacterBody>();
            CharacterMaster master = attacker.master;
            float proc = damageInfo.procCoefficient;

            // Ukulele and Polylute both test ChainLightning only on the incoming mask, so both can
            // fire on the same hit; each adds the flag only to its own orb's mask.
            TryCollapse(bank, damageInfo, attacker, victim, master, proc);
            TryAtg(bank, damageInfo, attacker, victim, master, proc);
            TryPlasmaShrimp(bank, damageInfo, attacker, victimBody, master, proc);
            TryUkulele(bank, damageInfo, attacker, victim, master, proc);
            TryPolylute(bank, damageInfo, attacker, victimBody, master, proc);
            TryStickyBomb(bank, damageInfo, attacker, victimBody, master, proc);
            TryChargedPerforator(bank, damageInfo, attacker, victimBody, master, proc);
            TryMeatHook(bank, damageInfo, attacker, victim, master, proc);
            TrySlow(bank, damageInfo, victimBody, master, proc);
            TryNullify(bank, damageInfo, victimBody, master, proc);
            TryLeech(bank, damageInfo, attacker, master, proc);
            TryExtraBleed(bank, damageInfo, victim, master, proc);
            TryHealOnCrit(bank, damageInfo, attacker);
            TryExplosion(bank, damageInfo, attacker);
            TryStun(bank, damageInfo, victimBody, master, proc);
        }

        /// <summary>
        /// Prefers the Amalgamation stat bank and copies its fields one by one into a profile. When
        /// that lookup fails, the Recuperation lookup decides both the result and the profile
        /// contents.
        /// </summary>
        private static bool TryGetProfile(CharacterBody attacker, out OnHitProfile profile)
        {
            if (AmalgamationArtifact.TryGetPlayerBank(attacker, out AmalgamationArtifact.StatBank statBank))
            {
                profile = new OnHitProfile
                {
                    Collapse = statBank.Collapse, Atg = statBank.Atg, PlasmaShrimp = statBank.PlasmaShrimp,
                    Ukulele = statBank.Ukulele, Polylute = statBank.Polylute, StickyBomb = statBank.StickyBomb,
                    ChargedPerforator = statBank.ChargedPerforator, MeatHook = statBank.MeatHook,
                    Chronobauble = statBank.Chronobauble, Tentabauble = statBank.Tentabauble,
                    LeechingSeed = statBank.LeechingSeed, Bleed = statBank.Bleed, CritHeal = statBank.CritHeal,
                    Explosion = statBank.Explosion, Stun = statBank.Stun
                };
                return true;
            }
            return RecuperationArtifact.TryGetOnHits(attacker, out profile);
        }

        /// <summary>
        /// Single place where a chance, the hit's proc coefficient and the attacker's master become
        /// an integer stack count; every caller treats a count of zero or less as no effect.
        /// </summary>
        private static int Stacks(float chance, float proc, CharacterMaster master)
        {
            return OnHitOverflow.StackCount(chance, proc, master);
        }

        /// <summary>
        /// Inflicts count separate Fracture dots, each lasting the dot's own interval. The mask
        /// they carry has FractureOnHit set, and the guard on that flag stops a hit that already
        /// came from a fracture from starting another.
        /// </summary>
        private static void TryCollapse(OnHitProfile bank, DamageInfo damageInfo, CharacterBody attacker,
            UnityEngine.GameObject victim, CharacterMaster master, float proc)
        {
            int count = Stacks(bank.Collapse, proc, master);
            if (damageInfo.procChainMask.HasProc(ProcType.FractureOnHit) || count <= 0) return;
            var mask = damageInfo.procChainMask;
            mask.AddProc(ProcType.FractureOnHit);
            DotController.DotDef def = DotController.GetDotDef(DotController.DotIndex.Fracture);
            for (int i = 0; i < count; i++)
            {
                DotController.InflictDot(victim, damageInfo.attacker, damageInfo.inflictedHurtbox, mask, DotController.DotIndex.Fracture, def.interval, 1f);
            }
        }

        /// <summary>
        /// A single missile carries all stacks: the damage coefficient is 3 × count, so a count of
        /// 2 asks OnHitProcDamage for coefficient 6. The missile is given the hit's incoming mask,
        /// and the same Missile guard blocks hits that already carry that flag.
        /// </summary>
        private static void TryAtg(OnHitProfile bank, DamageInfo damageInfo, CharacterBody attacker,
            UnityEngine.GameObject victim, CharacterMaster master, float proc)
        {
            int count = Stacks(bank.Atg, proc, master);
            if (damageInfo.procChainMask.HasProc(ProcType.Missile) || count <= 0) return;
            float damage = Util.OnHitProcDamage(damageInfo.damage, attacker.damage, 3f * count);
            MissileUtils.FireMissile(attacker.corePosition, attacker, damageInfo.procChainMask, victim, damage, damageInfo.crit, GlobalEventManager.CommonAssets.missilePrefab, DamageColorIndex.Item, true);
        }

        /// <summary>
        /// Needs the victim's main hurt box as the orb target, so victims without a body or hurt
        /// box are skipped.
        /// </summary>
        private static void TryPlasmaShrimp(OnHitProfile bank, DamageInfo damageInfo, CharacterBody attacker,
            CharacterBody victimBody, CharacterMaster master, float proc)
        {
            int count = Stacks(bank.PlasmaShrimp, proc, master);
            if (damageInfo.procChainMask.HasProc(ProcType.MissileVoid) || !victimBody || !victimBody.mainHurtBox || count <= 0) return;
            var mask = damageInfo.procChainMask;
            mask.AddProc(ProcType.MissileVoid);
            // All stacks are merged into a single void missile, as with the ATG missile above.
            OrbManager.instance.AddOrb(new MissileVoidOrb
            {
                origin = attacker.corePosition,
                damageValue = Util.OnHitProcDamage(damageInfo.damage, attacker.damage, 0.4f * count),
                isCrit = damageInfo.crit,
                teamIndex = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player,
                attacker = damageInfo.attacker,
                procChainMask = mask,
                procCoefficient = 0.2f,
                damageColorIndex = DamageColorIndex.Item,
                target = victimBody.mainHurtBox
            });
        }

        /// <summary>
        /// The struck victim is seeded into bouncedObjects so PickNextTarget looks for someone else
        /// within 20 units. When no other target is found, no orb is created. Damage uses
        /// coefficient 0.8 × count, so a count of 3 gives 2.4.
        /// </summary>
        private static void TryUkulele(OnHitProfile bank, DamageInfo damageInfo, CharacterBody attacker,
            UnityEngine.GameObject victim, CharacterMaster master, float proc)
        {
            int count = Stacks(bank.Ukulele, proc, master);
            if (damageInfo.procChainMask.HasProc(ProcType.ChainLightning) || count <= 0) return;
            HealthComponent primary = victim.GetComponent<HealthComponent>();
            var orb = new LightningOrb
            {
                origin = damageInfo.position,
                damageValue = Util.OnHitProcDamage(damageInfo.damage, attacker.damage, 0.8f * count),
                isCrit = damageInfo.crit,
                bouncesRemaining = 2,
                teamIndex = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player,
                attacker = damageInfo.attacker,
                bouncedObjects = new List<HealthComponent> { primary },
                procChainMask = damageInfo.procChainMask,
                procCoefficient = 0.2f,
                lightningType = LightningOrb.LightningType.Ukulele,
                damageColorIndex = DamageColorIndex.Item,
                range = 20f
            };
            // Set on the orb's own mask after creation, so the lightning's hits cannot start
            // another chain lightning through the guard above.
            orb.procChainMask.AddProc(ProcType.ChainLightning);
            orb.damageType.damageTypeExtended = DamageTypeExtended.UkuleleCopied;
            HurtBox target = orb.PickNextTarget(damageInfo.position);
            if (target)
            {
                orb.target = target;
                OrbManager.instance.AddOrb(orb);
            }
        }

        private static void TryPolylute(OnHitProfile bank, DamageInfo damageInfo, CharacterBody attacker,
            CharacterBody victimBody, CharacterMaster master, float proc)
        {
            int count = Stacks(bank.Polylute, proc, master);
            // Unlike TryUkulele, this strikes the victim itself, three times at 0.1 second
            // intervals. Each strike is valued with coefficient 0.6 × count.
            if (damageInfo.procChainMask.HasProc(ProcType.ChainLightning) || !victimBody || !victimBody.mainHurtBox || count <= 0) return;
            var orb = new VoidLightningOrb
            {
                origin = damageInfo.position,
                damageValue = Util.OnHitProcDamage(damageInfo.damage, attacker.damage, 0.6f * count),
                isCrit = damageInfo.crit,
                totalStrikes = 3,
                teamIndex = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player,
                attacker = damageInfo.attacker,
                procChainMask = damageInfo.procChainMask,
                procCoefficient = 0.2f,
                damageColorIndex = DamageColorIndex.Void,
                secondsPerStrike = 0.1f,
                target = victimBody.mainHurtBox
            };
            orb.procChainMask.AddProc(ProcType.ChainLightning);
            orb.damageType.damageTypeExtended = DamageTypeExtended.UkuleleCopied;
            OrbManager.instance.AddOrb(orb);
        }

        /// <summary>
        /// Fires one sticky bomb from the hit point toward the victim's core, whatever the incoming
        /// proc chain mask holds.
        /// </summary>
        private static void TryStickyBomb(OnHitProfile bank, DamageInfo damageInfo, CharacterBody attacker,
            CharacterBody victimBody, CharacterMaster master, float proc)
        {
            int count = Stacks(bank.StickyBomb, proc, master);
            if (!victimBody || count <= 0) return;
            UnityEngine.Vector3 position = damageInfo.position;
            UnityEngine.Vector3 direction = victimBody.corePosition - position;
            float distance = direction.magnitude;
            // A zero-length direction cannot give a look rotation, so a random rotation is used
            // when the hit point is the core itself.
            UnityEngine.Quaternion rotation = distance == 0f ? UnityEngine.Random.rotationUniform : Util.QuaternionSafeLookRotation(direction);
            // The prefab is loaded by path on every trigger. When the victim is alive, the speed
            // is five times the distance, so a bomb 4 units away flies at 20; otherwise it is -1.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = LegacyResourcesAPI.Load<UnityEngine.GameObject>("Prefabs/Projectiles/StickyBomb"),
                position = position,
                rotation = rotation,
                owner = damageInfo.attacker,
                damage = Util.OnHitProcDamage(damageInfo.damage, attacker.damage, 1.8f * count),
                crit = damageInfo.crit,
                procChainMask = damageInfo.procChainMask,
                force = 100f,
                damageColorIndex = DamageColorIndex.Item,
                speedOverride = victimBody.healthComponent && victimBody.healthComponent.alive ? distance * 5f : -1f
            });
        }

        /// <summary>
        /// The crit is rolled again from the attacker's own crit stat rather than taken from the
        /// hit. The strike carries a full proc coefficient of 1 and a mask with
        /// LightningStrikeOnHit, which the guard checks so strikes cannot chain.
        /// </summary>
        private static void TryChargedPerforator(OnHitProfile bank, DamageInfo damageInfo, CharacterBody attacker,
            CharacterBody victimBody, CharacterMaster master, float proc)
        {
            int count = Stacks(bank.ChargedPerforator, proc, master);
            if (damageInfo.procChainMask.HasProc(ProcType.LightningStrikeOnHit) || !victimBody || !victimBody.mainHurtBox || count <= 0) return;
            var mask = damageInfo.procChainMask;
            mask.AddProc(ProcType.LightningStrikeOnHit);
            var orb = new SimpleLightningStrikeOrb
            {
                attacker = attacker.gameObject,
                damageColorIndex = DamageColorIndex.Item,
                damageValue = Util.OnHitProcDamage(damageInfo.damage, attacker.damage, 5f * count),
                isCrit = Util.CheckRoll(attacker.crit, master),
                procChainMask = mask,
                procCoefficient = 1f,
                target = victimBody.mainHurtBox
            };
            OrbManager.instance.AddOrb(orb);
        }

        /// <summary>
        /// Searches 30 units around the hit point for at most 10 targets, excluding the attacker
        /// and the struck victim. Each target found gets its own orb worth coefficient 1 × count.
        /// </summary>
        private static void TryMeatHook(OnHitProfile bank, DamageInfo damageInfo, CharacterBody attacker,
            UnityEngine.GameObject victim, CharacterMaster master, float proc)
        {
            int count = Stacks(bank.MeatHook, proc, master);
            if (damageInfo.procChainMask.HasProc(ProcType.BounceNearby) || count <= 0) return;
            var targets = new List<HurtBox>();
            var bounceIgnore = new List<HealthComponent>();
            if (attacker.healthComponent) bounceIgnore.Add(attacker.healthComponent);
            HealthComponent primary = victim.GetComponent<HealthComponent>();
            if (primary) bounceIgnore.Add(primary);
            var search = new BullseyeSearch();
            TeamIndex team = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player;
            BounceOrb.SearchForTargets(search, team, damageInfo.position, 30f, 10, targets, bounceIgnore);
            // One list instance is shared by every orb fired from this hit, and it starts with the
            // primary victim.
            var bounced = new List<HealthComponent> { primary };
            for (int i = 0; i < targets.Count; i++)
            {
                // Entries that fail Unity's truth test, such as destroyed objects, are skipped.
                if (!targets[i]) continue;
                var orb = new BounceOrb
                {
                    origin = damageInfo.position,
                    damageValue = Util.OnHitProcDamage(damageInfo.damage, attacker.damage, 1f * count),
                    isCrit = damageInfo.crit,
                    teamIndex = team,
                    attacker = damageInfo.attacker,
                    procChainMask = damageInfo.procChainMask,
                    procCoefficient = 0.33f,
                    damageColorIndex = DamageColorIndex.Item,
                    bouncedObjects = bounced,
                    target = targets[i]
                };
                orb.procChainMask.AddProc(ProcType.BounceNearby);
                OrbManager.instance.AddOrb(orb);
            }
        }

        /// <summary>
        /// Applies Slow60 for 2 seconds per stack, so a count of 3 gives 6 seconds.
        /// </summary>
        private static void TrySlow(OnHitProfile bank, DamageInfo damageInfo, CharacterBody victimBody, CharacterMaster master, float proc)
        {
            int count = Stacks(bank.Chronobauble, proc, master);
            if (!victimBody || count <= 0) return;
            victimBody.AddTimedBuff(RoR2Content.Buffs.Slow60, 2f * count);
        }

        /// <summary>
        /// Applies Nullified for 1 second per stack.
        /// </summary>
        private static void TryNullify(OnHitProfile bank, DamageInfo damageInfo, CharacterBody victimBody, CharacterMaster master, float proc)
        {
            int count = Stacks(bank.Tentabauble, proc, master);
            if (!victimBody || count <= 0) return;
            victimBody.AddTimedBuff(RoR2Content.Buffs.Nullified, 1f * count);
        }

        /// <summary>
        /// Heals a flat number of hit points equal to the stack count, so a count of 4 heals 4,
        /// whatever damage was dealt.
        /// </summary>
        private static void TryLeech(OnHitProfile bank, DamageInfo damageInfo, CharacterBody attacker,
            CharacterMaster master, float proc)
        {
            int count = Stacks(bank.LeechingSeed, proc, master);
            if (!attacker.healthComponent || count <= 0) return;
            attacker.healthComponent.Heal(count, damageInfo.procChainMask, true);
        }

        /// <summary>
        /// Inflicts one fewer bleed than the stack count: a count of 1 adds nothing and a count of
        /// 3 adds two. Each bleed lasts 3 seconds times the proc coefficient, so a coefficient of
        /// 0.5 gives 1.5 seconds.
        /// </summary>
        private static void TryExtraBleed(OnHitProfile bank, DamageInfo damageInfo, UnityEngine.GameObject victim,
            CharacterMaster master, float proc)
        {
            int count = Stacks(bank.Bleed, proc, master) - 1;
            if (count <= 0 || !victim) return;
            for (int i = 0; i < count; i++)
            {
                DotController.InflictDot(victim, damageInfo.attacker, damageInfo.inflictedHurtbox, damageInfo.procChainMask, DotController.DotIndex.Bleed, 3f * proc, 1f);
            }
        }

        /// <summary>
        /// Does not go through Stacks or the proc coefficient. Every critical hit heals exactly the
        /// CritHeal value when it is positive.
        /// </summary>
        private static void TryHealOnCrit(OnHitProfile bank, DamageInfo damageInfo, CharacterBody attacker)
        {
            if (bank.CritHeal <= 0f || !damageInfo.crit || !attacker.healthComponent) return;
            attacker.healthComponent.Heal(bank.CritHeal, damageInfo.procChainMask, true);
        }

        /// <summary>
        /// Reads the coefficient and master from damageInfo and the attacker instead of taking them
        /// as parameters, though they are the same values the other methods receive.
        /// </summary>
        private static void TryExplosion(OnHitProfile bank, DamageInfo damageInfo, CharacterBody attacker)
        {
            int count = Stacks(bank.Explosion, damageInfo.procCoefficient, attacker.master);
            if (damageInfo.procChainMask.HasProc(ProcType.Behemoth) || count <= 0) return;
            var mask = damageInfo.procChainMask;
            mask.AddProc(ProcType.Behemoth);
            // A 4-unit blast with linear falloff, coefficient 0.6 × count, and no force. Its proc
            // coefficient of 0 makes its hits end at the early return in OnHitEnemy, and the
            // Behemoth flag on its mask is checked by the guard above.
            var blast = new BlastAttack
            {
                attacker = attacker.gameObject,
                inflictor = attacker.gameObject,
                teamIndex = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player,
                position = damageInfo.position,
                radius = 4f,
                falloffModel = BlastAttack.FalloffModel.Linear,
                baseDamage = Util.OnHitProcDamage(damageInfo.damage, attacker.damage, 0.6f * count),
                crit = damageInfo.crit,
                procChainMask = mask,
                procCoefficient = 0f,
                damageColorIndex = DamageColorIndex.Item,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                baseForce = 0f
            };
            blast.Fire();
        }

        /// <summary>
        /// Stuns for 2 seconds per stack, but only victims whose SetStateOnHurt component reports
        /// that they can be stunned.
        /// </summary>
        private static void TryStun(OnHitProfile bank, DamageInfo damageInfo, CharacterBody victimBody,
            CharacterMaster master, float proc)
        {
            int count = Stacks(bank.Stun, proc, master);
            if (!victimBody || count <= 0) return;
            SetStateOnHurt setState = victimBody.GetComponent<SetStateOnHurt>();
            if (setState && setState.canBeStunned) setState.SetStun(2f * count);
        }
    }
}
