// Stand-in for the game's end-of-stage conversion of the players' leftover gold into experience:
// while it exists, each fixed step moves every player's money to their team's experience.
using UnityEngine;

namespace RoR2
{
    public class ConvertPlayerMoneyToExperience : MonoBehaviour
    {
        private void FixedUpdate() => On.RoR2.ConvertPlayerMoneyToExperience.FixedUpdate_Chain(FixedUpdateOrig)(this);

        /// <summary>
        /// All of each player's money moves at once, every step and without orbs; the game's
        /// version pays it out gradually.
        /// </summary>
        private static void FixedUpdateOrig(ConvertPlayerMoneyToExperience self)
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = player ? player.master : null;
                if (!master || master.money == 0)
                {
                    continue;
                }

                uint money = master.money;
                master.money = 0;
                if (TeamManager.instance)
                {
                    TeamManager.instance.GiveTeamExperience(master.teamIndex, money);
                }
            }
        }
    }
}

namespace On.RoR2
{
    public static class ConvertPlayerMoneyToExperience
    {
        public delegate void orig_FixedUpdate(global::RoR2.ConvertPlayerMoneyToExperience self);

        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.ConvertPlayerMoneyToExperience self);

        public static event hook_FixedUpdate FixedUpdate;

        internal static orig_FixedUpdate FixedUpdate_Chain(orig_FixedUpdate orig) => HookChain.Build(FixedUpdate, orig);
    }
}
