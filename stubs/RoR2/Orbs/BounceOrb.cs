// Stand-in for the game's bouncing hook orb (Sentient Meat Hook): a damaging orb, plus the search
// for the enemies near a point it is sent to.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public class BounceOrb : GenericDamageOrb
    {
        public List<HealthComponent> bouncedObjects;

        /// <summary>
        /// Fills dest with up to maxTargets hurt boxes of living enemies of teamIndex within range
        /// of position, nearest first, leaving out the health components in exclude.
        /// </summary>
        public static void SearchForTargets(BullseyeSearch search, TeamIndex teamIndex, Vector3 position, float range, int maxTargets, List<HurtBox> dest, List<HealthComponent> exclude)
        {
            var found = new List<(float distance, HurtBox hurtBox)>();
            foreach (CharacterBody body in CombatTargets.Enemies(teamIndex))
            {
                if (!body.mainHurtBox || (exclude != null && exclude.Contains(body.healthComponent)))
                {
                    continue;
                }

                float distance = Vector3.Distance(position, body.corePosition);
                if (distance <= range)
                {
                    found.Add((distance, body.mainHurtBox));
                }
            }

            found.Sort((a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < found.Count && i < maxTargets; i++)
            {
                dest.Add(found[i].hurtBox);
            }
        }
    }
}
