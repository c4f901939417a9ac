// Stand-in for the game's skill slot on a body: the current skill def (base or override), its
// stock, and the recharge that each fixed step runs through RunRecharge(float, bool).
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class GenericSkill : MonoBehaviour
    {
        /// <summary>The def the slot holds when nothing overrides it (set by the host side).</summary>
        public SkillDef baseSkill;

        /// <summary>The state machine the skill's activation state is entered on.</summary>
        public EntityStateMachine stateMachine;

        /// <summary>Multiplies the recharge interval; rebuilt from 1 by the body's stat recalculation.</summary>
        public float cooldownScale = 1f;

        public float rechargeStopwatch;

        private readonly List<(object source, SkillDef skillDef, SkillOverridePriority priority)> _overrides =
            new List<(object, SkillDef, SkillOverridePriority)>();

        private int _stock;
        private bool _stockSet;

        public enum SkillOverridePriority
        {
            Default,
            Loadout,
            Upgrade,
            Replacement,
            Contextual,
        }

        public SkillDef skillDef
        {
            get
            {
                SkillDef best = baseSkill;
                SkillOverridePriority bestPriority = SkillOverridePriority.Default;
                foreach ((object _, SkillDef def, SkillOverridePriority priority) in _overrides)
                {
                    if (priority >= bestPriority)
                    {
                        best = def;
                        bestPriority = priority;
                    }
                }

                return best;
            }
        }

        public CharacterBody characterBody => GetComponent<CharacterBody>();

        public string skillNameToken => skillDef ? skillDef.skillNameToken : "";

        public SerializableEntityStateType activationState => skillDef ? skillDef.activationState : default(SerializableEntityStateType);

        public int stock
        {
            get => _stock;
            set
            {
                _stock = value;
                _stockSet = true;
            }
        }

        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;

        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;

        public float finalRechargeInterval => Mathf.Max(0f, baseRechargeInterval * cooldownScale);

        private void Start()
        {
            // A slot starts full unless the host side has already set its stock.
            if (!_stockSet)
            {
                stock = maxStock;
            }
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (_overrides.Contains((source, skillDef, priority)))
            {
                return;
            }

            SkillDef before = this.skillDef;
            _overrides.Add((source, skillDef, priority));
            if (this.skillDef != before)
            {
                Reset();
            }
        }

        /// <summary>Fills the stock and restarts the recharge.</summary>
        public void Reset()
        {
            stock = maxStock;
            rechargeStopwatch = 0f;
        }

        public void RemoveAllStocks()
        {
            stock = 0;
            rechargeStopwatch = 0f;
        }

        public void AddOneStock() => On.RoR2.GenericSkill.AddOneStock_Chain(AddOneStockOrig)(this);

        private static void AddOneStockOrig(GenericSkill self)
        {
            self.stock = Mathf.Min(self.stock + 1, self.maxStock);
        }

        public void AddStocks(int count) => On.RoR2.GenericSkill.AddStocks_Chain(AddStocksOrig)(this, count);

        private static void AddStocksOrig(GenericSkill self, int count)
        {
            self.stock = Mathf.Clamp(self.stock + count, 0, self.maxStock);
        }

        public bool IsReady() => On.RoR2.GenericSkill.IsReady_Chain(IsReadyOrig)(this);

        private static bool IsReadyOrig(GenericSkill self)
        {
            SkillDef def = self.skillDef;
            return def && self.stock >= def.requiredStock;
        }

        public bool CanExecute() => On.RoR2.GenericSkill.CanExecute_Chain(CanExecuteOrig)(this);

        private static bool CanExecuteOrig(GenericSkill self)
        {
            return self.skillDef && self.isActiveAndEnabled && self.IsReady();
        }

        /// <summary>
        /// Uses the skill when it can: takes its stock, enters its activation state on the state
        /// machine and tells the body.
        /// </summary>
        public bool ExecuteIfReady()
        {
            if (!CanExecute())
            {
                return false;
            }

            // The activation state is created and set directly here; the game passes activation to
            // the skill def's OnExecute, which sets the state according to the def's interrupt
            // priority.
            SkillDef def = skillDef;
            stock = Mathf.Max(0, stock - def.stockToConsume);
            Type stateType = def.activationState.stateType;
            if (stateMachine && stateType != null && typeof(EntityState).IsAssignableFrom(stateType))
            {
                var state = (EntityState)Activator.CreateInstance(stateType);
                if (state is BaseSkillState skillState)
                {
                    skillState.activatorSkillSlot = this;
                }

                stateMachine.SetNextState(state);
            }

            CharacterBody body = characterBody;
            if (body)
            {
                body.OnSkillActivated(this);
            }

            return true;
        }

        private void FixedUpdate() => On.RoR2.GenericSkill.FixedUpdate_Chain(FixedUpdateOrig)(this);

        private static void FixedUpdateOrig(GenericSkill self)
        {
            self.RunRecharge(Time.fixedDeltaTime, false);
        }

        /// <summary>Recharges by dt seconds (not a stale step).</summary>
        public void RunRecharge(float dt) => On.RoR2.GenericSkill.RunRecharge_float_Chain(RunRechargeOrig)(this, dt);

        private static void RunRechargeOrig(GenericSkill self, float dt)
        {
            self.RunRecharge(dt, false);
        }

        /// <summary>
        /// Advances the recharge stopwatch by dt while below max stock; each full interval adds
        /// the def's recharge stock. isStale is carried for the hooks and changes nothing here.
        /// </summary>
        public void RunRecharge(float dt, bool isStale) => On.RoR2.GenericSkill.RunRecharge_float_bool_Chain(RunRechargeStaleOrig)(this, dt, isStale);

        private static void RunRechargeStaleOrig(GenericSkill self, float dt, bool isStale)
        {
            int max = self.maxStock;
            if (self.stock >= max)
            {
                self.rechargeStopwatch = 0f;
                return;
            }

            float interval = self.finalRechargeInterval;
            if (interval <= 0f)
            {
                self.stock = max;
                self.rechargeStopwatch = 0f;
                return;
            }

            int perInterval = self.skillDef ? Mathf.Max(1, self.skillDef.rechargeStock) : 1;
            self.rechargeStopwatch += dt;
            while (self.stock < max && self.rechargeStopwatch >= interval)
            {
                self.rechargeStopwatch -= interval;
                self.stock = Mathf.Min(max, self.stock + perInterval);
            }

            if (self.stock >= max)
            {
                self.rechargeStopwatch = 0f;
            }
        }
    }
}

