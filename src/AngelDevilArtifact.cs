/*
 * Runs an artifact that picks a weighted angel or devil side once per stage. Every 30 seconds it
 * then gives each living player a random blessing or curse from that side, or one common effect
 * when the shared option is on. The chosen effect is stored as the stack count of a hidden buff,
 * so the many game hooks below read the Angel or Devil count to change stats, damage, healing,
 * gold, item counts, buffs, skills, equipment, aim and chest drops. FixedUpdateTick drives
 * rolling, expiry and upkeep on the server each physics tick, and Hooks must run first so the
 * buffs and detours exist. Per-player state lives in dictionaries keyed by master instance id and
 * is wiped when the artifact turns off, the run ends or Unhooks runs.
 */
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia
{
    internal static class AngelDevilArtifact
    {
        // --- tuning ---
        private const float IntervalSeconds = 30f;
        /// <summary>
        /// Time over which a burn or bleed curse deals its whole damage budget; DamageWindow
        /// divides it by the effect level.
        /// </summary>
        private const float DamageWindowSeconds = 20f;
        /// <summary>
        /// Run-stopwatch seconds the granted extra life is kept before ExpireTimedEffects takes it
        /// back.
        /// </summary>
        private const float ReviveSeconds = 20f;
        /// <summary>
        /// Run-stopwatch seconds the double-chest blessing waits for a chest before the window
        /// closes.
        /// </summary>
        private const float ChestSeconds = 30f;
        /// <summary>
        /// Share of max health a burn or bleed curse deals over its window: with 200 max health the
        /// budget is 60.
        /// </summary>
        private const float StatusHealthFraction = 0.3f;

        // --- blessings (Angel buff count) ---
        private const int DoubleDamage = 1;
        private const int GuaranteedCrit = 2;
        private const int TripleCrit = 3;
        private const int HalfDamageTaken = 4;
        private const int DebuffImmune = 5;
        private const int DoubleGold = 6;
        private const int DamageAura = 7;
        private const int SlowAura = 8;
        private const int AccuracyAura = 9;
        private const int CooldownReduction = 10;
        private const int CommonItem = 11;
        private const int DoubleChest = 12;
        private const int Revive = 13;

        private const float DamageAuraRadius = 8f;
        /// <summary>
        /// Pulse damage is this fraction of the holder's damage stat: a damage stat of 12 gives a
        /// 6-damage pulse.
        /// </summary>
        private const float DamageAuraCoefficient = 0.5f;
        private const float SlowAuraRadius = 12f;
        private const float AccuracyAuraRadius = 12f;
        /// <summary>
        /// Used both as the lowest max spread forced on bullets and as the yaw range, either way,
        /// added to projectiles fired by enemies near an accuracy-aura holder.
        /// </summary>
        private const float AccuracySpreadDegrees = 12f;

        // --- curses (Devil buff count) ---
        private const int Burn = 1;
        private const int Bleed = 2;
        private const int Slow = 3;
        private const int HalfDamageDealt = 4;
        private const int NoOnHit = 5;
        private const int NoOnKill = 6;
        private const int NoHeal = 7;
        private const int HalfPools = 8;
        private const int HalfGold = 9;
        private const int DisableSkill = 10;
        private const int NoEquipment = 11;
        private const int NoCrit = 12;
        private const int CritNerf = 13;

        /// <summary>
        /// Chooses which networked pool KeepPool writes the trimmed value back to.
        /// </summary>
        private enum Pool { Health, Shield, Barrier }

        /// <summary>
        /// One blessing or curse. Angel picks which buff carries Effect; Slot is only set for
        /// Disable Skill (1 to 4 for primary to special) and Item only for the random item
        /// blessing.
        /// </summary>
        private struct Roll
        {
            public bool Angel;
            public int Effect;
            public int Slot;
            public ItemIndex Item;
        }

        /// <summary>
        /// Looked up by reflection, public or not, so max barrier can be halved; when no such
        /// property is found it stays null, reads return the caller's fallback and writes do
        /// nothing.
        /// </summary>
        private static readonly PropertyInfo MaxBarrierProperty =
            typeof(CharacterBody).GetProperty("maxBarrier", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Random.Range over indexes 0 to 12 yields effect values 1 to 13, matching the blessing
        /// constants above, each with equal chance.
        /// </summary>
        private static readonly int[] AngelEffects = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 };
        /// <summary>
        /// Curse candidates with values 1 to 13; PickDevil filters this list per body before
        /// choosing.
        /// </summary>
        private static readonly int[] DevilEffects = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 };

        // All keyed by MasterId.
        private static readonly Dictionary<int, bool> ChestReady = new Dictionary<int, bool>();
        /// <summary>
        /// ChestReady is true while a double-chest blessing still waits for its chest and false
        /// once used; ChestDeadline is the run-stopwatch time at which the window closes.
        /// </summary>
        private static readonly Dictionary<int, float> ChestDeadline = new Dictionary<int, float>();
        // Chest instance ids whose next drop is doubled.
        private static readonly HashSet<int> DoubledChests = new HashSet<int>();
        /// <summary>
        /// Extra Life count right after a revive was granted; RevokeRevive compares against it to
        /// tell whether that life was spent.
        /// </summary>
        private static readonly Dictionary<int, int> ReviveSnapshots = new Dictionary<int, int>();
        private static readonly Dictionary<int, float> ReviveDeadline = new Dictionary<int, float>();
        /// <summary>
        /// Additional rolls from effect levels above 1, in the order they were made. Apply drops
        /// the whole list whenever a new main roll lands, and the stat, damage, gold and upkeep
        /// code consult it through HasExtraRoll.
        /// </summary>
        private static readonly Dictionary<int, List<Roll>> ExtraRolls = new Dictionary<int, List<Roll>>();
        // The side applied last: true for the angel.
        private static readonly Dictionary<int, bool> ActiveSide = new Dictionary<int, bool>();

        /// <summary>
        /// Hidden stacking buff whose count is the active blessing number, 0 for none.
        /// </summary>
        public static BuffDef AngelBuff { get; private set; }
        /// <summary>
        /// Hidden stacking buff whose count is the active curse number, 0 for none.
        /// </summary>
        public static BuffDef DevilBuff { get; private set; }
        // Which skill slot Disable Skill took away (0 = all skills).
        public static BuffDef SkillBuff { get; private set; }

        /// <summary>
        /// Null until Bind runs; SharedEffect then reads false and both weights fall back to 1 in
        /// FixedUpdateTick.
        /// </summary>
        private static ConfigEntry<bool> _sharedEffect;
        private static ConfigEntry<float> _angelWeight;
        private static ConfigEntry<float> _devilWeight;

        private static bool SharedEffect => _sharedEffect != null && _sharedEffect.Value;

        /// <summary>
        /// Binds the three settings; the weights are limited to 0 to 100 by the config range. Must
        /// run before RegisterSetting.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _sharedEffect = config.Bind("Angel and Devil", "SharedEffect", false,
                "When enabled, every player receives the same blessing or curse. When disabled, each player rolls separately.");
            _angelWeight = config.Bind("Angel and Devil", "AngelWeight", 1f,
                new ConfigDescription("Weight for choosing a blessing. Equal weights are an even chance.", new AcceptableValueRange<float>(0f, 100f)));
            _devilWeight = config.Bind("Angel and Devil", "DevilWeight", 1f,
                new ConfigDescription("Weight for choosing a curse. Equal weights are an even chance.", new AcceptableValueRange<float>(0f, 100f)));
        }

        /// <summary>
        /// Exposes the settings in the in-game options menu. Only the shared flag is null-checked,
        /// so Bind has to have run first.
        /// </summary>
        public static void RegisterSetting()
        {
            if (_sharedEffect != null) ModSettingsManager.AddOption(new CheckBoxOption(_sharedEffect, new CheckBoxConfig()
            {
                name = "Shared effect",
                description = "When enabled, every player receives the same blessing or curse. When disabled, each player rolls separately.",
                category = "Angel and Devil",
            }));
            // The sliders step by 1, so weights set here are whole numbers even though the config
            // stores floats.
            ModSettingsManager.AddOption(new StepSliderOption(_angelWeight, new StepSliderConfig()
            {
                min = 0, max = 100, increment = 1, FormatString = "{0:0}",
                name = "Angel weight", description = "Weight for choosing a blessing. Equal weights are an even chance.",
                category = "Angel and Devil",
            }));
            ModSettingsManager.AddOption(new StepSliderOption(_devilWeight, new StepSliderConfig()
            {
                min = 0, max = 100, increment = 1, FormatString = "{0:0}",
                name = "Devil weight", description = "Weight for choosing a curse. Equal weights are an even chance.",
                category = "Angel and Devil",
            }));
        }

        /// <summary>
        /// Creates each buff only once; Unity's object truthiness treats a never-set or destroyed
        /// BuffDef as false, so a second call reuses the existing ones.
        /// </summary>
        public static void CreateBuffs()
        {
            if (!AngelBuff)
                AngelBuff = MakeBuff("BelreVanAngel", new Color(0.95f, 0.82f, 0.35f, 1f));
            if (!DevilBuff)
                DevilBuff = MakeBuff("BelreVanDevil", new Color(0.85f, 0.2f, 0.22f, 1f));
            if (!SkillBuff)
                SkillBuff = MakeBuff("BelreVanSkill", new Color(0.7f, 0.7f, 0.7f, 1f));
        }

        // Whether the artifact was running last tick, and the shared roll in use.
        private static bool _wasActive;
        /// <summary>
        /// Last tick's shared flag, so switching the option on forces an immediate common roll.
        /// </summary>
        private static bool _sharedWasOn;
        /// <summary>
        /// True once a shared roll exists that EnsureMissing can hand to players who lack a buff.
        /// </summary>
        private static bool _hasSharedRoll;
        private static Roll _sharedRoll;
        /// <summary>
        /// Requests a roll on the next tick regardless of the 30-second timer.
        /// </summary>
        private static bool _forceRoll;
        /// <summary>
        /// Set by the stage-start event; the next tick picks the stage's side.
        /// </summary>
        private static bool _newStage;
        // Whether the current stage has picked its side yet, and which one.
        private static bool _hasStageSide;
        /// <summary>
        /// Side picked for this stage; every roll until the next stage comes from it.
        /// </summary>
        private static bool _stageBlessed;
        /// <summary>
        /// Once true, no further rolls happen until a new stage begins.
        /// </summary>
        private static bool _teleporterDone;
        /// <summary>
        /// Seconds since the last roll, advanced by fixedDeltaTime.
        /// </summary>
        private static float _timer;

        // Set while a cursed killer's death handling runs: its inventory then reports no items.
        private static bool _suppressKillItems;
        // The one-argument money overload calls the two-argument one; scale money exactly once.
        private static bool _goldFromObsolete;
        /// <summary>
        /// Re-entry guard for EnforceExclusive.
        /// </summary>
        private static bool _enforcing;
        /// <summary>
        /// Accumulators that make Maintain cleanse every half second and pulse auras once a second.
        /// </summary>
        private static float _cleanseTimer;
        private static float _auraTimer;
        /// <summary>
        /// Master whose inventory reads as empty while _suppressKillItems is set.
        /// </summary>
        private static CharacterMaster _suppressMaster;

        /// <summary>
        /// Creates the buffs first so Apply and the handlers can use them, then installs every
        /// detour and event handler. C# events accept the same handler twice, so a second call
        /// without Unhooks installs each one again.
        /// </summary>
        public static void Hooks()
        {
            CreateBuffs();

            On.RoR2.CharacterBody.RecalculateStats += OnRecalculateStats;
            On.RoR2.CharacterBody.SetBuffCount += OnSetBuffCount;
            On.RoR2.CharacterBody.AddBuff_BuffIndex += OnAddBuffIndex;
            On.RoR2.CharacterBody.AddBuff_BuffDef += OnAddBuffDef;
            On.RoR2.CharacterBody.AddTimedBuff_BuffDef_float += OnAddTimedBuff;
            On.RoR2.CharacterBody.AddTimedBuff_BuffDef_float_int += OnAddTimedBuffStacks;
            On.RoR2.CharacterBody.AddTimedBuff_BuffIndex_float += OnAddTimedBuffIndex;

            On.RoR2.HealthComponent.TakeDamage += OnTakeDamage;
            On.RoR2.HealthComponent.Heal += OnHeal;
            On.RoR2.HealthComponent.HealFraction += OnHealFraction;

            On.RoR2.CharacterMaster.GiveMoney_uint += OnGiveMoney;
            On.RoR2.CharacterMaster.GiveMoney_uint_bool += OnGiveMoneyBypass;

            On.RoR2.GlobalEventManager.OnCharacterDeath += OnCharacterDeath;
            On.RoR2.CharacterBody.OnKilledOtherServer += OnKilledOther;

            On.RoR2.Inventory.GetItemCountEffective_ItemIndex += OnItemCountIndex;
            On.RoR2.Inventory.GetItemCountEffective_ItemDef += OnItemCountDef;

            On.RoR2.EquipmentSlot.ExecuteIfReady += OnEquipmentReady;
            On.RoR2.EquipmentSlot.Execute += OnEquipmentExecute;
            On.RoR2.EquipmentSlot.FixedUpdate += OnEquipmentFixed;
            On.RoR2.GenericSkill.FixedUpdate += OnSkillFixedUpdate;
            On.RoR2.GenericSkill.IsReady += OnSkillReady;
            On.RoR2.GenericSkill.CanExecute += OnSkillCanExecute;
            On.RoR2.GenericSkill.AddOneStock += OnAddOneStock;
            On.RoR2.GenericSkill.AddStocks += OnAddStocks;

            On.RoR2.DotController.InflictDot_refInflictDotInfo += OnInflictDot;

            On.RoR2.BulletAttack.Fire += OnBulletFire;
            On.RoR2.BulletAttack.Fire_FireArgs += OnBulletFireArgs;
            On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += OnFireProjectile;

            On.RoR2.PurchaseInteraction.OnInteractionBegin += OnInteractionBegin;
            On.RoR2.ChestBehavior.ItemDrop += OnChestDrop;

            Stage.onServerStageBegin += OnServerStageBegin;
            TeleporterInteraction.onTeleporterChargedGlobal += OnTeleporterCharged;
            Run.onRunDestroyGlobal += OnRunDestroy;
        }

        /// <summary>
        /// Removes every handler Hooks added and resets roll state so a later Hooks starts with a
        /// fresh stage pick. Buffs already on bodies are left as they are.
        /// </summary>
        public static void Unhooks()
        {
            On.RoR2.CharacterBody.RecalculateStats -= OnRecalculateStats;
            On.RoR2.CharacterBody.SetBuffCount -= OnSetBuffCount;
            On.RoR2.CharacterBody.AddBuff_BuffIndex -= OnAddBuffIndex;
            On.RoR2.CharacterBody.AddBuff_BuffDef -= OnAddBuffDef;
            On.RoR2.CharacterBody.AddTimedBuff_BuffDef_float -= OnAddTimedBuff;
            On.RoR2.CharacterBody.AddTimedBuff_BuffDef_float_int -= OnAddTimedBuffStacks;
            On.RoR2.CharacterBody.AddTimedBuff_BuffIndex_float -= OnAddTimedBuffIndex;

            On.RoR2.HealthComponent.TakeDamage -= OnTakeDamage;
            On.RoR2.HealthComponent.Heal -= OnHeal;
            On.RoR2.HealthComponent.HealFraction -= OnHealFraction;

            On.RoR2.CharacterMaster.GiveMoney_uint -= OnGiveMoney;
            On.RoR2.CharacterMaster.GiveMoney_uint_bool -= OnGiveMoneyBypass;

            On.RoR2.GlobalEventManager.OnCharacterDeath -= OnCharacterDeath;
            On.RoR2.CharacterBody.OnKilledOtherServer -= OnKilledOther;

            On.RoR2.Inventory.GetItemCountEffective_ItemIndex -= OnItemCountIndex;
            On.RoR2.Inventory.GetItemCountEffective_ItemDef -= OnItemCountDef;

            On.RoR2.EquipmentSlot.ExecuteIfReady -= OnEquipmentReady;
            On.RoR2.EquipmentSlot.Execute -= OnEquipmentExecute;
            On.RoR2.EquipmentSlot.FixedUpdate -= OnEquipmentFixed;
            On.RoR2.GenericSkill.FixedUpdate -= OnSkillFixedUpdate;
            On.RoR2.GenericSkill.IsReady -= OnSkillReady;
            On.RoR2.GenericSkill.CanExecute -= OnSkillCanExecute;
            On.RoR2.GenericSkill.AddOneStock -= OnAddOneStock;
            On.RoR2.GenericSkill.AddStocks -= OnAddStocks;

            On.RoR2.DotController.InflictDot_refInflictDotInfo -= OnInflictDot;

            On.RoR2.BulletAttack.Fire -= OnBulletFire;
            On.RoR2.BulletAttack.Fire_FireArgs -= OnBulletFireArgs;
            On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo -= OnFireProjectile;

            On.RoR2.PurchaseInteraction.OnInteractionBegin -= OnInteractionBegin;
            On.RoR2.ChestBehavior.ItemDrop -= OnChestDrop;

            Stage.onServerStageBegin -= OnServerStageBegin;
            TeleporterInteraction.onTeleporterChargedGlobal -= OnTeleporterCharged;
            Run.onRunDestroyGlobal -= OnRunDestroy;

            _wasActive = false;
            _sharedWasOn = false;
            _hasSharedRoll = false;
            _forceRoll = false;
            _newStage = false;
            _hasStageSide = false;
            _teleporterDone = false;
            _timer = 0f;
            _suppressKillItems = false;
            _suppressMaster = null;
            ChestReady.Clear(); ChestDeadline.Clear();
            DoubledChests.Clear();
            ReviveSnapshots.Clear(); ReviveDeadline.Clear();
            ActiveSide.Clear();
        }

        // --- battle control, driven by FixedUpdateTick ---

        public static void FixedUpdateTick()
        {
            // Rolling, buffs and chest state are server-side; clients return at once.
            if (!NetworkServer.active) return;

            // The effect level sets how many rolls each player holds: level 2 gives the main roll
            // plus one extra.
            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.AngelDevil);
            // Artifact off, no run, or a finished run: effects are undone once on the transition
            // from active, and all state is reset so turning it back on starts fresh.
            if (level <= 0 || !Run.instance || Run.instance.isGameOverServer)
            {
                if (_wasActive) ClearAll();
                _wasActive = false;
                _sharedWasOn = false;
                _hasSharedRoll = false;
                _forceRoll = false;
                _newStage = false;
                _hasStageSide = false;
                _teleporterDone = false;
                _timer = 0f;
                ChestReady.Clear(); ChestDeadline.Clear();
                ReviveDeadline.Clear();
                ActiveSide.Clear();
                ExtraRolls.Clear();
                return;
            }

            // First active tick: roll straight away instead of waiting 30 seconds.
            if (!_wasActive)
            {
                _wasActive = true;
                _forceRoll = true;
            }
            bool shared = SharedEffect;
            // Switching shared mode on forces a new roll so every player gets the same effect at
            // once.
            if (shared && !_sharedWasOn) _forceRoll = true;
            _sharedWasOn = shared;

            // Runs once per stage, or on the first active tick when no side has been picked yet.
            if (_newStage || !_hasStageSide)
            {
                _newStage = false;
                _hasStageSide = true;
                // If the teleporter is already charged when the side would be picked, the stage
                // gets no side pick, no announcement and no rolls.
                _teleporterDone = TeleporterInteraction.instance && TeleporterInteraction.instance.isCharged;
                _timer = 0f;
                if (!_teleporterDone)
                {
                    float angelWeight = _angelWeight != null ? Mathf.Max(0f, _angelWeight.Value) : 1f;
                    float devilWeight = _devilWeight != null ? Mathf.Max(0f, _devilWeight.Value) : 1f;
                    // Example: angel weight 1 and devil weight 3 give a total of 4, so a
                    // Random.value below 0.25 blesses the stage. Both weights at 0 make the total
                    // 0, and the stage is then always blessed.
                    float total = angelWeight + devilWeight;
                    _stageBlessed = total <= 0f || UnityEngine.Random.value < angelWeight / total;
                    AnnounceStage(_stageBlessed);
                    _forceRoll = true;
                }
            }
            else if (TeleporterInteraction.instance && TeleporterInteraction.instance.isCharged)
            {
                // Also marks the stage done when the teleporter reports itself charged on a later
                // tick, independently of the charge event.
                _teleporterDone = true;
            }

            // After the charge, no new roll is made and forced rolls are dropped, but current
            // effects stay on and still expire and get maintained below.
            if (TeleporterFinished())
            {
                _forceRoll = false;
            }
            else if (_forceRoll || _timer >= IntervalSeconds)
            {
                _forceRoll = false;
                _timer = 0f;
                // The timer resets before rolling, so the next roll comes 30 seconds later; at 50
                // ticks per second that is 1500 ticks.
                RollAll(IntervalSeconds);
            }
            else
            {
                _timer += Time.fixedDeltaTime;
                // Between rolls, players who respawned or lost their buff get an effect without
                // waiting for the timer.
                EnsureMissing(IntervalSeconds);
            }
            // Expiry runs even after the teleporter is charged, so revives and chest windows still
            // close on time.
            ExpireTimedEffects();
            Maintain();
        }

        // A new stage picks a new side; once the teleporter is charged, no new rolls are made.
        private static void OnServerStageBegin(Stage stage) { _newStage = true; _teleporterDone = false; }
        /// <summary>
        /// Dropping _forceRoll here keeps a pending forced roll from firing after the charge.
        /// </summary>
        private static void OnTeleporterCharged(TeleporterInteraction teleporter) { _teleporterDone = true; _forceRoll = false; }
        private static bool TeleporterFinished() { return _teleporterDone; }

        /// <summary>
        /// Resets run state when a run ends so the next run starts with a fresh side pick.
        /// </summary>
        private static void OnRunDestroy(Run run)
        {
            _wasActive = false;
            _sharedWasOn = false;
            _hasSharedRoll = false;
            _forceRoll = false;
            _newStage = false;
            _hasStageSide = false;
            _teleporterDone = false;
            _timer = 0f;
            _suppressKillItems = false;
            _suppressMaster = null;
            ChestReady.Clear(); ChestDeadline.Clear();
            DoubledChests.Clear();
            ReviveSnapshots.Clear(); ReviveDeadline.Clear();
            ActiveSide.Clear();
        }

        // --- stats ---

        private static void OnRecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            // Max values and current pools are captured before orig, because orig may raise
            // current pools when maximums grow, and KeepPool needs both the before and after
            // values to trim that growth once the maximums are halved.
            HealthComponent health = null;
            float healthPool = 0f, shieldPool = 0f, barrierPool = 0f;
            float oldMaxHealth = 0f, oldMaxShield = 0f, oldMaxBarrier = 0f;
            if (self)
            {
                health = self.healthComponent;
                oldMaxHealth = self.maxHealth;
                oldMaxShield = self.maxShield;
                oldMaxBarrier = ReadMaxBarrier(self, 0f);
                if (health)
                {
                    healthPool = health.health;
                    shieldPool = health.shield;
                    barrierPool = health.barrier;
                }
            }

            // The changes below are made after orig has computed the stats for this pass, so they
            // act on its fresh values.
            orig(self);
            if (!self) return;

            int angel, devil;
            // ReadExclusive first settles any clash between both buffs, so at most one of angel
            // and devil is non-zero here.
            ReadExclusive(self, out angel, out devil);

            if (angel > 0)
            {
                // Guaranteed crit lifts crit chance to at least 100 percent; triple crit only
                // raises a lower multiplier, so a multiplier already above 3 stays as it is.
                if (angel == DoubleDamage) self.damage *= 2f;
                else if (angel == GuaranteedCrit) self.crit = Mathf.Max(self.crit, 100f);
                else if (angel == TripleCrit && self.critMultiplier < 3f) self.critMultiplier = 3f;
                else if (angel == CooldownReduction && self.skillLocator)
                {
                    // Halves the cooldown scale of each of the four skills; ScaleCooldown skips a
                    // slot the locator does not fill.
                    ScaleCooldown(self.skillLocator.primary);
                    ScaleCooldown(self.skillLocator.secondary);
                    ScaleCooldown(self.skillLocator.utility);
                    ScaleCooldown(self.skillLocator.special);
                }
                ApplyExtraCombat(self);
                return;
            }

            // Slow multiplies movement speed by 0.7: a speed of 7 becomes 4.9.
            if (devil == Slow) self.moveSpeed *= 1f - 0.3f;
            else if (devil == HalfDamageDealt) self.damage *= 0.5f;
            else if (devil == NoCrit) self.crit = 0f;
            if (devil == HalfPools)
            {
                // Halves the maximums on every recalculation, so level-ups and item changes
                // still raise the cap.
                self.maxHealth *= 0.5f;
                self.maxShield *= 0.5f;
                // The barrier maximum is read after orig so halving uses the fresh value;
                // oldMaxBarrier is only the fallback when the property cannot be read.
                float halfBarrier = ReadMaxBarrier(self, oldMaxBarrier) * 0.5f;
                WriteMaxBarrier(self, halfBarrier);

                // Keeps the current pools from growing by more than their maximums did.
                if (!health) return;
                KeepPool(health, healthPool, health.health, oldMaxHealth, self.maxHealth, Pool.Health);
                KeepPool(health, shieldPool, health.shield, oldMaxShield, self.maxShield, Pool.Shield);
                KeepPool(health, barrierPool, health.barrier, oldMaxBarrier, halfBarrier, Pool.Barrier);
            }
            // Extras apply after the main curse, so their multipliers stack on it: Slow as the
            // main curse plus a HalfDamageDealt extra gives 0.7 speed and 0.5 damage.
            ApplyExtraCombat(self);
        }

        // Extra rolls from a higher effect level apply on top of the main one.
        private static void ApplyExtraCombat(CharacterBody self)
        {
            List<Roll> rolls;
            if (!self || !ExtraRolls.TryGetValue(MasterId(self), out rolls)) return;
            for (int i = 0; i < rolls.Count; i++) ApplyOneExtra(self, rolls[i]);
        }

        private static void ApplyOneExtra(CharacterBody self, Roll roll)
        {
            // Mirrors the main stat effects for one extra roll. The side comes from the roll
            // itself, not from the buffs, and HalfPools here halves the maxima only.
            if (roll.Angel)
            {
                if (roll.Effect == DoubleDamage) self.damage *= 2f;
                else if (roll.Effect == GuaranteedCrit) self.crit = Mathf.Max(self.crit, 100f);
                else if (roll.Effect == TripleCrit && self.critMultiplier < 3f) self.critMultiplier = 3f;
                else if (roll.Effect == CooldownReduction && self.skillLocator)
                {
                    ScaleCooldown(self.skillLocator.primary);
                    ScaleCooldown(self.skillLocator.secondary);
                    ScaleCooldown(self.skillLocator.utility);
                    ScaleCooldown(self.skillLocator.special);
                }
                return;
            }

            if (roll.Effect == Slow) self.moveSpeed *= 1f - 0.3f;
            else if (roll.Effect == HalfDamageDealt) self.damage *= 0.5f;
            else if (roll.Effect == NoCrit) self.crit = 0f;
            else if (roll.Effect == HalfPools)
            {
                self.maxHealth *= 0.5f;
                self.maxShield *= 0.5f;
                float halfBarrier = ReadMaxBarrier(self, 0f) * 0.5f;
                WriteMaxBarrier(self, halfBarrier);
            }
        }

        private static void ScaleCooldown(GenericSkill skill)
        {
            if (!skill) return;
            // When both the main roll and an extra carry cooldown reduction, this runs twice in
            // one pass and the scale ends at a quarter.
            skill.cooldownScale *= 0.5f;
        }

        // Lowers the pool by whatever it gained beyond the growth of its maximum.
        private static void KeepPool(HealthComponent health, float before, float after, float oldMax, float newMax, Pool pool)
        {
            // Example: health is 100 before and 150 after orig, and max health goes from 200 to
            // 220 after halving. Gained is 50 and allowed is 20, so 30 is taken off and health
            // becomes 120, then clamped to 0..220. A pool that grew no more than its maximum keeps
            // its new value apart from the clamp.
            float gained = after - before;
            float allowed = Mathf.Max(0f, newMax - oldMax);
            float value = after;
            if (gained > allowed) value -= gained - allowed;
            value = Mathf.Clamp(value, 0f, Mathf.Max(0f, newMax));
            // Writes through the network properties so clients receive the corrected pool.
            switch (pool)
            {
                case Pool.Health: health.Networkhealth = value; break;
                case Pool.Shield: health.Networkshield = value; break;
                default: health.Networkbarrier = value; break;
            }
        }

        /// <summary>
        /// Returns the fallback when the property was not found, the body is gone, or the getter
        /// yields something other than a float.
        /// </summary>
        private static float ReadMaxBarrier(CharacterBody body, float fallback)
        {
            if (MaxBarrierProperty == null || !body) return fallback;
            object value = MaxBarrierProperty.GetValue(body);
            return value is float barrier ? barrier : fallback;
        }

        private static void WriteMaxBarrier(CharacterBody body, float value)
        {
            if (MaxBarrierProperty == null || !body) return;
            MaxBarrierProperty.SetValue(body, value);
        }

        // --- damage taken ---

        private static void OnTakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Rejected hits pass to orig untouched. Every change is made on damageInfo before
            // orig, so the game works with the adjusted values.
            if (damageInfo != null && !damageInfo.rejected)
            {
                if (self && self.body)
                {
                    int angel, devil;
                    ReadExclusive(self.body, out angel, out devil);
                    // Victim side: half damage taken, from the main blessing or any extra, halves
                    // the incoming damage, for example 80 to 40.
                    if (angel == HalfDamageTaken || HasExtraRoll(self.body, true, HalfDamageTaken))
                        damageInfo.damage *= 0.5f;
                }

                // Attacker side: a hit whose attacker has no CharacterBody skips the curse checks.
                CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
                if (attackerBody)
                {
                    int angel, devil;
                    ReadExclusive(attackerBody, out angel, out devil);
                    // No crit turns a critical hit back into a normal one; the crit nerf leaves
                    // it at 10%; the on-hit curse removes the proc coefficient, crit or not.
                    if ((devil == NoCrit || HasExtraRoll(attackerBody, false, NoCrit)) && damageInfo.crit)
                    {
                        // Divides the crit multiplier back out: a 200 crit at multiplier 2 drops
                        // to 100, the normal-hit value. A multiplier under 1 is treated as 1, so
                        // this step never raises damage.
                        float multiplier = Mathf.Max(1f, attackerBody.critMultiplier);
                        damageInfo.damage /= multiplier;
                        damageInfo.crit = false;
                    }
                    else if ((devil == CritNerf || HasExtraRoll(attackerBody, false, CritNerf)) && damageInfo.crit)
                        damageInfo.damage *= 0.1f;
                    if (devil == NoOnHit || HasExtraRoll(attackerBody, false, NoOnHit))
                        damageInfo.procCoefficient = 0f;
                }
            }
            orig(self, damageInfo);
        }

        // --- healing ---

        private static float OnHeal(On.RoR2.HealthComponent.orig_Heal orig, HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            // Blocking returns 0 as the healed amount, so callers see no health gained; the main
            // and extra no-heal curses both count.
            if (self && self.body && (Devil(self.body) == NoHeal || HasExtraRoll(self.body, false, NoHeal))) return 0f;
            return orig(self, amount, procChainMask, nonRegen);
        }

        private static float OnHealFraction(On.RoR2.HealthComponent.orig_HealFraction orig, HealthComponent self, float fraction, ProcChainMask procChainMask)
        {
            if (self && self.body && (Devil(self.body) == NoHeal || HasExtraRoll(self.body, false, NoHeal))) return 0f;
            return orig(self, fraction, procChainMask);
        }

        // --- gold ---

        // The one-argument overload calls the two-argument one, so the flag keeps the amount
        // from being scaled twice.
        private static void OnGiveMoney(On.RoR2.CharacterMaster.orig_GiveMoney_uint orig, CharacterMaster self, uint amount)
        {
            // The flag is cleared in finally so an exception inside orig cannot leave later gold
            // unscaled.
            _goldFromObsolete = true;
            try { orig(self, ScaleGold(self, amount)); }
            finally { _goldFromObsolete = false; }
        }

        private static void OnGiveMoneyBypass(On.RoR2.CharacterMaster.orig_GiveMoney_uint_bool orig, CharacterMaster self, uint amount, bool bypassStatManager)
        {
            // Direct calls to this overload are scaled here; calls arriving through the
            // one-argument overload were scaled already.
            if (!_goldFromObsolete) amount = ScaleGold(self, amount);
            orig(self, amount, bypassStatManager);
        }

        // --- kill effects ---

        // While a cursed killer's death handling runs, its inventory reports no items.
        private static void OnCharacterDeath(On.RoR2.GlobalEventManager.orig_OnCharacterDeath orig, GlobalEventManager self, DamageReport damageReport)
        {
            // Both flags are saved and restored, so a death handled inside another death's
            // handling puts the outer killer's suppression back afterwards.
            CharacterBody killer = damageReport != null ? damageReport.attackerBody : null;
            bool wasNoOnKill = killer && (Devil(killer) == NoOnKill || HasExtraRoll(killer, false, NoOnKill));
            CharacterMaster previousMaster = _suppressMaster;
            bool previous = _suppressKillItems;
            if (wasNoOnKill)
            {
                _suppressKillItems = true;
                // IsSuppressed matches only this killer's inventory, so the victim's and everyone
                // else's item counts stay normal.
                _suppressMaster = damageReport.attackerMaster;
            }
            try { orig(self, damageReport); }
            finally { _suppressKillItems = previous; _suppressMaster = previousMaster; }
        }

        // The killer's own on-kill handling is skipped under the kill-effects curse.
        private static void OnKilledOther(On.RoR2.CharacterBody.orig_OnKilledOtherServer orig, CharacterBody self, DamageReport damageReport)
        {
            if (self && (Devil(self) == NoOnKill || HasExtraRoll(self, false, NoOnKill))) return;
            orig(self, damageReport);
        }

        private static int OnItemCountIndex(On.RoR2.Inventory.orig_GetItemCountEffective_ItemIndex orig, Inventory self, ItemIndex itemIndex)
        {
            // Returns 0 for every item while suppressed, so any item check on the killer during
            // death handling finds nothing.
            if (IsSuppressed(self)) return 0;
            return orig(self, itemIndex);
        }

        private static int OnItemCountDef(On.RoR2.Inventory.orig_GetItemCountEffective_ItemDef orig, Inventory self, ItemDef itemDef)
        {
            if (IsSuppressed(self)) return 0;
            return orig(self, itemDef);
        }

        // --- equipment ---

        private static bool OnEquipmentReady(On.RoR2.EquipmentSlot.orig_ExecuteIfReady orig, EquipmentSlot self)
        {
            // Checks the main curse only; Maintain also zeroes the stock for an extra NoEquipment
            // roll.
            if (self && self.characterBody && Devil(self.characterBody) == NoEquipment) return false;
            return orig(self);
        }

        private static void OnEquipmentExecute(On.RoR2.EquipmentSlot.orig_Execute orig, EquipmentSlot self)
        {
            if (self && self.characterBody && Devil(self.characterBody) == NoEquipment) return;
            orig(self);
        }

        // --- status effects ---

        // The debuff-immunity blessing refuses every new debuff.
        private static void OnAddBuffIndex(On.RoR2.CharacterBody.orig_AddBuff_BuffIndex orig, CharacterBody self, BuffIndex buffType)
        {
            // The catalog lookup turns the index into a definition; BlocksDebuff returns false for
            // a null definition, so unknown indexes pass.
            if (BlocksDebuff(self, BuffCatalog.GetBuffDef(buffType))) return;
            orig(self, buffType);
        }

        private static void OnAddBuffDef(On.RoR2.CharacterBody.orig_AddBuff_BuffDef orig, CharacterBody self, BuffDef buffDef)
        {
            if (BlocksDebuff(self, buffDef)) return;
            orig(self, buffDef);
        }

        private static void OnAddTimedBuff(On.RoR2.CharacterBody.orig_AddTimedBuff_BuffDef_float orig, CharacterBody self, BuffDef buffDef, float duration)
        {
            if (BlocksDebuff(self, buffDef)) return;
            orig(self, buffDef, duration);
        }

        /// <summary>
        /// Each hooked overload applies the same check before handing the buff on.
        /// </summary>
        private static void OnAddTimedBuffStacks(On.RoR2.CharacterBody.orig_AddTimedBuff_BuffDef_float_int orig, CharacterBody self, BuffDef buffDef, float duration, int maxStacks)
        {
            if (BlocksDebuff(self, buffDef)) return;
            orig(self, buffDef, duration, maxStacks);
        }

        private static void OnAddTimedBuffIndex(On.RoR2.CharacterBody.orig_AddTimedBuff_BuffIndex_float orig, CharacterBody self, BuffIndex buffIndex, float duration)
        {
            if (BlocksDebuff(self, BuffCatalog.GetBuffDef(buffIndex))) return;
            orig(self, buffIndex, duration);
        }

        // --- rolling ---

        private static void RollAll(float duration)
        {
            // The live list of player controllers; entries without a master or living body are
            // skipped by Apply and RollPlayer.
            ReadOnlyCollection<PlayerCharacterMasterController> players = PlayerCharacterMasterController.instances;

            // Without the shared effect every player rolls separately.
            if (!SharedEffect)
            {
                _hasSharedRoll = false;
                for (int i = 0; i < players.Count; i++) RollPlayer(players[i], duration);
                return;
            }

            // The first living player's body drives the pick, so its skills decide whether Disable
            // Skill is possible and which slot gets locked for everyone.
            CharacterBody first = null;
            for (int i = 0; i < players.Count; i++)
            {
                CharacterBody body = players[i]?.master?.GetBody();
                if (body && body.healthComponent && body.healthComponent.alive) { first = body; break; }
            }
            // With nobody alive no roll is made, and _hasSharedRoll keeps whatever value it had.
            if (!first) return;

            _sharedRoll = MakeRoll(first);
            // The item is picked once, so every player gets the same one.
            if (_sharedRoll.Angel && _sharedRoll.Effect == CommonItem) _sharedRoll.Item = PickRandomItem();
            _hasSharedRoll = true;
            bool announced = false;
            for (int i = 0; i < players.Count; i++)
            {
                // Announced once for all rather than per player, and only when at least one player
                // actually received the roll.
                if (!Apply(players[i], _sharedRoll, duration)) continue;
                announced = true;
            }
            if (announced) AnnounceEveryone(_sharedRoll);

            // Each further effect level adds a roll that differs from the one before it,
            // with its own message.
            int count = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.AngelDevil);
            // Each extra only has to differ from the roll just before it, not from every earlier
            // one.
            Roll previous = _sharedRoll;
            for (int extra = 1; extra < count; extra++)
            {
                Roll other = DifferentRoll(first, previous);
                bool sent = false;
                for (int i = 0; i < players.Count; i++)
                {
                    if (!ApplyAlongside(players[i], other, duration)) continue;
                    sent = true;
                }
                if (sent) AnnounceEveryone(other);
                previous = other;
            }
        }

        // Living players who hold neither buff (for example after respawning) get one.
        private static void EnsureMissing(float duration)
        {
            ReadOnlyCollection<PlayerCharacterMasterController> players = PlayerCharacterMasterController.instances;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerCharacterMasterController player = players[i];
                CharacterBody body = player?.master?.GetBody();
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                // A player holding any count of either buff is left alone, so this only fills
                // gaps.
                if (Count(body, AngelBuff) != 0 || Count(body, DevilBuff) != 0) continue;

                // In shared mode the player gets the stored roll with its item and slot rather
                // than a fresh one. Only the main roll is given here; Apply clears this player's
                // extras and none are added back.
                if (SharedEffect && _hasSharedRoll)
                {
                    if (Apply(player, _sharedRoll, duration)) Announce(player, _sharedRoll.Angel, Label(_sharedRoll), _sharedRoll.Item);
                }
                else RollPlayer(player, duration);
            }
        }

        private static void RollPlayer(PlayerCharacterMasterController player, float duration)
        {
            CharacterBody body = player?.master?.GetBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;

            Roll roll = MakeRoll(body);
            if (roll.Angel && roll.Effect == CommonItem) roll.Item = PickRandomItem();
            if (Apply(player, roll, duration)) Announce(player, roll.Angel, Label(roll), roll.Item);

            // Each further effect level gives this player another effect alongside this one.
            int count = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.AngelDevil);
            Roll previous = roll;
            for (int extra = 1; extra < count; extra++)
            {
                Roll other = DifferentRoll(body, previous);
                if (ApplyAlongside(player, other, duration)) Announce(player, other.Angel, Label(other), other.Item);
                previous = other;
            }
        }

        // A roll from the side the stage picked.
        private static Roll MakeRoll(CharacterBody body)
        {
            // The stage side decides the pool: a blessed stage draws from all thirteen blessings
            // with equal chance, while a cursed stage filters curses for this body.
            if (_stageBlessed)
                return new Roll { Angel = true, Effect = AngelEffects[UnityEngine.Random.Range(0, AngelEffects.Length)], Item = ItemIndex.None };
            int picked = PickDevil(body);
            // Slot stays 0 unless Disable Skill was picked.
            return new Roll { Angel = false, Effect = picked,
                Slot = picked == DisableSkill ? PickSkill(body) : 0, Item = ItemIndex.None };
        }

        // Returns false when the buff was refused (missing/dead) so no notice goes out for it.
        // A new roll replaces an old one rather than stacking.
        private static bool Apply(PlayerCharacterMasterController player, Roll roll, float duration)
        {
            CharacterBody body = player?.master?.GetBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive || !AngelBuff || !DevilBuff) return false;

            // The old curse is read before anything is cleared, so its status, skill lock and
            // equipment lock can be undone.
            int oldDevil = Count(body, DevilBuff);
            // A new main roll drops every extra roll of this master; the callers add fresh extras
            // right after.
            ExtraRolls.Remove(MasterId(body));

            // A locked skill comes back unless the new roll locks the same one again.
            int oldSkill = Count(body, SkillBuff);
            // Example: the old curse locked slot 2. A new curse locking slot 2 keeps it locked,
            // while a blessing or a curse on slot 3 refills slot 2.
            if (oldDevil == DisableSkill && (roll.Angel || roll.Effect != DisableSkill || roll.Slot != oldSkill))
                RestoreSkill(body, oldSkill);
            ClearStatus(body, oldDevil);
            // Any revive from the previous roll is taken back first; a new Revive roll grants a
            // fresh one below.
            RevokeRevive(body);
            // The side is recorded before the buff counts change, so an exclusivity check during
            // the switch keeps the new side.
            ActiveSide[MasterId(body)] = roll.Angel;

            if (roll.Angel)
            {
                // The opposite buff is zeroed before the new count is set, so both never hold
                // counts at the same moment.
                body.SetBuffCount(DevilBuff.buffIndex, 0);
                body.SetBuffCount(SkillBuff.buffIndex, 0);
                body.SetBuffCount(AngelBuff.buffIndex, roll.Effect);
                if (roll.Effect == DebuffImmune) StripDebuffs(body);
                else if (roll.Effect == CommonItem) GiveCommon(body, roll.Item);
                else if (roll.Effect == Revive) GrantRevive(body);
            }
            else
            {
                body.SetBuffCount(AngelBuff.buffIndex, 0);
                body.SetBuffCount(DevilBuff.buffIndex, roll.Effect);
                // SkillBuff's count records the locked slot, 0 when the curse is not Disable
                // Skill.
                body.SetBuffCount(SkillBuff.buffIndex, roll.Slot);
                // Burn and bleed are inflicted once per roll; NoHeal adds the game's
                // healing-disabled buff for the roll's duration.
                if (roll.Effect == Burn) ApplyStatus(body, DotController.DotIndex.Burn);
                else if (roll.Effect == Bleed) ApplyStatus(body, DotController.DotIndex.Bleed);
                else if (roll.Effect == NoHeal) body.AddTimedBuff(RoR2Content.Buffs.HealingDisabled, duration);
            }

            // Equipment stock comes back only when the old curse was NoEquipment and the new roll
            // is not.
            if (oldDevil == NoEquipment && Count(body, DevilBuff) != NoEquipment) RestoreEquipment(body);

            // The double-chest blessing opens a window for the next chest; any other roll closes it.
            int masterId = MasterId(body);
            if (roll.Angel && roll.Effect == DoubleChest && RoR2.Run.instance)
            {
                ChestReady[masterId] = true;
                // The deadline is on the run stopwatch: a blessing at 100 s closes its window at
                // 130 s.
                ChestDeadline[masterId] = RoR2.Run.instance.GetRunStopwatch() + ChestSeconds;
            }
            else { ChestReady.Remove(masterId); ChestDeadline.Remove(masterId); }
            // Forces RecalculateStats so stat blessings and curses take effect at once.
            body.MarkAllStatsDirty();
            return true;
        }

        // The other effect for an upgraded roll: rolled once more if it matches the previous one.
        private static Roll DifferentRoll(CharacterBody body, Roll previous)
        {
            // Only one reroll is tried, so a repeat of the previous roll can still come out.
            Roll roll = MakeRoll(body);
            if (roll.Angel == previous.Angel && roll.Effect == previous.Effect) roll = MakeRoll(body);
            if (roll.Angel && roll.Effect == CommonItem) roll.Item = PickRandomItem();
            return roll;
        }

        // Does not touch the main roll. The extra is stored and read inside every
        // RecalculateStats.
        private static bool ApplyAlongside(PlayerCharacterMasterController player, Roll roll, float duration)
        {
            // Unlike Apply, nothing is cleared and no buff count changes; the roll lives only in
            // ExtraRolls until the next main roll.
            CharacterBody body = player?.master?.GetBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive) return false;

            int id = MasterId(body);
            List<Roll> kept;
            if (!ExtraRolls.TryGetValue(id, out kept)) { kept = new List<Roll>(); ExtraRolls[id] = kept; }
            kept.Add(roll);

            if (roll.Angel)
            {
                if (roll.Effect == DebuffImmune) StripDebuffs(body);
                else if (roll.Effect == CommonItem) GiveCommon(body, roll.Item);
                else if (roll.Effect == Revive) GrantRevive(body);
                // Opens a chest window only if none is open yet.
                else if (roll.Effect == DoubleChest && RoR2.Run.instance && !ChestReady.ContainsKey(id))
                {
                    ChestReady[id] = true;
                    ChestDeadline[id] = RoR2.Run.instance.GetRunStopwatch() + ChestSeconds;
                }
            }
            else if (roll.Effect == Burn) ApplyStatus(body, DotController.DotIndex.Burn);
            else if (roll.Effect == Bleed) ApplyStatus(body, DotController.DotIndex.Bleed);
            else if (roll.Effect == NoHeal) body.AddTimedBuff(RoR2Content.Buffs.HealingDisabled, duration);
            // Kept locked afterwards by Maintain.
            else if (roll.Effect == DisableSkill) LockSkill(body, roll.Slot);

            body.MarkAllStatsDirty();
            return true;
        }

        /// <summary>
        /// True when the body holds an extra roll of this side and effect.
        /// </summary>
        private static bool HasExtraRoll(CharacterBody body, bool angel, int effect)
        {
            List<Roll> rolls;
            if (!body || !ExtraRolls.TryGetValue(MasterId(body), out rolls)) return false;
            for (int i = 0; i < rolls.Count; i++)
                if (rolls[i].Angel == angel && rolls[i].Effect == effect) return true;
            return false;
        }

        // Disable Skill is left out for a body without skills, and while a burn or bleed is
        // held neither of them is rolled.
        private static int PickDevil(CharacterBody body)
        {
            bool hasSkill = HasAnySkill(body);
            int heldCount = Count(body, DevilBuff);
            // Example: while the main curse is Burn, Burn and Bleed leave the pool, so 11 curses
            // remain, or 10 for a body without skills; with the current list the pool never drops
            // below ten.
            bool dropDots = heldCount == Burn || heldCount == Bleed;
            List<int> pool = new List<int>(DevilEffects.Length);
            for (int i = 0; i < DevilEffects.Length; i++)
            {
                if (DevilEffects[i] == DisableSkill && !hasSkill) continue;
                if (dropDots && (DevilEffects[i] == Burn || DevilEffects[i] == Bleed)) continue;
                pool.Add(DevilEffects[i]);
            }
            // Nothing left to pick: slow the player instead.
            if (pool.Count == 0) return Slow;
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        // --- upkeep: cleansing, skill and equipment locks, auras ---

        private static void Maintain()
        {
            // The timers build up across ticks: at a 0.02 s step, cleansing happens every 25 ticks
            // and aura pulses every 50.
            _cleanseTimer += Time.fixedDeltaTime;
            bool cleanse = _cleanseTimer >= 0.5f;
            if (cleanse) _cleanseTimer = 0f;
            _auraTimer += Time.fixedDeltaTime;
            bool pulse = _auraTimer >= 1f;
            if (pulse) _auraTimer = 0f;

            // Walks every character body, not only players. A body with neither buff falls into
            // the curse branch with devil 0, so only its extras are checked.
            ReadOnlyCollection<CharacterBody> instances = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < instances.Count; i++)
            {
                CharacterBody body = instances[i];
                if (!body) continue;

                int angel, devil;
                ReadExclusive(body, out angel, out devil);

                if (angel != 0)
                {
                    if (pulse && (angel == DamageAura || HasExtraRoll(body, true, DamageAura))) PulseDamageAura(body);
                    if (pulse && (angel == SlowAura || HasExtraRoll(body, true, SlowAura))) PulseSlowAura(body);
                    if ((angel == DebuffImmune || HasExtraRoll(body, true, DebuffImmune)) && cleanse) StripDebuffs(body);
                }
                else
                {
                    if (devil == NoEquipment || HasExtraRoll(body, false, NoEquipment))
                    {
                        EquipmentSlot slot = body.equipmentSlot;
                        // Empties the equipment stock on every tick so it cannot be used while the
                        // curse lasts.
                        if (slot) slot.stock = 0;
                    }
                    // Re-locks the slot on every tick, alongside the skill hooks.
                    if (devil == DisableSkill) LockSkill(body, Count(body, SkillBuff));
                    // Extra rolls can lock a skill too.
                    List<Roll> others;
                    if (ExtraRolls.TryGetValue(MasterId(body), out others))
                        for (int j = 0; j < others.Count; j++)
                            if (!others[j].Angel && others[j].Effect == DisableSkill)
                                LockSkill(body, others[j].Slot);
                }
            }
        }

        /// <summary>
        /// Only players' bodies are checked, and deadlines are compared against the run stopwatch.
        /// </summary>
        private static void ExpireTimedEffects()
        {
            if (!Run.instance) return;
            float now = Run.instance.GetRunStopwatch();
            ReadOnlyCollection<PlayerCharacterMasterController> players = PlayerCharacterMasterController.instances;
            for (int i = 0; i < players.Count; i++)
            {
                CharacterBody body = players[i]?.master?.GetBody();
                if (!body) continue;
                int id = MasterId(body);
                float reviveDeadline;
                // RevokeRevive drops the deadline and, if the life is still unspent, the item.
                if (ReviveDeadline.TryGetValue(id, out reviveDeadline) && now >= reviveDeadline) RevokeRevive(body);
                float chestDeadline;
                if (ChestDeadline.TryGetValue(id, out chestDeadline) && now >= chestDeadline)
                {
                    ChestDeadline.Remove(id);
                    ChestReady.Remove(id);
                }
            }
        }

        /// <summary>
        /// Damage is half the holder's damage stat, at least 0.5. Proc coefficient 0 and crit off
        /// keep the pulse from triggering items, no falloff gives full damage across the whole
        /// radius, and NeverHitSelf keeps it off the holder.
        /// </summary>
        private static void PulseDamageAura(CharacterBody body)
        {
            BlastAttack attack = new BlastAttack
            {
                attacker = body.gameObject,
                inflictor = body.gameObject,
                teamIndex = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player,
                position = body.corePosition,
                radius = DamageAuraRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = Mathf.Max(1f, body.damage) * DamageAuraCoefficient,
                crit = false,
                procChainMask = default(ProcChainMask),
                procCoefficient = 0f,
                damageColorIndex = DamageColorIndex.Void,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                baseForce = 0f,
            };
            attack.Fire();
        }

        /// <summary>
        /// Gathers hurtboxes within 12 units and gives each enemy body a 1.25 s Slow60; the next
        /// pulse, one second later, refreshes it, so the slow stays on while they remain near.
        /// </summary>
        private static void PulseSlowAura(CharacterBody body)
        {
            if (!body.teamComponent) return;
            Collider[] hits = Physics.OverlapSphere(body.corePosition, SlowAuraRadius, LayerIndex.entityPrecise.mask);
            for (int i = 0; i < hits.Length; i++)
            {
                HurtBox hurtBox = hits[i].GetComponent<HurtBox>();
                CharacterBody target = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.body : null;
                if (!target || target == body || !target.teamComponent) continue;
                if (target.teamComponent.teamIndex == body.teamComponent.teamIndex) continue;
                target.AddTimedBuff(RoR2Content.Buffs.Slow60, 1.25f);
            }
        }

        // --- accuracy aura ---

        private static void OnBulletFire(On.RoR2.BulletAttack.orig_Fire orig, BulletAttack self)
        {
            WidenSpread(self);
            orig(self);
        }

        private static void OnBulletFireArgs(On.RoR2.BulletAttack.orig_Fire_FireArgs orig, BulletAttack self, BulletAttack.FireArgs fireArgs)
        {
            WidenSpread(self);
            orig(self, fireArgs);
        }

        /// <summary>
        /// Raises both spread bounds to at least the aura values and never narrows a spread that is
        /// already wider.
        /// </summary>
        private static void WidenSpread(BulletAttack attack)
        {
            if (attack == null || !attack.owner || !InAccuracyAura(attack.owner)) return;
            attack.minSpread = Mathf.Max(attack.minSpread, 4.2f);
            attack.maxSpread = Mathf.Max(attack.maxSpread, AccuracySpreadDegrees);
        }

        private static void OnFireProjectile(On.RoR2.Projectile.ProjectileManager.orig_FireProjectile_FireProjectileInfo orig, ProjectileManager self, FireProjectileInfo fireProjectileInfo)
        {
            if (fireProjectileInfo.owner && InAccuracyAura(fireProjectileInfo.owner))
            {
                // Turns the projectile by a random yaw of up to 12 degrees either way; multiplying
                // on the right rotates around the projectile's own up axis.
                float yaw = UnityEngine.Random.Range(-AccuracySpreadDegrees, AccuracySpreadDegrees);
                fireProjectileInfo.rotation *= Quaternion.Euler(0f, yaw, 0f);
            }
            orig(self, fireProjectileInfo);
        }

        // True when an attacker of another team stands near a player with the accuracy aura.
        private static bool InAccuracyAura(GameObject attacker)
        {
            CharacterBody attackerBody = attacker.GetComponent<CharacterBody>();
            if (!attackerBody) return false;
            ReadOnlyCollection<PlayerCharacterMasterController> players = PlayerCharacterMasterController.instances;
            for (int i = 0; i < players.Count; i++)
            {
                CharacterBody holder = players[i]?.master?.GetBody();
                if (!holder || holder == attackerBody) continue;
                if (Angel(holder) != AccuracyAura && !HasExtraRoll(holder, true, AccuracyAura)) continue;
                // The team check only skips when both sides have a team component and they match;
                // a body without one is treated as an enemy.
                if (holder.teamComponent && attackerBody.teamComponent && holder.teamComponent.teamIndex == attackerBody.teamComponent.teamIndex) continue;
                if (Vector3.Distance(holder.corePosition, attackerBody.corePosition) <= AccuracyAuraRadius) return true;
            }
            return false;
        }

        // --- items ---

        // Mostly a common item, sometimes uncommon, rarely legendary; other tiers are the fallback.
        private static ItemIndex PickRandomItem()
        {
            // A Random.value below 0.88 tries tier 1 first (88 percent), below 0.98 tier 2 (10
            // percent), else tier 3 (2 percent). An empty or itemless list falls through to the
            // next tier, and ItemIndex.None comes back with no run or when all three fail.
            Run run = Run.instance;
            if (!run) return ItemIndex.None;
            float roll = UnityEngine.Random.value;
            List<PickupIndex> first, second, third;
            if (roll < 0.88f)
            {
                first = run.availableTier1DropList;
                second = run.availableTier2DropList;
                third = run.availableTier3DropList;
            }
            else if (roll < 0.98f)
            {
                first = run.availableTier2DropList;
                second = run.availableTier1DropList;
                third = run.availableTier3DropList;
            }
            else
            {
                first = run.availableTier3DropList;
                second = run.availableTier1DropList;
                third = run.availableTier2DropList;
            }
            ItemIndex item = PickFromDropList(first);
            if (item != ItemIndex.None) return item;
            item = PickFromDropList(second);
            if (item != ItemIndex.None) return item;
            return PickFromDropList(third);
        }

        private static ItemIndex PickFromDropList(List<PickupIndex> list)
        {
            if (list == null || list.Count == 0) return ItemIndex.None;
            // Up to eight random draws, skipping pickups that are not items; after eight misses
            // the list counts as empty.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                PickupDef def = PickupCatalog.GetPickupDef(list[UnityEngine.Random.Range(0, list.Count)]);
                if (def != null && def.itemIndex != ItemIndex.None) return def.itemIndex;
            }
            return ItemIndex.None;
        }

        /// <summary>
        /// Falls back from the body's inventory to the master's; ItemIndex.None from a failed pick
        /// gives nothing.
        /// </summary>
        private static void GiveCommon(CharacterBody body, ItemIndex item)
        {
            if (item == ItemIndex.None) return;
            Inventory inventory = body.inventory ? body.inventory : body.master ? body.master.inventory : null;
            if (!inventory) return;
            ItemFlow.RunSuppressed(() => inventory.GiveItemPermanent(item, 1));
        }

        /// <summary>
        /// Language.GetString returns the token itself when no translation exists, so an
        /// untranslated item yields null and FormatEffect leaves the name off.
        /// </summary>
        private static string ItemDisplayName(ItemIndex item)
        {
            if (item == ItemIndex.None) return null;
            ItemDef def = ItemCatalog.GetItemDef(item);
            if (!def) return null;
            string name = Language.GetString(def.nameToken);
            if (string.IsNullOrEmpty(name) || name == def.nameToken) return null;
            return name;
        }

        // --- double chest ---

        private static void OnInteractionBegin(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig, PurchaseInteraction self, Interactor activator)
        {
            // Checked before orig so affordability and availability are judged before the purchase
            // changes them.
            if (NetworkServer.active && self && activator) TryMarkDoubleChest(self, activator);
            orig(self, activator);
        }

        private static void TryMarkDoubleChest(PurchaseInteraction purchase, Interactor activator)
        {
            if (!purchase.CanBeAffordedByInteractor(activator) || purchase.GetInteractability(activator) != Interactability.Available) return;
            // The chest component may sit on the purchase object, a child or a parent.
            ChestBehavior chest = purchase.GetComponent<ChestBehavior>()
                ?? purchase.GetComponentInChildren<ChestBehavior>()
                ?? purchase.GetComponentInParent<ChestBehavior>();
            // Opened and equipment chests never count, so the window stays open for an item chest.
            if (!chest || chest.isChestOpened || IsEquipmentChest(chest)) return;

            CharacterBody body = activator.GetComponent<CharacterBody>();
            if (!body || (Angel(body) != DoubleChest && !HasExtraRoll(body, true, DoubleChest))) return;
            int id = MasterId(body);
            bool ready;
            // One chest per window: ready turns false after marking, and the deadline is dropped
            // because there is nothing left to expire.
            if (!ChestReady.TryGetValue(id, out ready) || !ready) return;

            // The chest is marked by instance id; OnChestDrop consumes the mark.
            DoubledChests.Add(chest.GetInstanceID());
            ChestReady[id] = false;
            ChestDeadline.Remove(id);
        }

        /// <summary>
        /// Counts as equipment if the chest's or drop table's name contains "Equipment" in any
        /// case, or if its current pickup is an equipment and not an item.
        /// </summary>
        private static bool IsEquipmentChest(ChestBehavior chest)
        {
            if (NameHasEquipment(chest) || NameHasEquipment(chest.dropTable)) return true;
            if (!chest.currentPickup.isValid) return false;
            PickupDef def = PickupCatalog.GetPickupDef(chest.currentPickup.pickupIndex);
            return def != null && def.equipmentIndex != EquipmentIndex.None && def.itemIndex == ItemIndex.None;
        }

        private static bool NameHasEquipment(UnityEngine.Object obj)
        {
            if (!obj) return false;
            string name = obj.name;
            return !string.IsNullOrEmpty(name) && name.IndexOf("Equipment", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void OnChestDrop(On.RoR2.ChestBehavior.orig_ItemDrop orig, ChestBehavior self)
        {
            // Remove both tests and clears the mark, so only one drop is doubled; a drop count of
            // 0 or 1 becomes 2, and 3 becomes 6.
            if (self && DoubledChests.Remove(self.GetInstanceID()))
                self.dropCount = Mathf.Max(1, self.dropCount) * 2;
            orig(self);
        }

        // --- revive ---

        private static void GrantRevive(CharacterBody body)
        {
            // Gives one Extra Life and snapshots the resulting count, so with one already held the
            // snapshot is 2. The deadline is only set while a run exists.
            Inventory inventory = body.inventory ? body.inventory : body.master ? body.master.inventory : null;
            if (!inventory) return;
            ItemFlow.RunSuppressed(() => inventory.GiveItemPermanent(RoR2Content.Items.ExtraLife.itemIndex, 1));
            ReviveSnapshots[MasterId(body)] = inventory.GetItemCountPermanent(RoR2Content.Items.ExtraLife.itemIndex);
            if (Run.instance) ReviveDeadline[MasterId(body)] = Run.instance.GetRunStopwatch() + ReviveSeconds;
        }

        // Takes the granted life back, unless it has been used up in the meantime.
        private static void RevokeRevive(CharacterBody body)
        {
            int id = MasterId(body);
            ReviveDeadline.Remove(id);
            int snapshot;
            if (!ReviveSnapshots.TryGetValue(id, out snapshot)) return;
            ReviveSnapshots.Remove(id);
            Inventory inventory = body.inventory ? body.inventory : body.master ? body.master.inventory : null;
            if (!inventory) return;
            int count = inventory.GetItemCountPermanent(RoR2Content.Items.ExtraLife.itemIndex);
            // Example: snapshot 2. If a life was used the count is 1, below the snapshot, so
            // nothing is removed; at 2 or more, one life is taken back.
            if (count >= snapshot && count > 0)
                ItemFlow.RunSuppressed(() => inventory.RemoveItemPermanent(RoR2Content.Items.ExtraLife.itemIndex, 1));
        }

        private static int MasterId(CharacterBody body)
        {
            // Keyed on the master so state follows the player across new bodies; a body without a
            // master falls back to its own id.
            return body.master ? body.master.GetInstanceID() : body.GetInstanceID();
        }

        // --- skills ---

        // Empties the stock of the skill in the given slot.
        private static void LockSkill(CharacterBody body, int slot)
        {
            // Slot numbers 1 to 4 map to primary through special; any other value, 0 included,
            // locks nothing here, while IsLockedSkill treats other values as all skills.
            SkillLocator locator = body.skillLocator;
            if (!locator) return;
            GenericSkill skill = null;
            switch (slot)
            {
                case 1: skill = locator.primary; break;
                case 2: skill = locator.secondary; break;
                case 3: skill = locator.utility; break;
                case 4: skill = locator.special; break;
            }
            if (!skill) return;
            skill.stock = 0;
            skill.rechargeStopwatch = 0f;
        }

        // One of the body's skills - primary, secondary, utility or special - taken at random.
        private static int PickSkill(CharacterBody body)
        {
            // Returns 1 when the body has no skills; MakeRoll only calls this for Disable Skill,
            // which PickDevil leaves out for such bodies.
            List<int> slots = new List<int>(4);
            SkillLocator locator = body.skillLocator;
            if (locator)
            {
                if (locator.primary) slots.Add(1);
                if (locator.secondary) slots.Add(2);
                if (locator.utility) slots.Add(3);
                if (locator.special) slots.Add(4);
            }
            if (slots.Count == 0) return 1;
            return slots[UnityEngine.Random.Range(0, slots.Count)];
        }

        // Whether the body has any skill that could be disabled.
        private static bool HasAnySkill(CharacterBody body)
        {
            SkillLocator locator = body ? body.skillLocator : null;
            return locator && (locator.primary || locator.secondary || locator.utility || locator.special);
        }

        private static void ApplyStatus(CharacterBody body, DotController.DotIndex index)
        {
            // The dot lasts the DamageWindow its strength is tuned over, so it deals the budget
            // once, however long the curse lasts.
            float window = DamageWindow();
            // Example at level 1: the window is 20 s and the dot is scaled to deal 30 percent of
            // max health over it.
            float damageMultiplier = StatusMultiplier(body, index, window);
            DotController.InflictDot(body.gameObject, body.gameObject, body.mainHurtBox, default(ProcChainMask), index, window, damageMultiplier);
        }

        // The 20-second damage budget is split across the rolls of the effect level.
        private static float DamageWindow()
        {
            // Level 2 gives 10 s per roll; a level of 0 or below is treated as 1.
            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.AngelDevil);
            return DamageWindowSeconds / Mathf.Max(1, level);
        }

        // Scales the dot so that over the window it deals a fixed fraction of max health,
        // rather than an amount tied to the damage stat.
        private static float StatusMultiplier(CharacterBody body, DotController.DotIndex index, float duration)
        {
            // Example: max health 200 gives a budget of 60. For a dot ticking every 0.5 s at
            // coefficient 1 with damage 10 over 20 s, that is 40 ticks, a total of 400 and a
            // multiplier of 0.15. Without a usable dot definition, budget over damage, here 6, is
            // returned instead.
            DotController.DotDef def = DotController.GetDotDef(index);
            float damage = Mathf.Max(1f, body.damage);
            float budget = Mathf.Max(1f, body.maxHealth) * StatusHealthFraction;
            if (def == null || def.interval <= 0.01f || def.damageCoefficient <= 0f)
                return budget / damage;

            float ticks = Mathf.Max(1f, duration / def.interval);
            float total = ticks * def.damageCoefficient * damage;
            return total > 0f ? budget / total : 0f;
        }

        private static void ClearStatus(CharacterBody body, int devil)
        {
            // Undoes only the direct status of the given curse; skill and equipment locks are
            // restored by the callers.
            if (devil == Burn) RemoveDot(body, DotController.DotIndex.Burn);
            else if (devil == Bleed) RemoveDot(body, DotController.DotIndex.Bleed);
            else if (devil == NoHeal) body.SetBuffCount(RoR2Content.Buffs.HealingDisabled.buffIndex, 0);
        }

        private static void RemoveDot(CharacterBody body, DotController.DotIndex index)
        {
            DotController controller = DotController.FindDotController(body.gameObject);
            // Removing a very large amount takes off the whole stack of that dot.
            if (controller) controller.RemoveDamage(index, 100000f);
        }

        private static void StripDebuffs(CharacterBody body)
        {
            // Zeroing counts passes OnSetBuffCount, which only blocks counts above zero; then
            // every dot on the body is removed.
            BuffIndex[] debuffs = BuffCatalog.debuffAndDotsIndicesExcludingNoxiousThorns;
            if (debuffs != null)
                for (int i = 0; i < debuffs.Length; i++)
                    if (body.GetBuffCount(debuffs[i]) > 0) body.SetBuffCount(debuffs[i], 0);
            DotController.RemoveAllDots(body.gameObject);
        }

        // Removes every roll when the artifact stops.
        private static void ClearAll()
        {
            ReadOnlyCollection<CharacterBody> instances = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < instances.Count; i++)
            {
                CharacterBody body = instances[i];
                if (!body || !AngelBuff || !DevilBuff) continue;
                int devil = Count(body, DevilBuff);
                // Bodies with neither buff are skipped. Their extras go when ExtraRolls is cleared
                // below.
                if (devil == 0 && Count(body, AngelBuff) == 0) continue;
                ClearStatus(body, devil);
                RevokeRevive(body);
                if (devil == NoEquipment) RestoreEquipment(body);
                else if (devil == DisableSkill) RestoreSkill(body, Count(body, SkillBuff));
                body.SetBuffCount(AngelBuff.buffIndex, 0);
                body.SetBuffCount(DevilBuff.buffIndex, 0);
                body.SetBuffCount(SkillBuff.buffIndex, 0);
                body.MarkAllStatsDirty();
            }

            // Revives granted by an extra roll are revoked through the player list as well.
            ReadOnlyCollection<PlayerCharacterMasterController> players = PlayerCharacterMasterController.instances;
            for (int i = 0; i < players.Count; i++)
            {
                CharacterBody body = players[i]?.master?.GetBody();
                if (body) RevokeRevive(body);
            }

            ChestReady.Clear(); ChestDeadline.Clear();
            ReviveDeadline.Clear();
            ActiveSide.Clear();
            ExtraRolls.Clear();
        }

        // Gives back the skill in the slot, or every skill for slot 0.
        private static void RestoreSkill(CharacterBody body, int slot)
        {
            SkillLocator locator = body ? body.skillLocator : null;
            if (!locator) return;
            if (slot <= 0)
            {
                RestoreOneSkill(locator.primary);
                RestoreOneSkill(locator.secondary);
                RestoreOneSkill(locator.utility);
                RestoreOneSkill(locator.special);
                return;
            }
            GenericSkill skill = null;
            switch (slot)
            {
                case 1: skill = locator.primary; break;
                case 2: skill = locator.secondary; break;
                case 3: skill = locator.utility; break;
                case 4: skill = locator.special; break;
            }
            RestoreOneSkill(skill);
        }

        /// <summary>
        /// Refills the skill to its maximum stock (at least one) when it is below it.
        /// </summary>
        private static void RestoreOneSkill(GenericSkill skill)
        {
            if (!skill) return;
            int baseMax = Mathf.Max(1, skill.maxStock);
            if (skill.stock < baseMax) skill.stock = baseMax;
        }

        private static void RestoreEquipment(CharacterBody body)
        {
            EquipmentSlot slot = body.equipmentSlot;
            // Refills only an empty slot whose cooldown has finished, so equipment still
            // recharging keeps its cooldown.
            if (slot && slot.stock <= 0 && slot.cooldownTimer <= 0f) slot.stock = Mathf.Max(1, slot.maxStock);
        }

        // --- guard helpers ---

        private static bool BlocksDebuff(CharacterBody body, BuffDef buffDef)
        {
            // Only the main blessing counts here; a DOT-flagged buff is refused as well as a
            // debuff.
            return buffDef && (buffDef.isDebuff || buffDef.isDOT) && Angel(body) == DebuffImmune;
        }

        private static bool IsSuppressed(Inventory inventory)
        {
            return _suppressKillItems && _suppressMaster
                && inventory && _suppressMaster.inventory == inventory;
        }

        private static uint ScaleGold(CharacterMaster master, uint amount)
        {
            CharacterBody body = master ? master.GetBody() : null;
            if (!body || amount == 0) return amount;
            int angel, devil;
            ReadExclusive(body, out angel, out devil);
            if (angel == DoubleGold || HasExtraRoll(body, true, DoubleGold))
                return amount > uint.MaxValue / 2 ? uint.MaxValue : amount * 2;
            // Halving rounds up: 7 becomes 4 and 1 stays 1. A double-gold blessing is checked
            // first, so it wins when an extra carries the opposite effect.
            if (devil == HalfGold || HasExtraRoll(body, false, HalfGold)) return (amount + 1) / 2;
            return amount;
        }

        private static int Count(CharacterBody body, BuffDef buff)
        {
            if (!body || !buff) return 0;
            return body.GetBuffCount(buff);
        }

        // The main blessing or curse of the body, with only one side counting.
        private static int Angel(CharacterBody body)
        {
            int angel, devil;
            ReadExclusive(body, out angel, out devil);
            return angel;
        }

        private static int Devil(CharacterBody body)
        {
            int angel, devil;
            ReadExclusive(body, out angel, out devil);
            return devil;
        }

        // Only one side counts: if both buffs are present, the side applied last wins.
        private static void ReadExclusive(CharacterBody body, out int angel, out int devil)
        {
            // Enforcement runs first and normally leaves one side; the check below still decides
            // when the re-entry guard skipped it.
            EnforceExclusive(body);
            angel = Count(body, AngelBuff);
            devil = Count(body, DevilBuff);
            if (angel > 0 && devil > 0)
            {
                if (KeepAngel(body)) devil = 0; else angel = 0;
            }
        }

        // Clears the losing side when a body holds both buffs. Guarded against re-entry, since
        // SetBuffCount leads back here.
        private static void EnforceExclusive(CharacterBody body)
        {
            if (_enforcing || !body || !AngelBuff || !DevilBuff) return;
            int angel = Count(body, AngelBuff), devil = Count(body, DevilBuff);
            if (angel <= 0 || devil <= 0)
            {
                // A skill slot left behind without Disable Skill is cleared.
                if (devil > 0 && devil != DisableSkill && Count(body, SkillBuff) > 0)
                    body.SetBuffCount(SkillBuff.buffIndex, 0);
                return;
            }
            _enforcing = true;
            try
            {
                // Keeping the angel undoes the curse's status, equipment and skill locks; keeping
                // the devil takes back a revive and closes the chest window.
                if (KeepAngel(body))
                {
                    ClearStatus(body, devil);
                    if (devil == NoEquipment) RestoreEquipment(body);
                    else if (devil == DisableSkill) RestoreSkill(body, Count(body, SkillBuff));
                    body.SetBuffCount(DevilBuff.buffIndex, 0);
                    body.SetBuffCount(SkillBuff.buffIndex, 0);
                }
                else
                {
                    RevokeRevive(body);
                    ChestReady.Remove(MasterId(body));
                    body.SetBuffCount(AngelBuff.buffIndex, 0);
                }
            }
            finally { _enforcing = false; }
        }

        // The side applied last for this master; the angel when none is known.
        private static bool KeepAngel(CharacterBody body)
        {
            bool angel;
            // With no entry for a master, the angel side is kept.
            return !ActiveSide.TryGetValue(MasterId(body), out angel) || angel;
        }

        // Setting a debuff count to zero is cleanup and always passes.
        private static void OnSetBuffCount(On.RoR2.CharacterBody.orig_SetBuffCount orig, CharacterBody self, BuffIndex buffType, int newCount)
        {
            if (newCount > 0 && BlocksDebuff(self, BuffCatalog.GetBuffDef(buffType))) return;
            orig(self, buffType, newCount);
        }

        private static void OnInflictDot(On.RoR2.DotController.orig_InflictDot_refInflictDotInfo orig, ref InflictDotInfo inflictDotInfo)
        {
            GameObject victim = inflictDotInfo.victimObject;
            CharacterBody victimBody = victim ? victim.GetComponent<CharacterBody>() : null;
            // The debuff-immunity blessing refuses new dots.
            if (victimBody && Angel(victimBody) == DebuffImmune) return;
            orig(ref inflictDotInfo);
        }

        // --- skill and equipment locks ---

        private static void OnSkillFixedUpdate(On.RoR2.GenericSkill.orig_FixedUpdate orig, GenericSkill self)
        {
            orig(self);
            if (IsLockedSkill(self))
            {
                // Whatever recharged during the update is taken away again.
                self.stock = 0;
                self.rechargeStopwatch = 0f;
            }
        }

        private static bool OnSkillReady(On.RoR2.GenericSkill.orig_IsReady orig, GenericSkill self)
        {
            // A locked skill reports not ready and cannot execute, so it cannot fire even with
            // stock left.
            if (IsLockedSkill(self)) return false;
            return orig(self);
        }

        private static bool OnSkillCanExecute(On.RoR2.GenericSkill.orig_CanExecute orig, GenericSkill self)
        {
            if (IsLockedSkill(self)) return false;
            return orig(self);
        }

        private static void OnAddOneStock(On.RoR2.GenericSkill.orig_AddOneStock orig, GenericSkill self)
        {
            // Stock grants from items or effects are dropped while locked.
            if (IsLockedSkill(self)) return;
            orig(self);
        }

        private static void OnAddStocks(On.RoR2.GenericSkill.orig_AddStocks orig, GenericSkill self, int count)
        {
            if (IsLockedSkill(self)) return;
            orig(self, count);
        }

        private static bool IsLockedSkill(GenericSkill skill)
        {
            // Only the main curse locks through these hooks. A SkillBuff count of 1 to 4 locks
            // that one slot; 0 or any other count locks every skill of the body.
            CharacterBody body = skill ? skill.characterBody : null;
            if (!body || Devil(body) != DisableSkill) return false;
            SkillLocator locator = body.skillLocator;
            if (!locator) return false;
            switch (Count(body, SkillBuff))
            {
                case 1: return skill == locator.primary;
                case 2: return skill == locator.secondary;
                case 3: return skill == locator.utility;
                case 4: return skill == locator.special;
                default: return true;
            }
        }

        private static void OnEquipmentFixed(On.RoR2.EquipmentSlot.orig_FixedUpdate orig, EquipmentSlot self)
        {
            // Runs after orig so any recharge made during the update is removed.
            orig(self);
            if (self && self.characterBody && Devil(self.characterBody) == NoEquipment)
                self.stock = 0;
        }

        // --- messages ---

        private static string Label(Roll roll)
        {
            return roll.Angel ? AngelLabel(roll.Effect) : DevilLabel(roll.Effect, roll.Slot);
        }

        /// <summary>
        /// Picks one of three lines at random and broadcasts it in the side's color.
        /// </summary>
        private static void AnnounceStage(bool angel)
        {
            string[] lines = angel
                ? new[] { "The Angel watches over you.", "The Angel answers your prayer.", "The Angel stands beside you." }
                : new[] { "The Devil smiles at you...", "The Devil bellows at your misery.", "The Devil wishes you 'luck'." };
            string color = angel ? "#ffe08a" : "#ff6b6b";
            string line = lines[UnityEngine.Random.Range(0, lines.Length)];
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=" + color + ">" + line + "</color>" });
        }

        private static void AnnounceEveryone(Roll roll)
        {
            string color = roll.Angel ? "#ffe08a" : "#ff6b6b";
            string verb = roll.Angel ? "blessed" : "cursed";
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = "<color=" + color + ">Everyone is " + verb + " with... " + FormatEffect(Label(roll), roll.Item) + "</color>"
            });
        }

        private static void Announce(PlayerCharacterMasterController player, bool angel, string effect, ItemIndex item)
        {
            string color = angel ? "#ffe08a" : "#ff6b6b";
            string verb = angel ? "blessed" : "cursed";
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = "<color=" + color + ">" + PlayerName(player) + " is " + verb + " with... " + FormatEffect(effect, item) + "</color>"
            });
        }

        /// <summary>
        /// Example: "a random item" with a named item gives "a random item. (name)"; without a name
        /// it gives "a random item.".
        /// </summary>
        private static string FormatEffect(string effect, ItemIndex item)
        {
            string itemName = ItemDisplayName(item);
            if (string.IsNullOrEmpty(itemName)) return effect + ".";
            return effect + ". (" + itemName + ")";
        }

        /// <summary>
        /// The text follows the effect number; unknown numbers get a generic label.
        /// </summary>
        private static string AngelLabel(int effect)
        {
            switch (effect)
            {
                case DoubleDamage: return "double damage";
                case GuaranteedCrit: return "guaranteed critical hits";
                case TripleCrit: return "critical hits deal triple damage";
                case HalfDamageTaken: return "take half damage";
                case DebuffImmune: return "immune to negative status effects";
                case DoubleGold: return "double cash";
                case DamageAura: return "a damage aura";
                case SlowAura: return "a slowing aura";
                case AccuracyAura: return "nearby enemies lose accuracy";
                case CooldownReduction: return "50% cooldown reduction";
                case CommonItem: return "a random item";
                case DoubleChest: return "double the next chest opened in 30 seconds";
                case Revive: return "revive if you would die in the next 20 seconds";
                default: return "a blessing";
            }
        }

        private static string DevilLabel(int effect, int slot)
        {
            switch (effect)
            {
                case Burn: return "burning";
                case Bleed: return "bleeding";
                case Slow: return "movement speed reduced by 30%";
                case HalfDamageDealt: return "damage dealt reduced by 50%";
                case NoOnHit: return "on-hit effects disabled";
                case NoOnKill: return "kill effects disabled";
                case NoHeal: return "cannot gain health";
                case HalfPools: return "max health, shield, and barrier reduced by 50%";
                case HalfGold: return "cash gained is reduced by 50%";
                // Slot 0 or below reads as all skills; slots 1 to 4 are named through SlotName.
                case DisableSkill: return slot <= 0 ? "all skills disabled" : SlotName(slot) + " skill disabled";
                case NoEquipment: return "equipment disabled";
                case NoCrit: return "cannot critically hit";
                case CritNerf: return "critical hits deal 10% damage";
                default: return "a curse";
            }
        }

        private static string SlotName(int slot)
        {
            switch (slot)
            {
                case 1: return "primary";
                case 2: return "secondary";
                case 3: return "utility";
                case 4: return "special";
                default: return "a";
            }
        }

        // The player's own name, never the survivor's name.
        private static string PlayerName(PlayerCharacterMasterController player)
        {
            // Tries the resolved network name, then the user name, then the local profile name,
            // then the controller's display name, and falls back to "Player". Each lookup that may
            // throw is wrapped, so a failure only moves on to the next source.
            CharacterBody body = player && player.master ? player.master.GetBody() : null;
            NetworkUser user = player ? player.networkUser : null;
            if (!user && player && player.networkUserObject)
                user = player.networkUserObject.GetComponent<NetworkUser>();

            if (user)
            {
                try
                {
                    string resolved = user.GetNetworkPlayerName().GetResolvedName();
                    if (IsPlayerName(resolved, body)) return resolved;
                }
                catch
                {
                }
                if (IsPlayerName(user.userName, body)) return user.userName;
                LocalUser localUser = user.localUser;
                string profileName = localUser != null && localUser.userProfile != null ? localUser.userProfile.name : null;
                if (IsPlayerName(profileName, body)) return profileName;
            }

            if (player)
            {
                try
                {
                    string displayName = player.GetDisplayName();
                    if (IsPlayerName(displayName, body)) return displayName;
                }
                catch
                {
                }
            }
            return "Player";
        }

        private static bool IsPlayerName(string name, CharacterBody body)
        {
            // Rejects empty names, the generic survivor label, the body's display name and any
            // name contained in the body object's name, so a survivor name is never shown as the
            // player's.
            if (string.IsNullOrEmpty(name) || string.Equals(name, "A survivor", StringComparison.OrdinalIgnoreCase)) return false;
            if (!body) return true;
            string bodyName = body.GetDisplayName();
            if (!string.IsNullOrEmpty(bodyName) && string.Equals(name, bodyName, StringComparison.OrdinalIgnoreCase)) return false;
            return string.IsNullOrEmpty(body.name) || body.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Hidden and stackable so the count can carry an effect or slot number without an icon;
        /// isDebuff false keeps the debuff-immunity blessing from refusing these buffs.
        /// </summary>
        private static BuffDef MakeBuff(string name, Color color)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.buffColor = color;
            buff.canStack = true;
            buff.isDebuff = false;
            buff.isHidden = true;
            buff.isCooldown = false;
            return buff;
        }
    }
}
