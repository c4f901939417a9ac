// Stand-in for the game's global combat events: damage dealt, deaths, and the on-hit step that
// every attack runs after its damage lands.
using System;
using UnityEngine;

namespace RoR2
{
    public class GlobalEventManager : MonoBehaviour
    {
        private static GlobalEventManager _instance;

        /// <summary>The game keeps one manager for the whole session; it is made on first use.</summary>
        public static GlobalEventManager instance
        {
            get
            {
                if (!_instance)
                {
                    _instance = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
                }

                return _instance;
            }
        }

        public static event Action<DamageReport> onServerDamageDealt;

        public static event Action<DamageReport> onCharacterDeathServer;

        public static event Action<DamageReport> onCharacterDeathGlobal;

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

        /// <summary>Raised by HealthComponent.TakeDamage for every hit it applies.</summary>
        public static void ServerDamageDealt(DamageReport damageReport)
        {
            onServerDamageDealt?.Invoke(damageReport);
        }

        /// <summary>
        /// The on-hit step an attack runs after its damage lands on victim: here the attacker's
        /// bleed chance (scaled by the proc coefficient) and a BleedOnHit damage type inflict bleed.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) =>
            On.RoR2.GlobalEventManager.OnHitEnemy_Chain(OnHitEnemyOrig)(this, damageInfo, victim);

        private static void OnHitEnemyOrig(GlobalEventManager self, DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || !victim || damageInfo.rejected || damageInfo.procCoefficient <= 0f || !damageInfo.attacker)
            {
                return;
            }

            CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
            if (!attackerBody)
            {
                return;
            }

            bool bleed = (damageInfo.damageType.damageType & DamageType.BleedOnHit) != 0
                || (attackerBody.bleedChance > 0f && Util.CheckRoll(attackerBody.bleedChance * damageInfo.procCoefficient, attackerBody.master));
            if (bleed && !damageInfo.procChainMask.HasProc(ProcType.BleedOnHit))
            {
                ProcChainMask mask = damageInfo.procChainMask;
                mask.AddProc(ProcType.BleedOnHit);
                DotController.InflictDot(victim, damageInfo.attacker, damageInfo.inflictedHurtbox, mask, DotController.DotIndex.Bleed, 3f * damageInfo.procCoefficient, 1f);
            }
        }

        /// <summary>
        /// Called by HealthComponent when a hit kills: the victim's rewards and the killer's
        /// on-kill run, then the death events are raised.
        /// </summary>
        public void OnCharacterDeath(DamageReport damageReport) =>
            On.RoR2.GlobalEventManager.OnCharacterDeath_Chain(OnCharacterDeathOrig)(this, damageReport);

        private static void OnCharacterDeathOrig(GlobalEventManager self, DamageReport damageReport)
        {
            if (damageReport == null)
            {
                return;
            }

            DeathRewards rewards = damageReport.victimBody ? damageReport.victimBody.GetComponent<DeathRewards>() : null;
            if (rewards)
            {
                rewards.OnKilledServer(damageReport);
            }

            if (damageReport.attackerBody)
            {
                damageReport.attackerBody.OnKilledOtherServer(damageReport);
            }

            onCharacterDeathServer?.Invoke(damageReport);
            onCharacterDeathGlobal?.Invoke(damageReport);
        }

        /// <summary>Prefabs the game loads once for its built-in effects; the host side sets them.</summary>
        public static class CommonAssets
        {
            public static GameObject missilePrefab;

            public static CharacterMaster wispSoulMasterPrefabMasterComponent;
        }
    }
}

namespace On.RoR2
{
    public static class GlobalEventManager
    {
        public delegate void orig_OnHitEnemy(global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject victim);

        public delegate void hook_OnHitEnemy(orig_OnHitEnemy orig, global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject victim);

        public static event hook_OnHitEnemy OnHitEnemy;

        internal static orig_OnHitEnemy OnHitEnemy_Chain(orig_OnHitEnemy orig) => HookChain.Build(OnHitEnemy, orig);

        public delegate void orig_OnCharacterDeath(global::RoR2.GlobalEventManager self, global::RoR2.DamageReport damageReport);

        public delegate void hook_OnCharacterDeath(orig_OnCharacterDeath orig, global::RoR2.GlobalEventManager self, global::RoR2.DamageReport damageReport);

        public static event hook_OnCharacterDeath OnCharacterDeath;

        internal static orig_OnCharacterDeath OnCharacterDeath_Chain(orig_OnCharacterDeath orig) => HookChain.Build(OnCharacterDeath, orig);
    }
}
