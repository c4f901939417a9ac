// Stand-in helper shared by the attack stand-ins (bullets, blasts, orbs, projectiles): finds the
// living bodies an attack of a team may hit, and lands a hit the way the game does (TakeDamage
// on the victim, then the on-hit step).
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    internal static class CombatTargets
    {
        /// <summary>Living bodies with a health component that are not on team (any team for None).</summary>
        public static List<CharacterBody> Enemies(TeamIndex team)
        {
            var result = new List<CharacterBody>();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive)
                {
                    continue;
                }

                TeamIndex bodyTeam = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
                if (team != TeamIndex.None && bodyTeam == team)
                {
                    continue;
                }

                result.Add(body);
            }

            return result;
        }

        public static TeamIndex TeamOf(GameObject gameObject)
        {
            CharacterBody body = gameObject ? gameObject.GetComponent<CharacterBody>() : null;
            return body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
        }

        public static Vector3 PositionOf(HurtBox hurtBox)
        {
            if (!hurtBox)
            {
                return Vector3.zero;
            }

            CharacterBody body = hurtBox.healthComponent ? hurtBox.healthComponent.body : null;
            return body ? body.corePosition : hurtBox.transform.position;
        }

        /// <summary>Applies the hit to victim and runs the on-hit step for it.</summary>
        public static void Strike(DamageInfo damageInfo, HealthComponent victim)
        {
            if (!victim)
            {
                return;
            }

            victim.TakeDamage(damageInfo);
            GlobalEventManager.instance.OnHitEnemy(damageInfo, victim.gameObject);
        }
    }
}
