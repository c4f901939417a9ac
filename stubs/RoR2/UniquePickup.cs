// Stand-in for the game's pickup-with-variant value: which pickup, and whether it is a temporary
// (decaying) or rented copy.
using System;

namespace RoR2
{
    public struct UniquePickup : IEquatable<UniquePickup>
    {
        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);

        public PickupIndex pickupIndex;
        /// <summary>For a temporary item: how long it lasts once granted, in seconds.</summary>
        public float decayValue;
        public bool isTempItem;
        public bool isRental;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
            decayValue = 0f;
            isTempItem = false;
            isRental = false;
        }

        public bool isValid => pickupIndex.isValid;

        public bool Equals(UniquePickup other) =>
            pickupIndex == other.pickupIndex && decayValue == other.decayValue && isTempItem == other.isTempItem && isRental == other.isRental;

        public override bool Equals(object obj) => obj is UniquePickup other && Equals(other);

        public override int GetHashCode() => pickupIndex.GetHashCode();
    }
}
