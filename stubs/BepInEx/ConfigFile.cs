// Stand-in for BepInEx's ConfigFile: binds settings to a real .cfg file, reading saved values when a
// setting is bound and writing the whole file again when a setting is bound or changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object _lock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values read from the file that no Bind has claimed yet; written back on save.</summary>
        private readonly Dictionary<ConfigDefinition, string> _orphaned = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            Reload();
            // In this stub, saveOnInit writes the file even when it already exists. BepInEx
            // reloads an existing file and saves on init only when there is none.
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (_lock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    return existing as ConfigEntry<T>
                        ?? throw new ArgumentException("The setting " + definition + " is already bound as " + existing.SettingType.Name);
                }

                entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (_orphaned.TryGetValue(definition, out string saved))
                {
                    try
                    {
                        entry.Load((T)FromText(saved, typeof(T)));
                    }
                    catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
                    {
                        // An unreadable saved value leaves the default in place.
                    }

                    _orphaned.Remove(definition);
                }
            }

            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        /// <summary>Reads the file again: bound settings take the saved values, other keys are kept for later binds.</summary>
        public void Reload()
        {
            lock (_lock)
            {
                _orphaned.Clear();
                // In this stub, a missing file just leaves the unclaimed keys empty. BepInEx reads
                // the file without this check, so a missing file makes it throw.
                if (!File.Exists(ConfigFilePath))
                {
                    return;
                }

                _reloading = true;
                try
                {
                    ReadFile();
                }
                finally
                {
                    _reloading = false;
                }
            }
        }

        private void ReadFile()
        {
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int split = line.IndexOf('=');
                if (split <= 0)
                {
                    continue;
                }

                ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    try
                    {
                        entry.SetSerializedValue(value);
                    }
                    catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
                    {
                        // An unreadable saved value leaves the current one in place.
                    }
                }
                else
                {
                    _orphaned[definition] = value;
                }
            }
        }

        /// <summary>Writes every bound setting (with its description, type, default and range) and every unclaimed saved key.</summary>
        public void Save()
        {
            lock (_lock)
            {
                StringBuilder text = new StringBuilder();
                if (_owner != null)
                {
                    text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    text.AppendLine("## Plugin GUID: " + _owner.GUID);
                    text.AppendLine();
                }

                IEnumerable<(ConfigDefinition Definition, ConfigEntryBase Entry, string Orphan)> all = _entries
                    .Select(pair => (pair.Key, pair.Value, (string)null))
                    .Concat(_orphaned.Select(pair => (pair.Key, (ConfigEntryBase)null, pair.Value)));
                foreach (var section in all.GroupBy(item => item.Definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
                {
                    text.AppendLine("[" + section.Key + "]");
                    text.AppendLine();
                    foreach (var item in section.OrderBy(i => i.Definition.Key, StringComparer.Ordinal))
                    {
                        if (item.Entry != null)
                        {
                            ConfigEntryBase entry = item.Entry;
                            foreach (string line in entry.Description.Description.Split('\n'))
                            {
                                if (line.Trim().Length > 0)
                                {
                                    text.AppendLine("## " + line.Trim());
                                }
                            }

                            text.AppendLine("# Setting type: " + entry.SettingType.Name);
                            text.AppendLine("# Default value: " + ToText(entry.DefaultValue));
                            if (entry.Description.AcceptableValues != null)
                            {
                                text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                            }

                            text.AppendLine(item.Definition.Key + " = " + entry.GetSerializedValue());
                        }
                        else
                        {
                            text.AppendLine(item.Definition.Key + " = " + item.Orphan);
                        }

                        text.AppendLine();
                    }
                }

                string folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet && !_reloading)
            {
                Save();
            }
        }

        internal static string ToText(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case bool b:
                    return b ? "true" : "false";
                case float f:
                    return f.ToString("R", CultureInfo.InvariantCulture);
                case double d:
                    return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        internal static object FromText(string text, Type type)
        {
            // This stub takes strings as written and also saves them unchanged, while BepInEx
            // unescapes strings on reading and escapes them on saving.
            if (type == typeof(string))
            {
                return text;
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }

            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }

            // This stub reads any type that Convert.ChangeType handles, while BepInEx reads only
            // the types its TOML converter supports and throws for others.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
