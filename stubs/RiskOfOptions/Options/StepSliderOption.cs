// Stand-in for RiskOfOptions' StepSliderOption: a float slider moving in fixed steps, bound to a ConfigEntry<float>.
using System;
using System.Globalization;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;

namespace RiskOfOptions.Options
{
    public class StepSliderOption : BaseOption
    {
        private readonly ConfigEntry<float> _configEntry;
        private readonly StepSliderConfig _config;

        public StepSliderOption(ConfigEntry<float> configEntry) : this(configEntry, new StepSliderConfig())
        {
        }

        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config)
        {
            _configEntry = configEntry;
            _config = config ?? new StepSliderConfig();
        }

        public float Value => _configEntry.Value;

        /// <summary>
        /// Moves the slider as a drag in the settings menu does: the value snaps to the nearest step from min,
        /// stays within min..max, and the config entry takes it.
        /// </summary>
        public void SetValue(float value)
        {
            float min = _config.min;
            float max = _config.max;
            if (_config.increment > 0f)
            {
                double steps = Math.Round((value - min) / (double)_config.increment, MidpointRounding.AwayFromZero);
                value = (float)Math.Round(min + steps * _config.increment, 6);
            }

            _configEntry.Value = Math.Min(max, Math.Max(min, value));
        }

        /// <summary>The value as the menu shows it, through the config's FormatString.</summary>
        public string FormattedValue => string.Format(CultureInfo.InvariantCulture, _config.FormatString ?? "{0}", Value);

        public override ConfigEntryBase GetConfigEntry() => _configEntry;

        public override BaseOptionConfig GetConfig() => _config;
    }
}
