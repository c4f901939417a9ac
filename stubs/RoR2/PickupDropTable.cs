// Stand-in for the game's drop table asset: a weighted list of pickups a chest or terminal rolls from.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class PickupDropTable : ScriptableObject
    {
        public List<PickupIndex> pickups = new List<PickupIndex>();
        public List<float> weights = new List<float>();

        /// <summary>One pickup drawn by weight (weight 1 where none is given); none when the table is empty.</summary>
        public virtual UniquePickup GenerateDrop()
        {
            float total = 0f;
            for (int i = 0; i < pickups.Count; i++)
            {
                total += Weight(i);
            }

            if (pickups.Count == 0 || total <= 0f)
            {
                return UniquePickup.none;
            }

            float roll = Random.value * total;
            for (int i = 0; i < pickups.Count; i++)
            {
                roll -= Weight(i);
                if (roll < 0f)
                {
                    return new UniquePickup(pickups[i]);
                }
            }

            return new UniquePickup(pickups[pickups.Count - 1]);
        }

        private float Weight(int i) => i < weights.Count ? Mathf.Max(0f, weights[i]) : 1f;
    }
}
