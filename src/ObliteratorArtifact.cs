/*
 * While the Obliterator artifact is active, the server spawns one MUL-T monster per stage after a
 * grace period, makes it immune to damage, and has it hunt the nearest living player with a speed
 * that climbs over time. FixedUpdateTick counts stage time and calls Spawn once, guarded by
 * _spawned, which stage start and run end clear. The ObliteratorMarker added at spawn is how every
 * hook recognises the hunter. Body start sets up its AI and skills, stat recalculation reapplies
 * god mode, the saw and the speed ramp, and the damage hook rejects hits on it and inflates its
 * hits on players. LateUpdateTick and the AI hook keep it aimed at the closest player, and
 * LateUpdateTick also re-dirties its stats each frame so the ramp keeps rising. Bind has to run
 * before RegisterSettings, which wraps the entries Bind creates.
 */
using System;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using EntityStates.Toolbot;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using SimpleChatMessage = RoR2.Chat.SimpleChatMessage;

namespace GalvoLia
{
    internal static class ObliteratorArtifact
    {
        /// <summary>
        /// Read through null-conditionals with the same defaults as Bind, so the ticks and hooks
        /// still work if Bind never ran.
        /// </summary>
        static ConfigEntry<float> _spawnSeconds, _startSpeed, _rampInterval, _rampIncrease;
        /// <summary>
        /// True once this stage's spawn has been attempted, even if it failed, so a missing prefab
        /// is not retried every tick.
        /// </summary>
        static bool _spawned;
        /// <summary>
        /// Cache for the buzzsaw skill, filled on the first successful FindSaw search.
        /// </summary>
        static SkillDef _saw;

        public static void Bind(ConfigFile config)
        {
            _spawnSeconds = config.Bind("Obliterator", "SpawnSeconds", 300f, new ConfigDescription("Seconds on a stage before the Obliterator spawns. Doubled artifacts wait half as long.", new AcceptableValueRange<float>(10f, 1200f)));
            _startSpeed = config.Bind("Obliterator", "StartSpeed", 5f, new ConfigDescription("Move speed when the Obliterator appears.", new AcceptableValueRange<float>(0.5f, 30f)));
            _rampInterval = config.Bind("Obliterator", "RampInterval", 3f, new ConfigDescription("Seconds between speed increases. Doubled artifacts halve this.", new AcceptableValueRange<float>(0.5f, 120f)));
            _rampIncrease = config.Bind("Obliterator", "RampIncrease", 0.1f, new ConfigDescription("Move speed added each ramp interval.", new AcceptableValueRange<float>(0f, 5f)));
        }

        public static void RegisterSettings()
        {
            // The slider limits repeat the AcceptableValueRange limits from Bind, so the menu
            // cannot offer a value the config would reject.
            ModSettingsManager.AddOption(new StepSliderOption(_spawnSeconds, new StepSliderConfig { min = 10f, max = 1200f, increment = 5f, FormatString = "{0:0}s", name = "Grace period", description = "Seconds on a stage before the Obliterator spawns. Doubled artifacts wait half as long.", category = "Obliterator" }));
            ModSettingsManager.AddOption(new StepSliderOption(_startSpeed, new StepSliderConfig { min = 0.5f, max = 30f, increment = 0.5f, FormatString = "{0:0.0}", name = "Starting speed", description = "Move speed when the Obliterator appears.", category = "Obliterator" }));
            ModSettingsManager.AddOption(new StepSliderOption(_rampInterval, new StepSliderConfig { min = 0.5f, max = 120f, increment = 0.5f, FormatString = "{0:0.0}s", name = "Ramp interval", description = "Seconds between speed increases. Doubled artifacts halve this.", category = "Obliterator" }));
            ModSettingsManager.AddOption(new StepSliderOption(_rampIncrease, new StepSliderConfig { min = 0f, max = 5f, increment = 0.01f, FormatString = "{0:0.00}", name = "Ramp increase", description = "Move speed added each ramp interval.", category = "Obliterator" }));
        }

        public static void Hooks()
        {
            Stage.onServerStageBegin += OnServerStageBegin;
            Run.onRunDestroyGlobal += OnRunDestroy;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            On.RoR2.CharacterBody.RecalculateStats += OnRecalculateStats;
            On.RoR2.HealthComponent.TakeDamage += OnTakeDamage;
            On.RoR2.CharacterAI.BaseAI.FixedUpdate += OnAiFixed;
        }

