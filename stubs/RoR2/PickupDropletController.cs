// Stand-in for the game's pickup droplet: thrown from a chest or drop, it lands on the next physics
// step and becomes a pickup lying where it was thrown from.
using UnityEngine;

namespace RoR2
{
    public class PickupDropletController : MonoBehaviour
    {
        public GenericPickupController.CreatePickupInfo createPickupInfo;
        /// <summary>
        /// Stored but never applied in this stub, so the droplet never flies; in the game the
        /// droplet is launched with this velocity and becomes a pickup where it lands.
        /// </summary>
        public Vector3 velocity;

        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            var go = new GameObject("PickupDroplet");
            go.transform.position = position;
            PickupDropletController droplet = go.AddComponent<PickupDropletController>();
            droplet.createPickupInfo = pickupInfo;
            droplet.createPickupInfo.position = position;
            droplet.velocity = velocity;
        }

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity) =>
            CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = position, rotation = Quaternion.identity }, position, velocity);

        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity) =>
            CreatePickupDroplet(new UniquePickup(pickupIndex), position, velocity);

        private void FixedUpdate()
        {
            if (createPickupInfo.pickup.isValid)
            {
                createPickupInfo.position = transform.position;
                GenericPickupController.CreatePickup(in createPickupInfo);
            }

            Destroy(gameObject);
        }
    }
}
