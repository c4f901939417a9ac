// Stand-in for the game's summary of a hit that landed: the hit, the victim and attacker sides
// (bodies, masters, teams) worked out from it, and the damage actually dealt.
using UnityEngine;

namespace RoR2
{
    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;

        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex;
        public readonly bool victimIsBoss;
        public readonly bool victimIsElite;
        public readonly bool victimIsChampion;

        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly CharacterMaster attackerOwnerMaster;
        public readonly TeamIndex attackerTeamIndex;

        public readonly DotController.DotIndex dotType;

        /// <summary>Built by HealthComponent.TakeDamage once a hit has been applied.</summary>
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;

            victimTeamIndex = TeamIndex.None;
            attackerTeamIndex = TeamIndex.None;
            dotType = damageInfo != null ? damageInfo.dotIndex : DotController.DotIndex.None;

            victimBody = victim ? victim.body : null;
            if (victimBody)
            {
                victimMaster = victimBody.master;
                victimIsBoss = victimBody.isBoss;
                victimIsElite = victimBody.isElite;
                victimIsChampion = victimBody.isChampion;
                if (victimBody.teamComponent)
                {
                    victimTeamIndex = victimBody.teamComponent.teamIndex;
                }
            }

            attacker = damageInfo != null ? damageInfo.attacker : null;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            if (attackerBody)
            {
                attackerMaster = attackerBody.master;
                if (attackerBody.teamComponent)
                {
                    attackerTeamIndex = attackerBody.teamComponent.teamIndex;
                }
            }

            if (attackerMaster && attackerMaster.minionOwnership)
            {
                attackerOwnerMaster = attackerMaster.minionOwnership.ownerMaster;
            }
        }

        public bool isFallDamage => damageInfo != null && (damageInfo.damageType.damageType & DamageType.FallDamage) != 0;

        /// <summary>A hit from another body of the victim's own team.</summary>
        public bool isFriendlyFire => attackerBody && attackerBody != victimBody
            && attackerTeamIndex != TeamIndex.None && attackerTeamIndex == victimTeamIndex;
    }
}
