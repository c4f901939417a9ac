// Stand-in for RiskOfOptions' IntSliderOption: a whole-number slider bound to a ConfigEntry<int>.
using System;
using System.Globalization;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;

namespace RiskOfOptions.Options
{
    public class IntSliderOption : BaseOption
    {
        private readonly ConfigEntry<int> _configEntry;
        private readonly IntSliderConfig _config;

        public IntSliderOption(ConfigEntry<int> configEntry) : this(configEntry, new IntSliderConfig())
        {
        }

        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config)
        {
            _configEntry = configEntry;
            _config = config ?? new IntSliderConfig();
        }

        public int Value => _configEntry.Value;

        /// <summary>Moves the slider as the settings menu does: the value stays within min..max and the config entry takes it.</summary>
        public void SetValue(int value) => _configEntry.Value = Math.Min(_config.max, Math.Max(_config.min, value));

        /// <summary>The value as the menu shows it, through the config's formatString.</summary>
        public string FormattedValue => string.Format(CultureInfo.InvariantCulture, _config.formatString ?? "{0}", Value);

        public override ConfigEntryBase GetConfigEntry() => _configEntry;

        public override BaseOptionConfig GetConfig() => _config;
    }
}
