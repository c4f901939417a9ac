// Stand-in for the game's character body: the live character in the world, its stats rebuilt from
// base and per-level values by RecalculateStats, its buffs (counted and timed), and its links to
// master, health, team, skills and the other components on its object.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : NetworkBehaviour
    {
        private static readonly List<CharacterBody> InstancesList = new List<CharacterBody>();

        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(InstancesList);

        /// <summary>Raised at the end of every body's Start.</summary>
        public static event Action<CharacterBody> onBodyStartGlobal;

        /// <summary>Raised when a skill of this body is activated (on the side with authority).</summary>
        public event Action<GenericSkill> onSkillActivatedAuthority;

        // Base values the host side sets on a body (prefab); RecalculateStats builds the stats from
        // them: stat = base + perLevel * (level - 1). The defaults are those of a plain survivor.
        public string baseNameToken = "";
        public float baseMaxHealth = 100f;
        public float levelMaxHealth = 30f;
        public float baseRegen = 1f;
        public float levelRegen = 0.2f;
        public float baseMaxShield;
        public float levelMaxShield;
        public float baseMoveSpeed = 7f;
        public float levelMoveSpeed;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f;
        public float levelJumpPower;
        public float baseDamage = 12f;
        public float levelDamage = 2.4f;
        public float baseAttackSpeed = 1f;
        public float levelAttackSpeed;
        public float baseCrit = 1f;
        public float levelCrit;
        public float baseArmor;
        public float levelArmor;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;

        /// <summary>Half-width of the body, used for spacing.</summary>
        public float radius = 1f;

        public bool isChampion;

        /// <summary>Given by BodyCatalog when the body prefab is registered; clones keep it.</summary>
        public BodyIndex bodyIndex = BodyIndex.None;

        public Transform coreTransform;
        public Transform aimOriginTransform;

        private CharacterMaster _master;
        private HurtBox _mainHurtBox;
        private int[] _buffs = Array.Empty<int>();
        private List<TimedBuff> _timedBuffs = new List<TimedBuff>();
        private bool _statsDirty;

        private class TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
        }

        // --- links ---

        /// <summary>The master controlling this body (set by CharacterMaster.SpawnBody, or by the host side).</summary>
        public CharacterMaster master
        {
            get => _master;
            set => _master = value;
        }

        public Inventory inventory => _master ? _master.inventory : null;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        public TeamComponent teamComponent => GetComponent<TeamComponent>();

        public SkillLocator skillLocator => GetComponent<SkillLocator>();

        public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();

        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();

        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();

        public InputBankTest inputBank => GetComponent<InputBankTest>();

        public ModelLocator modelLocator => GetComponent<ModelLocator>();

        /// <summary>The hurt box attacks aim at: the one the host side set, else the first in the body's children.</summary>
        public HurtBox mainHurtBox
        {
            get => _mainHurtBox ? _mainHurtBox : GetComponentInChildren<HurtBox>();
            set => _mainHurtBox = value;
        }

        public bool isPlayerControlled => _master && _master.playerCharacterMasterController;

        public bool isBoss => _master && _master.isBoss;

        /// <summary>True while the body holds an elite aspect buff.</summary>
        public bool isElite
        {
            get
            {
                for (int i = 0; i < _buffs.Length; i++)
                {
                    if (_buffs[i] > 0)
                    {
                        BuffDef def = BuffCatalog.GetBuffDef((BuffIndex)i);
                        if (def && def.isElite)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        public bool isSprinting { get; set; }

        /// <summary>The side that moves this body: the owner with authority, or the server when no client owns it.</summary>
        public bool hasEffectiveAuthority
        {
            get
            {
                NetworkIdentity identity = netIdentity;
                if (!identity)
                {
                    return NetworkServer.active;
                }

                return identity.hasAuthority || (NetworkServer.active && identity.clientAuthorityOwner == null);
            }
        }

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;

        /// <summary>The body's origin is at its feet.</summary>
        public Vector3 footPosition => transform.position;

        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        // --- stats (rebuilt by RecalculateStats) ---

        public float level { get; set; } = 1f;

        public float maxHealth { get; set; }

        public float maxShield { get; set; }

        public float maxBarrier { get; private set; }

        public float barrierDecayRate { get; set; }

        public float regen { get; set; }

        public float moveSpeed { get; set; }

        public float acceleration { get; set; }

        public float jumpPower { get; set; }

        public int maxJumpCount { get; private set; }

        public float damage { get; set; }

        public float attackSpeed { get; set; }

        public float crit { get; set; }

        public float critMultiplier { get; set; } = 2f;

        public float armor { get; set; }

        public float bleedChance { get; set; }

        /// <summary>Divides max health and shield; 1 means no curse.</summary>
        public float cursePenalty { get; set; } = 1f;

        // --- life cycle ---

        private void Awake()
        {
            // Collections are made here so a clone of a prefab never shares them with the prefab.
            _buffs = new int[BuffCatalog.buffCount];
            _timedBuffs = new List<TimedBuff>();
            // Stats hold their base values from the start; the hooked rebuild runs at Start.
            RecalculateStatsOrig(this);
        }

        private void OnEnable()
        {
            if (!InstancesList.Contains(this))
            {
                InstancesList.Add(this);
            }
        }

        private void OnDisable()
        {
            InstancesList.Remove(this);
        }

        private void Start() => On.RoR2.CharacterBody.Start_Chain(StartOrig)(this);

        private static void StartOrig(CharacterBody self)
        {
            self.RecalculateStats();
            HealthComponent health = self.healthComponent;
            if (health)
            {
                health.FillPools();
            }

            if (self._master)
            {
                self._master.OnBodyStart(self);
            }

            onBodyStartGlobal?.Invoke(self);
        }

        private void OnDestroy() => On.RoR2.CharacterBody.OnDestroy_Chain(OnDestroyOrig)(this);

        private static void OnDestroyOrig(CharacterBody self)
        {
            InstancesList.Remove(self);
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            for (int i = _timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff timed = _timedBuffs[i];
                timed.timer -= dt;
                if (timed.timer <= 0f)
                {
                    _timedBuffs.RemoveAt(i);
                    RemoveBuff(timed.buffIndex);
                }
            }

            // The sprint button sets sprinting; moving in or out of a sprint changes the move speed.
            InputBankTest input = inputBank;
            // The body reads the sprint button itself; in the game, isSprinting is set by the
            // body's entity state instead.
            if (input && input.sprint.down != isSprinting)
            {
                isSprinting = input.sprint.down;
                MarkAllStatsDirty();
            }

            if (_statsDirty)
            {
                RecalculateStats();
            }
        }

        // --- stats ---

        /// <summary>Asks for a stat rebuild at the next fixed step.</summary>
        public void MarkAllStatsDirty()
        {
            _statsDirty = true;
        }

        public void RecalculateStats() => On.RoR2.CharacterBody.RecalculateStats_Chain(RecalculateStatsOrig)(this);

        private static void RecalculateStatsOrig(CharacterBody self)
        {
            self._statsDirty = false;
            TeamComponent team = self.teamComponent;
            if (TeamManager.instance && team && team.teamIndex != TeamIndex.None)
            {
                self.level = TeamManager.instance.GetTeamLevel(team.teamIndex);
            }

            // No item or buff effects enter these values, unlike the game's RecalculateStats,
            // which reads the inventory and active buffs.
            float levelsGained = Mathf.Max(0f, self.level - 1f);
            float oldMaxHealth = self.maxHealth;
            float oldMaxShield = self.maxShield;

            // The game takes cursePenalty from curse buffs and items; this stub resets it to 1 on
            // every rebuild, so the divisions below never change a value.
            self.cursePenalty = 1f;
            self.maxHealth = (self.baseMaxHealth + self.levelMaxHealth * levelsGained) / self.cursePenalty;
            self.maxShield = (self.baseMaxShield + self.levelMaxShield * levelsGained) / self.cursePenalty;
            self.maxBarrier = self.maxHealth + self.maxShield;
            self.barrierDecayRate = self.maxBarrier / 30f;
            self.regen = self.baseRegen + self.levelRegen * levelsGained;
            self.moveSpeed = self.baseMoveSpeed + self.levelMoveSpeed * levelsGained;
            if (self.isSprinting)
            {
                self.moveSpeed *= self.sprintingSpeedMultiplier;
            }

            self.acceleration = self.baseAcceleration;
            self.jumpPower = self.baseJumpPower + self.levelJumpPower * levelsGained;
            self.maxJumpCount = self.baseJumpCount;
            self.damage = self.baseDamage + self.levelDamage * levelsGained;
            self.attackSpeed = self.baseAttackSpeed + self.levelAttackSpeed * levelsGained;
            self.crit = self.baseCrit + self.levelCrit * levelsGained;
            self.critMultiplier = 2f;
            self.armor = self.baseArmor + self.levelArmor * levelsGained;
            // bleedChance is always 0 here; the game raises it from items.
            self.bleedChance = 0f;
            if (self._master)
            {
                // Luck comes from items in the game; this stand-in has none, so it starts from 0.
                self._master.luck = 0f;
            }

            // Every skill's cooldownScale is put back to 1; the game lowers it with items.
            SkillLocator skills = self.skillLocator;
            if (skills)
            {
                foreach (GenericSkill skill in new[] { skills.primary, skills.secondary, skills.utility, skills.special })
                {
                    if (skill)
                    {
                        skill.cooldownScale = 1f;
                    }
                }
            }

            // A larger maximum raises the current pools of a living body by what it grew; a smaller
            // one leaves them. A fresh body (health still 0) is filled at Start instead.
            HealthComponent health = self.healthComponent;
            if (health && health.alive && oldMaxHealth > 0f)
            {
                if (self.maxHealth > oldMaxHealth)
                {
                    health.health += self.maxHealth - oldMaxHealth;
                }

                if (self.maxShield > oldMaxShield)
                {
                    health.shield += self.maxShield - oldMaxShield;
                }
            }
        }

        public string GetDisplayName() => On.RoR2.CharacterBody.GetDisplayName_Chain(GetDisplayNameOrig)(this);

        /// <summary>The body's name token in the current language; without a token, the object's name.</summary>
        private static string GetDisplayNameOrig(CharacterBody self)
        {
            if (string.IsNullOrEmpty(self.baseNameToken))
            {
                return self.gameObject.name.Replace("(Clone)", "");
            }

            return Language.GetString(self.baseNameToken);
        }

        public void OnKilledOtherServer(DamageReport damageReport) =>
            On.RoR2.CharacterBody.OnKilledOtherServer_Chain(OnKilledOtherServerOrig)(this, damageReport);

        private static void OnKilledOtherServerOrig(CharacterBody self, DamageReport damageReport)
        {
            // The game runs the killer's on-kill item effects here; this stand-in has none.
        }

        /// <summary>Called by GenericSkill when one of this body's skills is activated.</summary>
        public void OnSkillActivated(GenericSkill skill)
        {
            onSkillActivatedAuthority?.Invoke(skill);
        }

        /// <summary>Runs the teleport on the side that has authority over this body (the same process here).</summary>
        public void CallRpcTeleportWithLocalAuthority(TeleportHelper.TeleportBodyArgs args)
        {
            TeleportHelper.TeleportBody(this, args.targetPosition, args.forceOutOfVehicle);
        }

        // --- buffs ---

        public int GetBuffCount(BuffIndex buffType)
        {
            int i = (int)buffType;
            return i >= 0 && i < _buffs.Length ? _buffs[i] : 0;
        }

        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;

        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;

        public bool HasBuff(BuffDef buffDef) => buffDef && HasBuff(buffDef.buffIndex);

        /// <summary>Sets a buff's stack count; every add and remove goes through here.</summary>
        public void SetBuffCount(BuffIndex buffType, int newCount) =>
            On.RoR2.CharacterBody.SetBuffCount_Chain(SetBuffCountOrig)(this, buffType, newCount);

        private static void SetBuffCountOrig(CharacterBody self, BuffIndex buffType, int newCount)
        {
            int i = (int)buffType;
            if (i < 0)
            {
                return;
            }

            if (i >= self._buffs.Length)
            {
                Array.Resize(ref self._buffs, Math.Max(i + 1, BuffCatalog.buffCount));
            }

            BuffDef def = BuffCatalog.GetBuffDef(buffType);
            if (def && !def.canStack)
            {
                newCount = Math.Min(newCount, 1);
            }

            newCount = Math.Max(0, newCount);
            if (self._buffs[i] == newCount)
            {
                return;
            }

            self._buffs[i] = newCount;
            if (newCount == 0)
            {
                self._timedBuffs.RemoveAll(t => t.buffIndex == buffType);
            }

            self.MarkAllStatsDirty();
        }

        public void AddBuff(BuffIndex buffType) => On.RoR2.CharacterBody.AddBuff_BuffIndex_Chain(AddBuffIndexOrig)(this, buffType);

        private static void AddBuffIndexOrig(CharacterBody self, BuffIndex buffType)
        {
            // The game's AddBuff runs only on the server and warns when called on a client; this
            // stub adds the buff on any side.
            if (buffType == BuffIndex.None)
            {
                return;
            }

            self.SetBuffCount(buffType, self.GetBuffCount(buffType) + 1);
        }

        public void AddBuff(BuffDef buffDef) => On.RoR2.CharacterBody.AddBuff_BuffDef_Chain(AddBuffDefOrig)(this, buffDef);

        private static void AddBuffDefOrig(CharacterBody self, BuffDef buffDef)
        {
            if (buffDef)
            {
                self.AddBuff(buffDef.buffIndex);
            }
        }

        public void RemoveBuff(BuffIndex buffType)
        {
            if (buffType == BuffIndex.None)
            {
                return;
            }

            SetBuffCount(buffType, GetBuffCount(buffType) - 1);
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            if (buffDef)
            {
                RemoveBuff(buffDef.buffIndex);
            }
        }

        public void AddTimedBuff(BuffDef buffDef, float duration) =>
            On.RoR2.CharacterBody.AddTimedBuff_BuffDef_float_Chain(AddTimedBuffDefOrig)(this, buffDef, duration);

        private static void AddTimedBuffDefOrig(CharacterBody self, BuffDef buffDef, float duration)
        {
            if (buffDef)
            {
                self.AddTimedBuffCore(buffDef, duration, int.MaxValue);
            }
        }

        public void AddTimedBuff(BuffDef buffDef, float duration, int maxStacks) =>
            On.RoR2.CharacterBody.AddTimedBuff_BuffDef_float_int_Chain(AddTimedBuffStacksOrig)(this, buffDef, duration, maxStacks);

        private static void AddTimedBuffStacksOrig(CharacterBody self, BuffDef buffDef, float duration, int maxStacks)
        {
            if (buffDef)
            {
                self.AddTimedBuffCore(buffDef, duration, maxStacks);
            }
        }

        public void AddTimedBuff(BuffIndex buffType, float duration) =>
            On.RoR2.CharacterBody.AddTimedBuff_BuffIndex_float_Chain(AddTimedBuffIndexOrig)(this, buffType, duration);

        private static void AddTimedBuffIndexOrig(CharacterBody self, BuffIndex buffType, float duration)
        {
            BuffDef def = BuffCatalog.GetBuffDef(buffType);
            if (def)
            {
                self.AddTimedBuff(def, duration);
            }
        }

        /// <summary>
        /// A stacking buff gets one more stack with its own timer (at maxStacks the shortest timer is
        /// renewed instead); a non-stacking buff is added once and its timer extended to duration.
        /// </summary>
        private void AddTimedBuffCore(BuffDef buffDef, float duration, int maxStacks)
        {
            BuffIndex index = buffDef.buffIndex;
            if (index == BuffIndex.None)
            {
                return;
            }

            if (!buffDef.canStack)
            {
                TimedBuff existing = _timedBuffs.Find(t => t.buffIndex == index);
                if (existing != null)
                {
                    existing.timer = Mathf.Max(existing.timer, duration);
                    return;
                }

                _timedBuffs.Add(new TimedBuff { buffIndex = index, timer = duration });
                if (!HasBuff(index))
                {
                    AddBuff(buffDef);
                }

                return;
            }

            if (maxStacks > 0 && GetBuffCount(index) >= maxStacks)
            {
                TimedBuff shortest = null;
                foreach (TimedBuff t in _timedBuffs)
                {
                    if (t.buffIndex == index && (shortest == null || t.timer < shortest.timer))
                    {
                        shortest = t;
                    }
                }

                if (shortest != null)
                {
                    shortest.timer = duration;
                }

                return;
            }

            _timedBuffs.Add(new TimedBuff { buffIndex = index, timer = duration });
            AddBuff(buffDef);
        }

        /// <summary>The longest time left on any timed stack of the buff; false when it has none.</summary>
        public bool GetTimedBuffTotalDurationForIndex(BuffIndex buffIndex, out float totalDuration)
        {
            totalDuration = 0f;
            bool found = false;
            foreach (TimedBuff t in _timedBuffs)
            {
                if (t.buffIndex == buffIndex)
                {
                    totalDuration = Mathf.Max(totalDuration, t.timer);
                    found = true;
                }
            }

            return found;
        }
    }
}

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);

        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);

        public static event hook_RecalculateStats RecalculateStats;

        internal static orig_RecalculateStats RecalculateStats_Chain(orig_RecalculateStats orig) => HookChain.Build(RecalculateStats, orig);

        public delegate void orig_Start(global::RoR2.CharacterBody self);

        public delegate void hook_Start(orig_Start orig, global::RoR2.CharacterBody self);

        public static event hook_Start Start;

        internal static orig_Start Start_Chain(orig_Start orig) => HookChain.Build(Start, orig);

        public delegate void orig_OnDestroy(global::RoR2.CharacterBody self);

        public delegate void hook_OnDestroy(orig_OnDestroy orig, global::RoR2.CharacterBody self);

        public static event hook_OnDestroy OnDestroy;

        internal static orig_OnDestroy OnDestroy_Chain(orig_OnDestroy orig) => HookChain.Build(OnDestroy, orig);

        public delegate string orig_GetDisplayName(global::RoR2.CharacterBody self);

        public delegate string hook_GetDisplayName(orig_GetDisplayName orig, global::RoR2.CharacterBody self);

        public static event hook_GetDisplayName GetDisplayName;

        internal static orig_GetDisplayName GetDisplayName_Chain(orig_GetDisplayName orig) => HookChain.Build(GetDisplayName, orig);

        public delegate void orig_OnKilledOtherServer(global::RoR2.CharacterBody self, global::RoR2.DamageReport damageReport);

        public delegate void hook_OnKilledOtherServer(orig_OnKilledOtherServer orig, global::RoR2.CharacterBody self, global::RoR2.DamageReport damageReport);

        public static event hook_OnKilledOtherServer OnKilledOtherServer;

        internal static orig_OnKilledOtherServer OnKilledOtherServer_Chain(orig_OnKilledOtherServer orig) => HookChain.Build(OnKilledOtherServer, orig);

        public delegate void orig_SetBuffCount(global::RoR2.CharacterBody self, global::RoR2.BuffIndex buffType, int newCount);

        public delegate void hook_SetBuffCount(orig_SetBuffCount orig, global::RoR2.CharacterBody self, global::RoR2.BuffIndex buffType, int newCount);

        public static event hook_SetBuffCount SetBuffCount;

        internal static orig_SetBuffCount SetBuffCount_Chain(orig_SetBuffCount orig) => HookChain.Build(SetBuffCount, orig);

        public delegate void orig_AddBuff_BuffIndex(global::RoR2.CharacterBody self, global::RoR2.BuffIndex buffType);

        public delegate void hook_AddBuff_BuffIndex(orig_AddBuff_BuffIndex orig, global::RoR2.CharacterBody self, global::RoR2.BuffIndex buffType);

        public static event hook_AddBuff_BuffIndex AddBuff_BuffIndex;

        internal static orig_AddBuff_BuffIndex AddBuff_BuffIndex_Chain(orig_AddBuff_BuffIndex orig) => HookChain.Build(AddBuff_BuffIndex, orig);

        public delegate void orig_AddBuff_BuffDef(global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef);

        public delegate void hook_AddBuff_BuffDef(orig_AddBuff_BuffDef orig, global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef);

        public static event hook_AddBuff_BuffDef AddBuff_BuffDef;

        internal static orig_AddBuff_BuffDef AddBuff_BuffDef_Chain(orig_AddBuff_BuffDef orig) => HookChain.Build(AddBuff_BuffDef, orig);

        public delegate void orig_AddTimedBuff_BuffDef_float(global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef, float duration);

        public delegate void hook_AddTimedBuff_BuffDef_float(orig_AddTimedBuff_BuffDef_float orig, global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef, float duration);

        public static event hook_AddTimedBuff_BuffDef_float AddTimedBuff_BuffDef_float;

        internal static orig_AddTimedBuff_BuffDef_float AddTimedBuff_BuffDef_float_Chain(orig_AddTimedBuff_BuffDef_float orig) => HookChain.Build(AddTimedBuff_BuffDef_float, orig);

        public delegate void orig_AddTimedBuff_BuffDef_float_int(global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef, float duration, int maxStacks);

        public delegate void hook_AddTimedBuff_BuffDef_float_int(orig_AddTimedBuff_BuffDef_float_int orig, global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef, float duration, int maxStacks);

        public static event hook_AddTimedBuff_BuffDef_float_int AddTimedBuff_BuffDef_float_int;

        internal static orig_AddTimedBuff_BuffDef_float_int AddTimedBuff_BuffDef_float_int_Chain(orig_AddTimedBuff_BuffDef_float_int orig) => HookChain.Build(AddTimedBuff_BuffDef_float_int, orig);

        public delegate void orig_AddTimedBuff_BuffIndex_float(global::RoR2.CharacterBody self, global::RoR2.BuffIndex buffType, float duration);

        public delegate void hook_AddTimedBuff_BuffIndex_float(orig_AddTimedBuff_BuffIndex_float orig, global::RoR2.CharacterBody self, global::RoR2.BuffIndex buffType, float duration);

        public static event hook_AddTimedBuff_BuffIndex_float AddTimedBuff_BuffIndex_float;

        internal static orig_AddTimedBuff_BuffIndex_float AddTimedBuff_BuffIndex_float_Chain(orig_AddTimedBuff_BuffIndex_float orig) => HookChain.Build(AddTimedBuff_BuffIndex_float, orig);
    }
}
