// Stand-in for the game's death rewards: the gold and experience a body's killer gets.
using UnityEngine;

namespace RoR2
{
    public class DeathRewards : MonoBehaviour
    {
        public uint goldReward;
        public uint expReward;

        public CharacterBody characterBody => GetComponent<CharacterBody>();

        /// <summary>Called by GlobalEventManager.OnCharacterDeath on the victim's rewards.</summary>
        public void OnKilledServer(DamageReport damageReport) => On.RoR2.DeathRewards.OnKilledServer_Chain(OnKilledServerOrig)(this, damageReport);

        /// <summary>The killer's master (or, for a minion, its owner) gets the gold; the killer's team the experience.</summary>
        private static void OnKilledServerOrig(DeathRewards self, DamageReport damageReport)
        {
            if (damageReport == null)
            {
                return;
            }

            CharacterMaster killer = damageReport.attackerOwnerMaster ? damageReport.attackerOwnerMaster : damageReport.attackerMaster;
            if (killer && self.goldReward > 0)
            {
                killer.GiveMoney(self.goldReward);
            }

            if (TeamManager.instance && self.expReward > 0 && damageReport.attackerTeamIndex != TeamIndex.None)
            {
                TeamManager.instance.GiveTeamExperience(damageReport.attackerTeamIndex, self.expReward);
            }
        }
    }
}

namespace On.RoR2
{
    public static class DeathRewards
    {
        public delegate void orig_OnKilledServer(global::RoR2.DeathRewards self, global::RoR2.DamageReport damageReport);

        public delegate void hook_OnKilledServer(orig_OnKilledServer orig, global::RoR2.DeathRewards self, global::RoR2.DamageReport damageReport);

        public static event hook_OnKilledServer OnKilledServer;

        internal static orig_OnKilledServer OnKilledServer_Chain(orig_OnKilledServer orig) => HookChain.Build(OnKilledServer, orig);
    }
}
