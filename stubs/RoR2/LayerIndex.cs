// Stand-in for the game's named physics layers: each has a layer number and a one-layer mask.
using UnityEngine;

namespace RoR2
{
    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex entityPrecise = new LayerIndex(15);
        public static readonly LayerIndex projectile = new LayerIndex(14);
        public static readonly LayerIndex pickups = new LayerIndex(13);

        public readonly int intVal;

        public LayerIndex(int intVal)
        {
            this.intVal = intVal;
        }

        public LayerMask mask => 1 << intVal;
    }
}
