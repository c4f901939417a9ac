/*
 * Spreads visible, non-cooldown buffs and damage-over-time effects between nearby living
 * characters, on the server only, while the Affliction artifact is active. FixedUpdateTick limits
 * the work to one pulse every quarter second and passes Share the configured radius multiplied by
 * the artifact's effect level. Share fills the shared Carriers list with living player bodies, and
 * optionally with non-player-team bodies. For each carrier, Collect snapshots its statuses into
 * the shared Statuses list, and Apply and SpreadDot read that list for every other carrier in
 * range. Until Bind has run, the code uses the same values as the config defaults.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions;
using RoR2;
using RoR2.ConVar;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
namespace GalvoLia
{

      internal static class AfflictionArtifact
    {
        /// <summary>
        /// Seconds of game time between pulses, so at most four pulses run per second.
        /// </summary>
        private const float PulseInterval = 0.25f;
        /// <summary>
        /// Caps the stacks added for one status per source-target pair per pulse. For example, if
        /// the source has 100 stacks and the target has 10, 90 are missing, and 40 are added this
        /// pulse.
        /// </summary>
        private const int MaxStacksPerPulse = 40;
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<bool> _reapply;
        private static ConfigEntry<bool> _enemies;

        /// <summary>
        /// A snapshot of one buff on the carrier being collected. DotIndex is read only when Dot is
        /// true, and Duration is used only when Timed is true or a DOT is being spread.
        /// </summary>
        private struct Status
        {
            public BuffDef Def;
            public int Count;
            public float Duration;
            public bool Timed;
            public bool Dot;
            public DotController.DotIndex DotIndex;
        }

        /// <summary>
        /// Reused every pulse and cleared instead of reallocated. It holds only the statuses of the
        /// carrier whose turn it is in Share.
        /// </summary>
        private static readonly List<Status> Statuses = new List<Status>();
        private static readonly List<CharacterBody> Carriers = new List<CharacterBody>();
        /// <summary>
        /// Time.time at which the next pulse may run. It starts at zero, so the first eligible tick
        /// pulses at once.
        /// </summary>
        private static float _nextPulse;

        public static void Bind(ConfigFile config)
        {
            _radius = config.Bind("Affliction", "Radius", 5f,
                new ConfigDescription("Meters in which statuses spread. Doubled artifacts double this.",
                    new AcceptableValueRange<float>(1f, 50f)));
            _reapply = config.Bind("Affliction", "Reapply", true,
                "When on, a status is refreshed on someone who already has it. When off, it only spreads to someone who does not have it yet.");
            _enemies = config.Bind("Affliction", "EnemiesSpread", false,
                "When on, enemies also pass statuses to whoever is nearby. Off by default.");
        }

        public static void RegisterSettings()
        {
            ModSettingsManager.AddOption(new RiskOfOptions.Options.StepSliderOption(
                _radius, new RiskOfOptions.OptionConfigs.StepSliderConfig
                {
                    min = 1f, max = 50f, increment = 0.5f, FormatString = "{0:0.0}m",
                    name = "Spread radius",
                    description = "Meters in which statuses spread. Doubled artifacts double this.",
                    category = "Affliction"
                }));
            ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(_reapply,
                new RiskOfOptions.OptionConfigs.CheckBoxConfig
                {
                    name = "Reapply to affected targets",
                    description = "When on, a status is refreshed on someone who already has it.",
                    category = "Affliction"
                }));
            ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(_enemies,
                new RiskOfOptions.OptionConfigs.CheckBoxConfig
                {
                    name = "Enemies spread statuses",
                    description = "When on, enemies also pass statuses to whoever is nearby.",
                    category = "Affliction"
                }));
        }

        public static void FixedUpdateTick()
        {
            // With level 2 and a radius of 5, statuses reach 10 meters.
            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Affliction);
            if (level <= 0 || !NetworkServer.active || Time.time < _nextPulse)
            {
                return;
            }

            // Scheduling from the current time means ticks skipped while the artifact was off do
            // not cause a burst of pulses.
            _nextPulse = Time.time + PulseInterval;
            Share((_radius != null ? _radius.Value : 5f) * level);
        }

        private static void Share(float radius)
        {
            Carriers.Clear();
            foreach (PlayerCharacterMasterController controller in PlayerCharacterMasterController.instances)
            {
                // Players whose master has no body yet, such as dead players, are skipped.
                CharacterBody body = controller?.master ? controller.master.GetBody() : null;
                if (body && body.healthComponent && body.healthComponent.alive)
                {
                    Carriers.Add(body);
                }
            }

            // With fewer than two players and enemies switched off, no pair can exchange anything.
            if (Carriers.Count < 2 && (_enemies == null || !_enemies.Value))
            {
                return;
            }

            if (_enemies != null && _enemies.Value)
            {
                ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
                for (int index = 0; index < bodies.Count; index++)
                {
                    CharacterBody body = bodies[index];
                    // Player-controlled bodies were already added from the controller list.
                    // Player-team bodies without a controller are excluded, so they never carry or
                    // receive statuses.
                    if (!body || body.isPlayerControlled || !body.healthComponent || !body.healthComponent.alive)
                    {
                        continue;
                    }

                    if (body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player)
                    {
                        continue;
                    }

                    Carriers.Add(body);
                }
            }

            // Checked again because enemies may have brought the count up to two.
            if (Carriers.Count < 2)
            {
                return;
            }

            // Squared distances avoid a square root. A 10 m radius compares against 100.
            float reachSq = radius * radius;
            for (int id = 0; id < Carriers.Count; id++)
            {
                // Collect overwrites Statuses for each source in turn. A status that an earlier
                // carrier applies in this pulse already appears in a later carrier's snapshot, so
                // it can pass along a chain of carriers within one pulse.
                Collect(Carriers[id]);
                if (Statuses.Count == 0)
                {
                    continue;
                }

                Vector3 source = Carriers[id].corePosition;
                for (int other = 0; other < Carriers.Count; other++)
                {
                    if (id == other)
                    {
                        continue;
                    }

                    if ((source - Carriers[other].corePosition).sqrMagnitude <= reachSq)
                    {
                        Apply(Carriers[id], Carriers[other]);
                    }
                }
            }
        }

        /// <summary>
        /// Scans every buff in the catalog on the given body. It skips hidden and cooldown buffs
        /// and anything with zero stacks.
        /// </summary>
        private static void Collect(CharacterBody body)
        {
            Statuses.Clear();
            int count = BuffCatalog.buffCount;
            for (int index = 0; index < count; index++)
            {
                BuffDef def = BuffCatalog.GetBuffDef((BuffIndex)index);
                if (!def || def.isHidden || def.isCooldown)
                {
                    continue;
                }

                int stacks = body.GetBuffCount(def);
                if (stacks <= 0)
                {
                    continue;
                }

                float duration;
                // A buff counts as timed only if the body reports a positive total duration.
                // Permanent buffs stay untimed.
                bool timed = body.GetTimedBuffTotalDurationForIndex(def.buffIndex, out duration) && duration > 0f;
                bool dot = def.isDOT;
                DotController.DotIndex dotIndex = dot ? DotController.GetDotDefIndex(def) : DotController.DotIndex.Bleed;
                // A DOT buff with no registered DOT definition is handled as an ordinary buff.
                if (dot && DotController.GetDotDef(dotIndex) == null)
                {
                    dot = false;
                }

                Statuses.Add(new Status
                {
                    Def = def,
                    Count = stacks,
                    Duration = duration,
                    Timed = timed,
                    Dot = dot,
                    DotIndex = dotIndex
                });
            }
        }

        private static void Apply(CharacterBody source, CharacterBody target)
        {
            for (int index = 0; index < Statuses.Count; index++)
            {
                Status status = Statuses[index];
                // An unset entry counts as on. When reapply is off, any status the target already
                // holds is skipped, whatever its stack count.
                if ((_reapply == null || _reapply.Value) == false && target.GetBuffCount(status.Def) > 0)
                {
                    continue;
                }

                if (status.Dot)
                {
                    SpreadDot(source, target, status);
                    continue;
                }

                // A timed buff that cannot stack is added once with the source's total duration,
                // whatever the target already has.
                if (status.Timed && !status.Def.canStack)
                {
                    target.AddTimedBuff(status.Def, status.Duration);
                    continue;
                }

                // Other buffs are topped up to the source's count. For example, source 5 and
                // target 2 gives 3 added. A target already at or above the source's count gains
                // nothing.
                int missing = status.Count - target.GetBuffCount(status.Def);
                if (missing <= 0)
                {
                    continue;
                }

                if (missing > MaxStacksPerPulse)
                {
                    missing = MaxStacksPerPulse;
                }

                if (status.Timed)
                {
                    for (int count = 0; count < missing; count++)
                    {
                        target.AddTimedBuff(status.Def, status.Duration);
                    }
                }
                else
                {
                    for (int count = 0; count < missing; count++)
                    {
                        target.AddBuff(status.Def);
                    }
                }
            }
        }

        /// <summary>
        /// Tops the target's DOT up to the source's stack count, with the source as attacker. The
        /// cap and duration limits apply the same way as in Apply.
        /// </summary>
        private static void SpreadDot(CharacterBody source, CharacterBody target, Status status)
        {
            int missing = status.Count - target.GetBuffCount(status.Def);
            if (missing <= 0)
            {
                return;
            }

            if (missing > MaxStacksPerPulse)
            {
                missing = MaxStacksPerPulse;
            }

            // The buff's own timer is used first. Otherwise the duration comes from the source's
            // DotController, and if neither gives a positive value nothing spreads.
            float duration = status.Duration;
            if (duration <= 0f)
            {
                DotController controller = DotController.FindDotController(source.gameObject);
                if (!controller || !controller.GetDotStackTotalDurationForIndex(status.DotIndex, out duration) || duration <= 0f)
                {
                    return;
                }
            }

            // A target without a main hurt box receives only one timed buff and no DOT damage.
            if (!target.mainHurtBox)
            {
                target.AddTimedBuff(status.Def, duration);
                return;
            }

            for (int count = 0; count < missing; count++)
            {
                // Each call inflicts one stack with a damage multiplier of 1, so missing stacks
                // take that many calls.
                DotController.InflictDot(target.gameObject, source.gameObject, target.mainHurtBox,
                    default, status.DotIndex, duration, 1f, null);
            }
        }
    }

}