        public static void Unhooks()
        {
            Stage.onServerStageBegin -= OnServerStageBegin;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            On.RoR2.CharacterBody.RecalculateStats -= OnRecalculateStats;
            On.RoR2.HealthComponent.TakeDamage -= OnTakeDamage;
            On.RoR2.CharacterAI.BaseAI.FixedUpdate -= OnAiFixed;
        }

        public static void FixedUpdateTick()
        {
            // Only the server spawns, only once per stage, and only in Stage or TimedIntermission
            // scenes.
            if (!NetworkServer.active || _spawned || !StageScene())
                return;
            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Obliterator);
            if (level <= 0 || !Run.instance)
                return;
            // The wait is floored at one second and divided by the stack level from 2 up. For
            // example, 300s at level 3 gives 100s, while level 1 keeps 300s.
            float delay = Mathf.Max(1f, _spawnSeconds?.Value ?? 300f);
            if (level >= 2)
                delay /= level;
            if (StageElapsed() < delay)
                return;
            // The flag is set before spawning, so a failed Spawn still counts as this stage's
            // attempt.
            _spawned = true;
            Spawn();
        }

        public static void LateUpdateTick()
        {
            if (!NetworkServer.active || !ArtifactRegistry.IsEffectivelyEnabled(ArtifactRegistry.Obliterator))
                return;
            var instances = CharacterMaster.readOnlyInstancesList;
            for (int i = 0; i < instances.Count; i++)
            {
                CharacterMaster master = instances[i];
                // Only masters carrying the marker are driven here.
                if (!master || !master.GetComponent<ObliteratorMarker>())
                    continue;
                CharacterBody body = master.GetBody();
                BaseAI ai = master.GetComponent<BaseAI>();
                if (!body || !ai)
                    continue;
                // The speed grows with time alone, so the stats are rebuilt every frame.
                body.MarkAllStatsDirty();
                CharacterBody target = NearestPlayer(body);
                if (!target)
                    continue;
                // The AI's current enemy and custom target are replaced with the nearest living
                // player each frame. When no player is alive, the previous targets stay.
                if (ai.currentEnemy != null)
                    ai.currentEnemy.gameObject = target.gameObject;
                if (ai.customTarget != null)
                    ai.customTarget.gameObject = target.gameObject;
            }
        }

        static void OnServerStageBegin(Stage stage)
        {
            _spawned = false;
        }

        static void OnRunDestroy(Run run)
        {
            _spawned = false;
        }

        static void OnBodyStart(CharacterBody body)
        {
            // Runs for every body that starts. The marker is added in the pre-spawn callback
            // before the body exists, so it is already present when this checks.
            if (!NetworkServer.active || !body || !body.master || !body.master.GetComponent<ObliteratorMarker>())
                return;
            Configure(body);
        }

        static void Spawn()
        {
            // If the prefab is missing, this only logs. _spawned is already true, so nothing else
            // happens this stage.
            GameObject prefab = MasterCatalog.FindMasterPrefab("ToolbotMonsterMaster");
            if (!prefab)
            {
                Log.Info("Artifact of the Obliterator could not find MUL-T.");
                return;
            }

            // Spawns 24 units along world forward from the teleporter, or from the world origin
            // when the stage has no teleporter.
            Vector3 origin = TeleporterInteraction.instance ? TeleporterInteraction.instance.transform.position : Vector3.zero;
            var request = new MasterSummon
            {
                masterPrefab = prefab,
                position = origin + Vector3.forward * 24f,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true,
                preSpawnSetupCallback = master =>
                {
                    if (!master)
                        return;
                    var marker = master.gameObject.AddComponent<ObliteratorMarker>();
                    // The birth time, in run fixed time, is the zero point of the speed ramp in
                    // OnRecalculateStats.
                    marker.born = Run.instance ? Run.instance.fixedTime : 0f;
                    if (master.inventory)
                        master.inventory.GiveItemPermanent(RoR2Content.Items.InvadingDoppelganger, 1);
                }
            };
            CharacterMaster spawned = request.Perform();
            if (!spawned)
            {
                Log.Info("Artifact of the Obliterator failed to spawn.");
                return;
            }
            Chat.SendBroadcastChat(new SimpleChatMessage { baseToken = "The Obliterator has arrived." });
        }

