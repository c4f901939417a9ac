// Stand-in for BepInEx's ConfigDescription: a setting's help text and its acceptable values.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }
}
