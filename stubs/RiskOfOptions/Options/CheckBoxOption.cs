// Stand-in for RiskOfOptions' CheckBoxOption: a checkbox bound to a ConfigEntry<bool>.
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;

namespace RiskOfOptions.Options
{
    public class CheckBoxOption : BaseOption
    {
        private readonly ConfigEntry<bool> _configEntry;
        private readonly CheckBoxConfig _config;

        public CheckBoxOption(ConfigEntry<bool> configEntry) : this(configEntry, new CheckBoxConfig())
        {
        }

        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config)
        {
            _configEntry = configEntry;
            _config = config ?? new CheckBoxConfig();
        }

        public bool Value => _configEntry.Value;

        /// <summary>Ticks or clears the box, as a click in the settings menu does: the config entry takes the value.</summary>
        public void SetValue(bool value) => _configEntry.Value = value;

        public override ConfigEntryBase GetConfigEntry() => _configEntry;

        public override BaseOptionConfig GetConfig() => _config;
    }
}
