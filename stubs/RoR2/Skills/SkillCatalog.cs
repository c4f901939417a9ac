// Stand-in for the game's skill catalog: holds the skill defs it is given and numbers them.
using System;
using System.Collections.Generic;

namespace RoR2.Skills
{
    public static class SkillCatalog
    {
        private static SkillDef[] _skillDefs = Array.Empty<SkillDef>();

        public static IEnumerable<SkillDef> allSkillDefs => _skillDefs;
    }
}
