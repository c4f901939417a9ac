/*
 * Takes gold from a player's master whenever the server reports damage to a player-controlled
 * body. The loss scales with the share of the victim's combined maximum health and shield that the
 * hit removed, the configured setting and the artifact's effect level. Bind creates the setting,
 * RegisterSettings exposes it as a slider, and Hooks attaches the damage handler.
 */
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;

namespace GalvoLia
{
    // Artifact of Siphoning: a player who takes damage loses a share of their gold
    // based on the fraction of their health the damage represents.
    internal static class SiphoningArtifact
    {
        // Default value of the gold-loss setting.
        private const float DefaultPercent = 10f;

        /// <summary>
        /// Limited to 0–200 by its acceptable-value range; OnServerDamageDealt uses DefaultPercent
        /// instead if Bind never ran.
        /// </summary>
        private static ConfigEntry<float> _percent;

        // Create the config entry.
        public static void Bind(ConfigFile config)
        {
            _percent = config.Bind(
                "Siphoning",
                "MaxHealthPercent",
                DefaultPercent,
                new ConfigDescription("Percentage of gold stolen based on the fraction of damage dealt relative to your max health + max shield.", new AcceptableValueRange<float>(0f, 200f)));
        }

        // Register the configs in the Risk of Options settings page.
        public static void RegisterSettings()
        {
            ModSettingsManager.AddOption(new StepSliderOption(_percent, new StepSliderConfig
            {
                min = 0f,
                max = 200f,
                increment = 1f,
                FormatString = "{0:0}%",
                name = "Gold stolen",
                description = "Percentage of gold stolen based on the fraction of damage dealt relative to your max health + max shield.",
                category = "Siphoning"
            }));
        }

        public static void Hooks()
        {
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }

        public static void Unhooks()
        {
            GlobalEventManager.onServerDamageDealt -= OnServerDamageDealt;
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || report == null)
                return;

            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Siphoning);
            if (level <= 0 || report.damageDealt <= 0f)
                return;

            CharacterBody victimBody = report.victimBody;
            if (victimBody == null || !victimBody.isPlayerControlled || victimBody.healthComponent == null)
                return;

            CharacterMaster victimMaster = report.victimMaster;
            // A master with no gold has nothing to take.
            if (victimMaster == null || victimMaster.money == 0u)
                return;

            HealthComponent health = victimBody.healthComponent;
            float maxTotal = health.fullHealth + health.fullShield;
            // Guards the division below against a zero pool.
            if (maxTotal <= 0f)
                return;

            float basePercent = _percent != null ? _percent.Value : DefaultPercent;
            // Clamped so a hit larger than the whole health and shield pool counts as 1.
            float fraction = Mathf.Clamp01(report.damageDealt / maxTotal);
            // The setting is divided by 10, not 100, so the default of 10 gives a multiplier of 1.
            // Example: level 1 and 50 damage against 100 health plus shield give fraction 0.5 and
            // percent 0.5; with 200 gold, steal is ceil(100) = 100.
            float percent = fraction * (basePercent / 10f) * level;

            // Capped at the current money, so the unsigned subtraction below cannot wrap.
            uint steal = (uint)Mathf.Min(victimMaster.money, Mathf.CeilToInt(victimMaster.money * percent));
            // A zero result becomes 1 only while percent is positive and gold remains; a setting
            // of 0 gives percent 0 and the handler returns.
            if (steal == 0u)
            {
                if (percent > 0f && victimMaster.money > 0u)
                    steal = 1u;
                else
                    return;
            }

            victimMaster.money -= steal;
        }
    }
}