namespace On.RoR2
{
    public static class GenericSkill
    {
        public delegate void orig_AddOneStock(global::RoR2.GenericSkill self);

        public delegate void hook_AddOneStock(orig_AddOneStock orig, global::RoR2.GenericSkill self);

        public static event hook_AddOneStock AddOneStock;

        internal static orig_AddOneStock AddOneStock_Chain(orig_AddOneStock orig) => HookChain.Build(AddOneStock, orig);

        public delegate void orig_AddStocks(global::RoR2.GenericSkill self, int count);

        public delegate void hook_AddStocks(orig_AddStocks orig, global::RoR2.GenericSkill self, int count);

        public static event hook_AddStocks AddStocks;

        internal static orig_AddStocks AddStocks_Chain(orig_AddStocks orig) => HookChain.Build(AddStocks, orig);

        public delegate bool orig_IsReady(global::RoR2.GenericSkill self);

        public delegate bool hook_IsReady(orig_IsReady orig, global::RoR2.GenericSkill self);

        public static event hook_IsReady IsReady;

        internal static orig_IsReady IsReady_Chain(orig_IsReady orig) => HookChain.Build(IsReady, orig);

        public delegate bool orig_CanExecute(global::RoR2.GenericSkill self);

        public delegate bool hook_CanExecute(orig_CanExecute orig, global::RoR2.GenericSkill self);

        public static event hook_CanExecute CanExecute;

        internal static orig_CanExecute CanExecute_Chain(orig_CanExecute orig) => HookChain.Build(CanExecute, orig);

        public delegate void orig_FixedUpdate(global::RoR2.GenericSkill self);

        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.GenericSkill self);

        public static event hook_FixedUpdate FixedUpdate;

        internal static orig_FixedUpdate FixedUpdate_Chain(orig_FixedUpdate orig) => HookChain.Build(FixedUpdate, orig);

        public delegate void orig_RunRecharge_float(global::RoR2.GenericSkill self, float dt);

        public delegate void hook_RunRecharge_float(orig_RunRecharge_float orig, global::RoR2.GenericSkill self, float dt);

        public static event hook_RunRecharge_float RunRecharge_float;

        internal static orig_RunRecharge_float RunRecharge_float_Chain(orig_RunRecharge_float orig) => HookChain.Build(RunRecharge_float, orig);

        public delegate void orig_RunRecharge_float_bool(global::RoR2.GenericSkill self, float dt, bool isStale);

        public delegate void hook_RunRecharge_float_bool(orig_RunRecharge_float_bool orig, global::RoR2.GenericSkill self, float dt, bool isStale);

        public static event hook_RunRecharge_float_bool RunRecharge_float_bool;

        internal static orig_RunRecharge_float_bool RunRecharge_float_bool_Chain(orig_RunRecharge_float_bool orig) => HookChain.Build(RunRecharge_float_bool, orig);
    }
}
