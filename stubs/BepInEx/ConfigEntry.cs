// Stand-in for BepInEx's ConfigEntryBase / ConfigEntry<T>: one bound setting; setting Value clamps it,
// saves the file and raises SettingChanged.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// This stub does not reject AcceptableValues made for a different type than the setting,
        /// unlike BepInEx, which throws ArgumentException.
        /// </summary>
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue);

        public void SetSerializedValue(string value) => BoxedValue = ConfigFile.FromText(value, SettingType);

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null)
            {
                return (T)Description.AcceptableValues.Clamp(value);
            }

            return value;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value))
                {
                    return;
                }

                _typedValue = value;
                ConfigFile.OnSettingChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        /// <summary>Sets the value read from the file, without saving or raising SettingChanged.</summary>
        internal void Load(T value) => _typedValue = ClampValue(value);
    }
}