        /// <summary>
        /// Applies god mode, full and x-ray vision, player priority, per-frame updates and a
        /// 60-second attention span, then rebuilds the skill drivers and swaps in the saw.
        /// </summary>
        static void Configure(CharacterBody body)
        {
            if (body.healthComponent)
                body.healthComponent.godMode = true;

            BaseAI ai = body.master.GetComponent<BaseAI>();
            if (ai)
            {
                ai.fullVision = true;
                ai.xrayVision = true;
                ai.prioritizePlayers = true;
                ai.forceUpdateEveryFrame = true;
                ai.enemyAttentionDuration = 60f;
                ArrangeDrivers(ai);
            }
            ApplySaw(body);
        }

        /// <summary>
        /// Before the base update, forces the current enemy to the nearest player and holds
        /// attention at 10 or more. After it, overrides the inputs the AI wrote whenever the target
        /// is far away.
        /// </summary>
        static void OnAiFixed(On.RoR2.CharacterAI.BaseAI.orig_FixedUpdate orig, BaseAI self)
        {
            bool owned = self && self.body && IsObliterator(self.body);
            CharacterBody target = null;
            if (owned)
            {
                target = NearestPlayer(self.body);
                if (target && self.currentEnemy != null)
                {
                    self.currentEnemy.gameObject = target.gameObject;
                    self.enemyAttention = Mathf.Max(self.enemyAttention, 10f);
                }
            }

            orig(self);

            if (!owned || !target || !self.bodyInputBank)
                return;
            Vector3 direction = target.corePosition - self.body.corePosition;
            // Height is dropped, so only horizontal distance counts toward the threshold and the
            // move vector stays flat.
            direction.y = 0f;
            // A squared distance of 36 means 6 units. Closer than that, the AI's own drivers steer
            // (the saw driver covers up to 8). At 10 units away, 100 > 36, so it runs straight at
            // the target while sprinting.
            if (direction.sqrMagnitude <= 36f)
                return;
            Vector3 horizontal = direction.normalized;
            self.bodyInputBank.moveVector = horizontal;
            self.bodyInputBank.sprint.PushState(true);
            Vector3 aim = target.corePosition - self.body.aimOrigin;
            // Aim is changed only when the aim vector is long enough to normalise.
            if (aim.sqrMagnitude > 0.01f)
                self.bodyInputBank.aimDirection = aim.normalized;
            if (self.bodyCharacterDirection)
                self.bodyCharacterDirection.moveVector = horizontal;
            if (self.bodyCharacterMotor)
                self.bodyCharacterMotor.moveDirection = horizontal;
        }

        /// <summary>
        /// Keeps the first Primary driver as combat and the first other driver it meets as chase,
        /// and disables the rest. Combat is listed first in the rebuilt array.
        /// </summary>
        static void ArrangeDrivers(BaseAI ai)
        {
            AISkillDriver[] drivers = ai.skillDrivers;
            AISkillDriver combat = null;
            AISkillDriver chase = null;
            if (drivers != null)
            {
                for (int i = 0; i < drivers.Length; i++)
                {
                    AISkillDriver driver = drivers[i];
                    if (!driver)
                        continue;
                    // A Primary driver found after combat is set can still become chase, because
                    // it falls through to the next branch.
                    if (combat == null && driver.skillSlot == SkillSlot.Primary)
                        combat = driver;
                    else if (chase == null)
                        chase = driver;
                    else
                        driver.enabled = false;
                }
            }
            if (combat)
                PrepareHuntDriver(combat, 0f, 8f, true);

            if (!chase)
            {
                // When no second driver exists, a new component becomes the chase driver.
                chase = ai.gameObject.AddComponent<AISkillDriver>();
                chase.customName = "ObliteratorChase";
            }
            // Clearing the slot and required skill means chase only moves and never fires.
            chase.skillSlot = SkillSlot.None;
            chase.requiredSkill = null;
            // With a combat driver, chase covers 7 to 2000 units, overlapping combat's 0 to 8, so
            // there is no distance where neither applies.
            PrepareHuntDriver(chase, combat ? 7f : 0f, 2000f, false);
            ai.skillDrivers = combat ? new[] { combat, chase } : new[] { chase };
        }

