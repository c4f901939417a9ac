// Stand-in for the game's chain lightning orb: hits its target, then jumps to the nearest other
// enemy within range while bounces remain, skipping the ones already hit.
using System.Collections.Generic;

namespace RoR2.Orbs
{
    public class LightningOrb : GenericDamageOrb
    {
        public int bouncesRemaining;
        public List<HealthComponent> bouncedObjects;
        public float range = 20f;
        public bool canBounceOnSameTarget;
        /// <summary>
        /// Never read in this stub; in the game the type chooses the orb's visual effect.
        /// </summary>
        public LightningType lightningType;

        public enum LightningType
        {
            Ukulele,
            Tesla,
            BFG,
            MageLightning,
            Loader,
        }

        public LightningOrb()
        {
            speed = 100f;
        }

        public override void OnArrival()
        {
            if (!target)
            {
                return;
            }

            Strike(target);
            if (bouncesRemaining <= 0)
            {
                return;
            }

            if (bouncedObjects == null)
            {
                bouncedObjects = new List<HealthComponent>();
            }

            if (!canBounceOnSameTarget && target.healthComponent)
            {
                bouncedObjects.Add(target.healthComponent);
            }

            UnityEngine.Vector3 here = CombatTargets.PositionOf(target);
            HurtBox next = PickNextTarget(here);
            if (!next)
            {
                return;
            }

            // The copy carries damageValue over unchanged; the game's LightningOrb scales each
            // bounce's damage by its damageCoefficientPerBounce field.
            var bounce = (LightningOrb)MemberwiseClone();
            bounce.origin = here;
            bounce.target = next;
            bounce.bouncesRemaining = bouncesRemaining - 1;
            OrbManager.instance.AddOrb(bounce);
        }

        /// <summary>The nearest living enemy of teamIndex within range of position not yet bounced to.</summary>
        public HurtBox PickNextTarget(UnityEngine.Vector3 position)
        {
            HurtBox best = null;
            float bestDistance = float.MaxValue;
            foreach (CharacterBody body in CombatTargets.Enemies(teamIndex))
            {
                if (!body.mainHurtBox || (bouncedObjects != null && bouncedObjects.Contains(body.healthComponent)))
                {
                    continue;
                }

                float distance = UnityEngine.Vector3.Distance(position, body.corePosition);
                if (distance <= range && distance < bestDistance)
                {
                    best = body.mainHurtBox;
                    bestDistance = distance;
                }
            }

            return best;
        }
    }
}
