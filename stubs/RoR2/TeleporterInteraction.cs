// Stand-in for the game's teleporter: idle -> charging (first interaction) -> charged -> finished
// (second interaction), raising the global teleporter events; shrine stacks and boss spawns hooked.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class TeleporterInteraction : MonoBehaviour
    {
        public enum ActivationState
        {
            Idle,
            Charging,
            Charged,
            Finished,
        }

        public static TeleporterInteraction instance { get; private set; }

        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;

        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;

        public static event Action<TeleporterInteraction> onTeleporterFinishGlobal;

        /// <summary>Seconds of charging from 0 to full.</summary>
        public float chargeDuration = 90f;

        private BossGroup _bossGroup;

        /// <summary>The boss group on the teleporter's object (or the one set).</summary>
        public BossGroup bossGroup
        {
            get => _bossGroup ? _bossGroup : (_bossGroup = GetComponent<BossGroup>());
            set => _bossGroup = value;
        }

        /// <summary>
        /// Host-side setup: the boss the teleporter's boss director spawns when charging begins
        /// (the game draws it from the stage's monster cards).
        /// </summary>
        public SpawnCard bossSpawnCard;

        public int shrineBonusStacks;

        public ActivationState activationState { get; private set; }

        public float chargeFraction { get; private set; }

        public bool isCharging => activationState == ActivationState.Charging;

        public bool isCharged => activationState >= ActivationState.Charged;

        private void OnEnable()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>A player uses the teleporter: starts the charge when idle, leaves when charged.</summary>
        public void OnInteractionBegin(Interactor activator)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            if (activationState == ActivationState.Idle)
            {
                activationState = ActivationState.Charging;
                onTeleporterBeginChargingGlobal?.Invoke(this);
                // One card, spawned once, here; the game's boss director spends credits that grow
                // with shrine stacks and can place several bosses.
                SpawnBoss();
            }
            else if (activationState == ActivationState.Charged)
            {
                activationState = ActivationState.Finished;
                onTeleporterFinishGlobal?.Invoke(this);
            }
        }

        private void SpawnBoss()
        {
            if (!bossSpawnCard)
            {
                return;
            }

            var rule = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                spawnOnTarget = transform,
                minDistance = 8f,
                maxDistance = 20f,
            };
            var request = new DirectorSpawnRequest(bossSpawnCard, rule) { teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true };
            SpawnCard.SpawnResult result = bossSpawnCard.DoSpawn(rule.ChoosePosition(transform.position), Quaternion.identity, request);
            if (result.success && result.spawnedInstance)
            {
                OnBossDirectorSpawnedMonsterServer(result.spawnedInstance);
            }
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || activationState != ActivationState.Charging)
            {
                return;
            }

            // Charges every fixed step here; in the game a holdout zone holds the charge, and it
            // grows only while living players stand inside its radius.
            chargeFraction = Mathf.Min(1f, chargeFraction + Time.fixedDeltaTime / Mathf.Max(0.0001f, chargeDuration));
            if (chargeFraction >= 1f)
            {
                // The game also waits for the teleporter's bosses to be killed before leaving is
                // allowed; this stub moves on at full charge alone.
                activationState = ActivationState.Charged;
                onTeleporterChargedGlobal?.Invoke(this);
            }
        }

        /// <summary>A Shrine of the Mountain adds a stack: one more boss drop per player.</summary>
        public void AddShrineStack() => On.RoR2.TeleporterInteraction.AddShrineStack_Chain(AddShrineStackOrig)(this);

        private static void AddShrineStackOrig(TeleporterInteraction self)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            self.shrineBonusStacks++;
            if (self.bossGroup)
            {
                self.bossGroup.bonusRewardCount++;
            }
        }

        /// <summary>The boss director spawned a monster: it joins the boss group's squad.</summary>
        public void OnBossDirectorSpawnedMonsterServer(GameObject masterObject) =>
            On.RoR2.TeleporterInteraction.OnBossDirectorSpawnedMonsterServer_Chain(OnBossDirectorSpawnedMonsterServerOrig)(this, masterObject);

        private static void OnBossDirectorSpawnedMonsterServerOrig(TeleporterInteraction self, GameObject masterObject)
        {
            CharacterMaster master = masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
            if (master && self.bossGroup && self.bossGroup.combatSquad)
            {
                self.bossGroup.combatSquad.AddMember(master);
            }
        }
    }
}

namespace On.RoR2
{
    public static class TeleporterInteraction
    {
        public delegate void orig_AddShrineStack(global::RoR2.TeleporterInteraction self);

        public delegate void hook_AddShrineStack(orig_AddShrineStack orig, global::RoR2.TeleporterInteraction self);

        public static event hook_AddShrineStack AddShrineStack;

        internal static orig_AddShrineStack AddShrineStack_Chain(orig_AddShrineStack orig) => HookChain.Build(AddShrineStack, orig);

        public delegate void orig_OnBossDirectorSpawnedMonsterServer(global::RoR2.TeleporterInteraction self, global::UnityEngine.GameObject masterObject);

        public delegate void hook_OnBossDirectorSpawnedMonsterServer(orig_OnBossDirectorSpawnedMonsterServer orig, global::RoR2.TeleporterInteraction self, global::UnityEngine.GameObject masterObject);

        public static event hook_OnBossDirectorSpawnedMonsterServer OnBossDirectorSpawnedMonsterServer;

        internal static orig_OnBossDirectorSpawnedMonsterServer OnBossDirectorSpawnedMonsterServer_Chain(orig_OnBossDirectorSpawnedMonsterServer orig) =>
            HookChain.Build(OnBossDirectorSpawnedMonsterServer, orig);
    }
}
