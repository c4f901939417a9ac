// Stand-in for the game's skill catalog: holds the skill defs it is given and numbers them.
using System;
using System.Collections.Generic;

namespace RoR2.Skills
{
    public static class SkillCatalog
    {
        private static SkillDef[] _skillDefs = Array.Empty<SkillDef>();

        public static IEnumerable<SkillDef> allSkillDefs => _skillDefs;

        /// <summary>The game fills the catalog from its content; the host side does it here.</summary>
        public static void SetSkillDefs(SkillDef[] newSkillDefs)
        {
            _skillDefs = newSkillDefs ?? Array.Empty<SkillDef>();
            for (int i = 0; i < _skillDefs.Length; i++)
            {
                _skillDefs[i].skillIndex = i;
            }
        }
    }
}
