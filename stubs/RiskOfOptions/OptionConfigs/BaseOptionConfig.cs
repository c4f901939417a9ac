// Stand-in for RiskOfOptions' option configs: the label, help text, category and range a settings-menu option shows.
namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        /// <summary>Label in the menu; empty means the config entry's key.</summary>
        public string name = "";

        /// <summary>Help text; empty means the config entry's description.</summary>
        public string description = "";

        /// <summary>Category the option is filed in; empty means the config entry's section.</summary>
        public string category = "";
    }

    public class CheckBoxConfig : BaseOptionConfig
    {
    }

    public class StepSliderConfig : BaseOptionConfig
    {
        public float min = 0f;

        public float max = 100f;

        public float increment = 1f;

        public string FormatString = "{0}";
    }

    public class IntSliderConfig : BaseOptionConfig
    {
        public int min = 0;

        public int max = 100;

        public string formatString = "{0}";
    }
}
