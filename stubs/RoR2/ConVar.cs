// Stand-in for the game's console variables (namespace RoR2.ConVar): a named value settable from text.
namespace RoR2.ConVar
{
    public abstract class BaseConVar
    {
        protected BaseConVar(string name, string defaultValue, string helpText)
        {
            this.name = name;
            this.defaultValue = defaultValue;
            this.helpText = helpText;
        }

        public string name { get; }

        public string defaultValue { get; }

        public string helpText { get; }

        public abstract string GetString();
    }
}
