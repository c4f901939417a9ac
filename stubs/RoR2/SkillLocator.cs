// Stand-in for the game's skill locator (and SkillSlot): which GenericSkill on a body is its
// primary, secondary, utility and special (set by the host side).
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special,
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;

        /// <summary>Every skill slot on the body's object.</summary>
        public GenericSkill[] AllSkills => GetComponents<GenericSkill>();

        public GenericSkill GetSkill(SkillSlot skillSlot)
        {
            switch (skillSlot)
            {
                case SkillSlot.Primary:
                    return primary;
                case SkillSlot.Secondary:
                    return secondary;
                case SkillSlot.Utility:
                    return utility;
                case SkillSlot.Special:
                    return special;
                default:
                    return null;
            }
        }
    }
}
