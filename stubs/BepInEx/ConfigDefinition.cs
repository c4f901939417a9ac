// Stand-in for BepInEx's ConfigDefinition: the section and key that name one setting.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// This stub accepts leading or trailing whitespace and characters such as '=' or brackets,
        /// which BepInEx rejects with ArgumentException.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();

        public override string ToString() => Section + "." + Key;
    }
}
