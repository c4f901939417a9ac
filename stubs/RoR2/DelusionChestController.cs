// Stand-in for the game's Delusion chest: remembers the pickup it really held and the one chosen.
using UnityEngine;

namespace RoR2
{
    public class DelusionChestController : MonoBehaviour
    {
        /// <summary>The pickup the chest really held.</summary>
        public PickupIndex DelusionPickupIndex = PickupIndex.none;

        /// <summary>The pickup the player chose (recorded when the picker hands the choice to the chest).</summary>
        public PickupIndex selectedPickupIndex = PickupIndex.none;

        public bool IsSelectedCorrectly() => selectedPickupIndex != PickupIndex.none && selectedPickupIndex == DelusionPickupIndex;
    }
}