        /// <summary>
        /// Removes every line-of-sight, aim and grounding condition and chases the current enemy
        /// directly, ignoring the node graph. When fire is true, the driver holds Primary once it
        /// is ready; otherwise it abstains from pressing buttons.
        /// </summary>
        static void PrepareHuntDriver(AISkillDriver driver, float min, float max, bool fire)
        {
            driver.enabled = true;
            driver.minDistance = min;
            driver.maxDistance = max;
            driver.selectionRequiresTargetLoS = false;
            driver.selectionRequiresAimConfirmationByEnemy = false;
            driver.selectionRequiresAimConfirmationByLeader = false;
            driver.activationRequiresTargetLoS = false;
            driver.activationRequiresAimConfirmation = false;
            driver.requireSkillReady = fire;
            driver.selectionRequiresOnGround = false;
            driver.selectionRequiresAimTarget = false;
            driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            driver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            driver.ignoreNodeGraph = true;
            driver.shouldSprint = true;
            driver.moveInputScale = 1f;
            driver.resetCurrentEnemyOnNextDriverSelection = false;
            driver.buttonPressType = fire ? AISkillDriver.ButtonPressType.Hold : AISkillDriver.ButtonPressType.Abstain;
            if (fire)
                driver.skillSlot = SkillSlot.Primary;
        }

        /// <summary>
        /// Overrides the primary skill with the saw at Contextual priority, and empties and
        /// disables the other three skill slots. It is also called on every stat recalculation.
        /// </summary>
        static void ApplySaw(CharacterBody body)
        {
            SkillLocator locator = body.skillLocator;
            if (!locator)
                return;
            SkillDef saw = FindSaw();
            if (saw && locator.primary)
                locator.primary.SetSkillOverride(body.gameObject, saw, GenericSkill.SkillOverridePriority.Contextual);
            Disable(locator.secondary);
            Disable(locator.utility);
            Disable(locator.special);
        }

        static void Disable(GenericSkill skill)
        {
            if (!skill)
                return;
            skill.RemoveAllStocks();
            skill.enabled = false;
        }

        /// <summary>
        /// Returns the first skill whose activation state is FireBuzzsaw or whose state type name
        /// contains it. A failed search is not cached, so it repeats on the next call.
        /// </summary>
        static SkillDef FindSaw()
        {
            if (_saw)
                return _saw;
            var skills = SkillCatalog.allSkillDefs;
            if (skills == null)
                return null;
            foreach (SkillDef skill in skills)
            {
                if (!skill || skill.activationState.stateType == null)
                    continue;
                if (skill.activationState.stateType == typeof(FireBuzzsaw) ||
                    skill.activationState.stateType.Name.IndexOf("FireBuzzsaw", StringComparison.Ordinal) >= 0)
                {
                    _saw = skill;
                    return _saw;
                }
            }
            return null;
        }

