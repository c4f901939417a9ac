// Stand-in for RiskOfOptions' BaseOption: one settings-menu control bound to a BepInEx config entry.
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        /// <summary>GUID of the plug-in the option is filed under (set by ModSettingsManager.AddOption).</summary>
        public string ModGuid { get; internal set; }

        /// <summary>Category the option is filed in (set by ModSettingsManager.AddOption).</summary>
        public string Category { get; internal set; }

        /// <summary>Label shown in the menu: the config's name, else the entry's key.</summary>
        public string Name => string.IsNullOrEmpty(GetConfig().name) ? GetConfigEntry().Definition.Key : GetConfig().name;

        /// <summary>Help text shown in the menu: the config's description, else the entry's.</summary>
        public string Description => string.IsNullOrEmpty(GetConfig().description) ? GetConfigEntry().Description.Description : GetConfig().description;

        public abstract ConfigEntryBase GetConfigEntry();

        public abstract BaseOptionConfig GetConfig();

        /// <summary>Category this option asks for: the config's category, else the entry's section.</summary>
        internal string RequestedCategory
            => string.IsNullOrEmpty(GetConfig().category) ? GetConfigEntry().Definition.Section : GetConfig().category;
    }
}
