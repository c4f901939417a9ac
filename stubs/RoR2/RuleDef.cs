// Stand-in for the game's lobby rules: a category (e.g. the artifacts) holds rules, each rule holds
// the choices a lobby can vote on. Indices are set by the host side, as the rule catalog would.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class RuleCategoryDef
    {
        public string displayToken;
        public List<RuleDef> children = new List<RuleDef>();
    }

    public class RuleDef
    {
        public string globalName;
        public int globalIndex;
        public string displayToken;
        public List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
        public int defaultChoiceIndex;

        public RuleChoiceDef AddChoice(string choiceName)
        {
            var choice = new RuleChoiceDef { ruleDef = this, localName = choiceName, globalName = globalName + "." + choiceName, localIndex = choices.Count };
            choices.Add(choice);
            return choice;
        }
    }

    public class RuleChoiceDef
    {
        public RuleDef ruleDef;
        public string localName;
        public string globalName;
        public int localIndex;
        public int globalIndex;
        public string tooltipNameToken;
        public string tooltipBodyToken;
        public Sprite sprite;
    }
}