        static void OnRecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            orig(self);
            if (!self || !self.master)
                return;
            ObliteratorMarker marker = self.master.GetComponent<ObliteratorMarker>();
            if (!marker)
                return;
            if (self.healthComponent)
                self.healthComponent.godMode = true;
            ApplySaw(self);
            // The ramp is multiplied by the level from 2 up, which has the same effect as dividing
            // the interval by the level.
            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Obliterator);
            float interval = _rampInterval?.Value ?? 3f;
            interval = Mathf.Max(0.05f, interval);
            float ramp = _rampIncrease?.Value ?? 0.1f;
            if (level >= 2)
                ramp *= level;
            // Time since birth, floored at zero. Without a run, the elapsed time is zero and only
            // the starting speed applies.
            float elapsed = Run.instance ? Mathf.Max(0f, Run.instance.fixedTime - marker.born) : 0f;
            // Speed grows continuously, not in steps. With start 5, increase 0.1, interval 3 and
            // 60s elapsed, the speed is 5 + 0.1 × 20 = 7. At level 2 it is 5 + 0.2 × 20 = 9.
            float target = (_startSpeed?.Value ?? 5f) + ramp * (elapsed / interval);
            float baseSpeed = Mathf.Max(0.1f, self.moveSpeed);
            self.moveSpeed = Mathf.Max(0.1f, target);
            // Acceleration scales by new speed over the speed from orig, so if orig gave 7 and the
            // target is 14, acceleration doubles. The 0.1 floor keeps the divisor non-zero.
            self.acceleration *= self.moveSpeed / baseSpeed;
        }

        static void OnTakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            if (damageInfo != null && self && self.body)
            {
                if (IsObliterator(self.body))
                {
                    // Damage to the Obliterator is zeroed and rejected, but orig still runs with
                    // it.
                    damageInfo.damage = 0f;
                    damageInfo.rejected = true;
                    orig(self, damageInfo);
                    return;
                }

                // The attacker's body is taken from the attacker object, or failing that from its
                // parents.
                CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
                if (!attacker && damageInfo.attacker)
                    attacker = damageInfo.attacker.GetComponentInParent<CharacterBody>();
                if (IsObliterator(attacker) && self.body.isPlayerControlled)
                {
                    float cap = self.health + self.shield + self.barrier;
                    // Damage exceeds all current pools plus full health plus 1000. For example,
                    // 100 health, 50 shield, 0 barrier and 100 full health give 1250.
                    damageInfo.damage = cap + self.fullHealth + 1000f;
                    damageInfo.damageType |= DamageType.BypassBlock | DamageType.BypassArmor | DamageType.BypassOneShotProtection;
                    // Zero proc coefficient, zero force and no crit leave only the raw hit.
                    damageInfo.procCoefficient = 0f;
                    damageInfo.force = Vector3.zero;
                    damageInfo.crit = false;
                }
            }
            orig(self, damageInfo);
        }

        static bool IsObliterator(CharacterBody body)
        {
            return body && body.master && body.master.GetComponent<ObliteratorMarker>();
        }

        /// <summary>
        /// Compares squared distances, and counts only masters with a player controller whose body
        /// is alive. Returns null when there are none.
        /// </summary>
        static CharacterBody NearestPlayer(CharacterBody from)
        {
            CharacterBody best = null;
            float bestDistance = float.PositiveInfinity;
            var instances = CharacterMaster.readOnlyInstancesList;
            for (int i = 0; i < instances.Count; i++)
            {
                CharacterMaster master = instances[i];
                if (!master || !master.playerCharacterMasterController)
                    continue;
                CharacterBody body = master.GetBody();
                if (!body || !body.healthComponent || !body.healthComponent.alive)
                    continue;
                float distance = (body.corePosition - from.corePosition).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = body;
                }
            }
            return best;
        }

        static float StageElapsed()
        {
            if (!Run.instance || !Stage.instance)
                return 0f;
            // Time since entering the stage, floored at zero. It is zero when there is no run or
            // stage.
            return Mathf.Max(0f, Stage.instance.entryTime.timeSince);
        }

        static bool StageScene()
        {
            SceneInfo scene = SceneInfo.instance;
            if (!scene || !scene.sceneDef)
                return false;
            SceneType type = scene.sceneDef.sceneType;
            return type == SceneType.Stage || type == SceneType.TimedIntermission;
        }
    }

    internal sealed class ObliteratorMarker : MonoBehaviour
    {
        /// <summary>
        /// Run fixed time at spawn, which OnRecalculateStats reads as the start of the ramp.
        /// </summary>
        public float born;
    }

    internal static class OnHitOverflow
    {
        /// <summary>
        /// Each full 100% of chance times proc coefficient gives one guaranteed stack, and the
        /// remainder is rolled with the master's luck. For example, 250% at proc 1 gives 2 stacks,
        /// plus a third on a 50% roll.
        /// </summary>
        internal static int StackCount(float chancePercent, float procCoefficient, CharacterMaster master)
        {
            float chance = chancePercent * procCoefficient;
            if (chance <= 0f)
                return 0;
            int count = Mathf.FloorToInt(chance / 100f);
            float remainder = chance - count * 100f;
            if (remainder > 0f && Util.CheckRoll(remainder, master))
                count++;
            return count;
        }
    }
}
