// Stand-in for the game's pickup distributor: on Start it throws out the pickups it was given.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class PickupDistributorBehavior : MonoBehaviour
    {
        public List<UniquePickup> pickups = new List<UniquePickup>();
        public float launchVelocity = 15f;

        private void Start() => On.RoR2.PickupDistributorBehavior.Start_Chain(StartOrig)(this);

        private static void StartOrig(PickupDistributorBehavior self)
        {
            for (int i = 0; i < self.pickups.Count; i++)
            {
                float angle = 360f * i / Mathf.Max(1, self.pickups.Count);
                Vector3 velocity = Vector3.up * self.launchVelocity + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 5f;
                PickupDropletController.CreatePickupDroplet(self.pickups[i], self.transform.position + Vector3.up, velocity);
            }
        }
    }
}

namespace On.RoR2
{
    public static class PickupDistributorBehavior
    {
        public delegate void orig_Start(global::RoR2.PickupDistributorBehavior self);

        public delegate void hook_Start(orig_Start orig, global::RoR2.PickupDistributorBehavior self);

        public static event hook_Start Start;

        internal static orig_Start Start_Chain(orig_Start orig) => HookChain.Build(Start, orig);
    }
}
