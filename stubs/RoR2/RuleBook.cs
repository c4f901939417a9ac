// Stand-in for the game's rule book: the choice taken for each rule of the lobby.
using System.Collections.Generic;

namespace RoR2
{
    public class RuleBook
    {
        private readonly Dictionary<RuleDef, RuleChoiceDef> _choices = new Dictionary<RuleDef, RuleChoiceDef>();

        /// <summary>The choice taken for a rule, else its default choice.</summary>
        public RuleChoiceDef GetRuleChoice(RuleDef ruleDef)
        {
            if (ruleDef == null)
            {
                return null;
            }

            if (_choices.TryGetValue(ruleDef, out RuleChoiceDef choice))
            {
                return choice;
            }

            return ruleDef.defaultChoiceIndex >= 0 && ruleDef.defaultChoiceIndex < ruleDef.choices.Count ? ruleDef.choices[ruleDef.defaultChoiceIndex] : null;
        }
    }
}
