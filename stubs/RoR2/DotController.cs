// Stand-in for the game's damage-over-time controller (and InflictDotInfo): one per afflicted
// object, holding the DoT stacks on it; each fixed step ticks them as DoT-flagged hits on the
// victim's HealthComponent and drops the expired ones with their buff stack.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class DotController : MonoBehaviour
    {
        public enum DotIndex
        {
            None = -1,
            Bleed,
            Burn,
            Helfire,
            PercentBurn,
            Poison,
            Blight,
            SuperBleed,
            StrongerBurn,
            Fracture,
            Count,
        }

        public class DotDef
        {
            /// <summary>Seconds between ticks.</summary>
            public float interval;

            /// <summary>Share of the attacker's damage stat each tick deals.</summary>
            public float damageCoefficient;

            public DamageColorIndex damageColorIndex;

            /// <summary>The buff the victim shows per stack (the host side may set it).</summary>
            public BuffDef associatedBuff;
        }

        public class DotStack
        {
            public DotIndex dotIndex;
            public DotDef dotDef;
            public GameObject attackerObject;
            public TeamIndex attackerTeam;
            public float timer;
            public float totalDuration;
            public float damage;
            public DamageTypeCombo damageType;
            internal float tickTimer;
        }

        /// <summary>Tick interval, damage share and colour of each DoT kind, by DotIndex.</summary>
        public static readonly DotDef[] dotDefs =
        {
            new DotDef { interval = 0.25f, damageCoefficient = 0.2f, damageColorIndex = DamageColorIndex.Bleed },
            new DotDef { interval = 0.5f, damageCoefficient = 0.5f, damageColorIndex = DamageColorIndex.Item },
            new DotDef { interval = 0.2f, damageCoefficient = 0.02f, damageColorIndex = DamageColorIndex.Item },
            new DotDef { interval = 0.2f, damageCoefficient = 0.1f, damageColorIndex = DamageColorIndex.Item },
            new DotDef { interval = 0.333f, damageCoefficient = 0.333f, damageColorIndex = DamageColorIndex.Poison },
            new DotDef { interval = 0.333f, damageCoefficient = 0.2f, damageColorIndex = DamageColorIndex.Poison },
            new DotDef { interval = 0.25f, damageCoefficient = 1.333f, damageColorIndex = DamageColorIndex.SuperBleed },
            new DotDef { interval = 0.5f, damageCoefficient = 1.5f, damageColorIndex = DamageColorIndex.Item },
            new DotDef { interval = 3f, damageCoefficient = 4f, damageColorIndex = DamageColorIndex.Void },
        };

        private static readonly List<DotController> Controllers = new List<DotController>();

        public GameObject victimObject;

        public List<DotStack> dotStackList = new List<DotStack>();

        public CharacterBody victimBody => victimObject ? victimObject.GetComponent<CharacterBody>() : null;

        public HealthComponent victimHealthComponent => victimObject ? victimObject.GetComponent<HealthComponent>() : null;

        public static DotDef GetDotDef(DotIndex dotIndex)
        {
            int i = (int)dotIndex;
            return i >= 0 && i < dotDefs.Length ? dotDefs[i] : null;
        }

        /// <summary>The DoT kind whose associated buff is buffDef, or None.</summary>
        public static DotIndex GetDotDefIndex(BuffDef buffDef)
        {
            for (int i = 0; i < dotDefs.Length; i++)
            {
                if (buffDef && dotDefs[i].associatedBuff == buffDef)
                {
                    return (DotIndex)i;
                }
            }

            return DotIndex.None;
        }

        public static DotController FindDotController(GameObject victimObject)
        {
            if (!victimObject)
            {
                return null;
            }

            Controllers.RemoveAll(c => !c);
            return Controllers.Find(c => c.victimObject == victimObject);
        }

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, ProcChainMask procChainMask,
            DotIndex dotIndex, float duration, float damageMultiplier = 1f, uint? maxStacksFromAttacker = null)
        {
            var info = new InflictDotInfo
            {
                victimObject = victimObject,
                attackerObject = attackerObject,
                hitHurtBox = hitHurtBox,
                procChainMask = procChainMask,
                dotIndex = dotIndex,
                duration = duration,
                damageMultiplier = damageMultiplier,
                maxStacksFromAttacker = maxStacksFromAttacker,
            };
            InflictDot(ref info);
        }

        public static void InflictDot(ref InflictDotInfo inflictDotInfo) => On.RoR2.DotController.InflictDot_refInflictDotInfo_Chain(InflictDotOrig)(ref inflictDotInfo);

        private static void InflictDotOrig(ref InflictDotInfo inflictDotInfo)
        {
            GameObject victim = inflictDotInfo.victimObject;
            HealthComponent health = victim ? victim.GetComponent<HealthComponent>() : null;
            // There is no NetworkServer.active check here, unlike the game, where inflicting a DoT
            // does nothing off the server.
            if (!health || !health.alive || GetDotDef(inflictDotInfo.dotIndex) == null)
            {
                return;
            }

            DotController controller = FindDotController(victim);
            if (!controller)
            {
                // The controller is added as a component on the victim, unlike the game, which
                // spawns a separate networked DotController object pointing at the victim.
                controller = victim.AddComponent<DotController>();
                controller.victimObject = victim;
                Controllers.Add(controller);
            }

            controller.AddDot(inflictDotInfo);
        }

        private void Awake()
        {
            dotStackList = new List<DotStack>();
        }

        private void AddDot(InflictDotInfo info)
        {
            DotDef def = GetDotDef(info.dotIndex);
            GameObject attacker = info.attackerObject;
            if (info.maxStacksFromAttacker.HasValue)
            {
                int fromAttacker = dotStackList.FindAll(s => s.dotIndex == info.dotIndex && s.attackerObject == attacker).Count;
                if (fromAttacker >= info.maxStacksFromAttacker.Value)
                {
                    DotStack oldest = dotStackList.Find(s => s.dotIndex == info.dotIndex && s.attackerObject == attacker);
                    if (oldest != null)
                    {
                        oldest.timer = Mathf.Max(oldest.timer, info.duration);
                    }

                    return;
                }
            }

            CharacterBody attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            float damageStat = attackerBody ? attackerBody.damage : 0f;
            TeamComponent attackerTeam = attacker ? attacker.GetComponent<TeamComponent>() : null;
            var stack = new DotStack
            {
                dotIndex = info.dotIndex,
                dotDef = def,
                attackerObject = attacker,
                attackerTeam = attackerTeam ? attackerTeam.teamIndex : TeamIndex.None,
                timer = info.duration,
                totalDuration = info.duration,
                damage = info.totalDamage.HasValue && def.interval > 0f
                    ? info.totalDamage.Value / Mathf.Max(1f, info.duration / def.interval)
                    : damageStat * def.damageCoefficient * info.damageMultiplier,
                damageType = DamageType.DoT,
            };
            dotStackList.Add(stack);
            CharacterBody body = victimBody;
            if (body && def.associatedBuff)
            {
                body.AddBuff(def.associatedBuff);
            }
        }

        private void FixedUpdate()
        {
            HealthComponent health = victimHealthComponent;
            float dt = Time.fixedDeltaTime;
            for (int i = dotStackList.Count - 1; i >= 0 && i < dotStackList.Count; i--)
            {
                DotStack stack = dotStackList[i];
                stack.timer -= dt;
                stack.tickTimer += dt;
                // Each stack ticks as its own hit here, unlike the game, which sums the stacks of
                // one DoT kind into a single hit per interval.
                if (stack.tickTimer >= stack.dotDef.interval && health && health.alive)
                {
                    stack.tickTimer -= stack.dotDef.interval;
                    health.TakeDamage(new DamageInfo
                    {
                        attacker = stack.attackerObject,
                        damage = stack.damage,
                        crit = false,
                        procCoefficient = 0f,
                        damageType = stack.damageType,
                        damageColorIndex = stack.dotDef.damageColorIndex,
                        position = health.transform.position,
                        dotIndex = stack.dotIndex,
                    });
                }

                if (stack.timer <= 0f && i < dotStackList.Count && dotStackList[i] == stack)
                {
                    RemoveStackAt(i);
                }
            }
        }

        private void RemoveStackAt(int i)
        {
            DotStack stack = dotStackList[i];
            dotStackList.RemoveAt(i);
            CharacterBody body = victimBody;
            if (body && stack.dotDef.associatedBuff)
            {
                body.RemoveBuff(stack.dotDef.associatedBuff);
            }
        }

        /// <summary>The longest time left on any stack of the kind; false when there is none.</summary>
        public bool GetDotStackTotalDurationForIndex(DotIndex dotIndex, out float remainingDuration)
        {
            remainingDuration = 0f;
            bool found = false;
            foreach (DotStack stack in dotStackList)
            {
                if (stack.dotIndex == dotIndex)
                {
                    remainingDuration = Mathf.Max(remainingDuration, stack.timer);
                    found = true;
                }
            }

            return found;
        }

        /// <summary>Takes up to damageRemoved of pending damage off the kind's stacks; a stack with none left is removed.</summary>
        public void RemoveDamage(DotIndex dotIndex, float damageRemoved)
        {
            for (int i = dotStackList.Count - 1; i >= 0 && damageRemoved > 0f; i--)
            {
                DotStack stack = dotStackList[i];
                if (stack.dotIndex != dotIndex)
                {
                    continue;
                }

                float ticksLeft = stack.dotDef.interval > 0f ? Mathf.Ceil(Mathf.Max(0f, stack.timer) / stack.dotDef.interval) : 0f;
                float pending = ticksLeft * stack.damage;
                if (pending <= damageRemoved)
                {
                    damageRemoved -= pending;
                    RemoveStackAt(i);
                }
                else
                {
                    stack.timer -= damageRemoved / Mathf.Max(0.0001f, stack.damage) * stack.dotDef.interval;
                    damageRemoved = 0f;
                }
            }
        }

        public static void RemoveAllDots(GameObject victimObject)
        {
            DotController controller = FindDotController(victimObject);
            if (!controller)
            {
                return;
            }

            for (int i = controller.dotStackList.Count - 1; i >= 0; i--)
            {
                controller.RemoveStackAt(i);
            }
        }
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public HurtBox hitHurtBox;
        public ProcChainMask procChainMask;
        public DotController.DotIndex dotIndex;
        public float duration;
        public float damageMultiplier;
        public uint? maxStacksFromAttacker;

        /// <summary>When set, the whole DoT deals this much over its duration instead of a share of the attacker's damage.</summary>
        public float? totalDamage;
    }
}

namespace On.RoR2
{
    public static class DotController
    {
        public delegate void orig_InflictDot_refInflictDotInfo(ref global::RoR2.InflictDotInfo inflictDotInfo);

        public delegate void hook_InflictDot_refInflictDotInfo(orig_InflictDot_refInflictDotInfo orig, ref global::RoR2.InflictDotInfo inflictDotInfo);

        public static event hook_InflictDot_refInflictDotInfo InflictDot_refInflictDotInfo;

        internal static orig_InflictDot_refInflictDotInfo InflictDot_refInflictDotInfo_Chain(orig_InflictDot_refInflictDotInfo orig) => HookChain.Build(InflictDot_refInflictDotInfo, orig);
    }
}
