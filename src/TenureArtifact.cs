/*
 * Makes monster, void and lunar bodies stronger the longer they live. Each enemy's birth time is
 * recorded by Unity instance ID when it starts or first recalculates. The RecalculateStats hook
 * scales max health, damage and move speed by a factor that grows linearly with age. Stats only
 * change when the game recalculates them, so FixedUpdateTick marks every living enemy dirty once a
 * second, and once more when the effect turns off so the growth is removed. Birth times are
 * cleared when a body is destroyed, when the run ends and on game over.
 */
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia
{
    internal static class TenureArtifact
    {
        /// <summary>
        /// Maps a body's instance ID to the Time.time when it was first seen.
        /// </summary>
        static readonly Dictionary<int, float> Born = new Dictionary<int, float>();
        static ConfigEntry<float> _growthPercent;
        static float _timer;
        /// <summary>
        /// Remembers that the effect was on, so switching it off triggers one last refresh.
        /// </summary>
        static bool _wasActive;

        public static void Bind(ConfigFile config)
        {
            _growthPercent = config.Bind(
                "Tenure",
                "GrowthPercent",
                0.5f,
                new ConfigDescription(
                    "Percent of health, damage, and move speed gained each second. Doubled artifacts double this.",
                    new AcceptableValueRange<float>(0f, 10f)));
        }

        public static void RegisterSettings()
        {
            ModSettingsManager.AddOption(new StepSliderOption(_growthPercent, new StepSliderConfig
            {
                min = 0f,
                max = 10f,
                increment = 0.05f,
                FormatString = "{0:0.00}%",
                name = "Growth per second",
                description = "Percent of health, damage, and move speed gained each second. Doubled artifacts double this.",
                category = "Tenure"
            }));
        }

        public static void Hooks()
        {
            On.RoR2.CharacterBody.Start += OnBodyStart;
            On.RoR2.CharacterBody.OnDestroy += OnBodyDestroy;
            On.RoR2.CharacterBody.RecalculateStats += OnRecalculateStats;
            Run.onRunDestroyGlobal += OnRunDestroy;
            Run.onServerGameOver += OnServerGameOver;
        }

        public static void Unhooks()
        {
            On.RoR2.CharacterBody.Start -= OnBodyStart;
            On.RoR2.CharacterBody.OnDestroy -= OnBodyDestroy;
            On.RoR2.CharacterBody.RecalculateStats -= OnRecalculateStats;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            Run.onServerGameOver -= OnServerGameOver;
            Born.Clear();
            _timer = 0f;
            _wasActive = false;
        }

        /// <summary>
        /// The timer is reset to 0 rather than reduced by one second, so any leftover fraction is
        /// discarded. This method does no server check of its own.
        /// </summary>
        public static void FixedUpdateTick()
        {
            bool enabled = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Tenure) > 0;
            if (!enabled)
            {
                if (_wasActive)
                {
                    _wasActive = false;
                    RefreshLivingEnemies();
                }
                return;
            }

            _wasActive = true;
            _timer += Time.fixedDeltaTime;
            if (_timer < 1f)
            {
                return;
            }

            _timer = 0f;
            RefreshLivingEnemies();
        }

        static void OnRunDestroy(Run run)
        {
            Born.Clear();
        }

        static void OnServerGameOver(Run run, GameEndingDef ending)
        {
            Born.Clear();
        }

        static void OnBodyStart(On.RoR2.CharacterBody.orig_Start orig, CharacterBody self)
        {
            orig(self);
            RememberBirth(self);
        }

        static void OnBodyDestroy(On.RoR2.CharacterBody.orig_OnDestroy orig, CharacterBody self)
        {
            if (self)
            {
                // Removed before orig runs, while the body is still valid, so destroyed enemies
                // leave no entries behind.
                Born.Remove(self.GetInstanceID());
            }
            orig(self);
        }

        static void OnRecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Tenure);
            if (level <= 0 || !self || !IsEnemy(self))
            {
                orig(self);
                return;
            }

            HealthComponent health = self.healthComponent;
            float currentHealth = health ? health.health : 0f;
            float preMax = self.maxHealth;
            orig(self);
            // Called here as well as in Start, so a body that recalculates before Start still gets
            // a birth time.
            RememberBirth(self);

            float born;
            if (!Born.TryGetValue(self.GetInstanceID(), out born))
            {
                return;
            }

            float percentPerSecond = (_growthPercent != null ? _growthPercent.Value : 0.5f) / 100f;
            // Age in seconds times the per-second fraction times the effect level. For example, at
            // the default 0.5 percent, level 1 and an age of 60 seconds, the multiplier is 1.3.
            float multiplier = 1f + percentPerSecond * level * Mathf.Max(0f, Time.time - born);

            float finalHealth = self.maxHealth * multiplier;
            self.maxHealth = finalHealth;
            self.damage *= multiplier;
            self.moveSpeed *= multiplier;

            // Grow health while preserving its percentage.
            if (NetworkServer.active && health && preMax > 0f)
            {
                float ratio = finalHealth / preMax;
                health.Networkhealth = Mathf.Clamp(currentHealth * ratio, 0f, finalHealth);
            }
        }

        static void RememberBirth(CharacterBody body)
        {
            if (!body || !IsEnemy(body))
            {
                return;
            }
            int id = body.GetInstanceID();
            // Only the first sighting counts, so later recalculations never reset an enemy's age.
            if (!Born.ContainsKey(id))
            {
                Born[id] = Time.time;
            }
        }

        static void RefreshLivingEnemies()
        {
            System.Collections.ObjectModel.ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                // Only living enemies are marked dirty, which makes each of them run the
                // RecalculateStats hook again.
                if (body && IsEnemy(body) && body.healthComponent && body.healthComponent.alive)
                {
                    body.MarkAllStatsDirty();
                }
            }
        }

        static bool IsEnemy(CharacterBody body)
        {
            if (!body || body.isPlayerControlled || !body.teamComponent)
            {
                return false;
            }
            TeamIndex team = body.teamComponent.teamIndex;
            // Player-controlled bodies are excluded even when they are on one of these teams.
            return team == TeamIndex.Monster || team == TeamIndex.Void || team == TeamIndex.Lunar;
        }
    }
}
