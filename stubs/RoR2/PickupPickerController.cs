// Stand-in for the game's pickup choice (Command's picker, Delusion's chest choice): choosing an option
// puts that pickup in the world; a Delusion choice is checked against the chest's hidden pickup.
using System;
using UnityEngine;

namespace RoR2
{
    public class PickupPickerController : MonoBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }

        public Option[] options = Array.Empty<Option>();
        public bool isDelusionChoice;
        public bool isRebirthChoice;

        public void HandlePickupSelected(int choiceIndex) =>
            On.RoR2.PickupPickerController.HandlePickupSelected_Chain(HandlePickupSelectedOrig)(this, choiceIndex);

        private static void HandlePickupSelectedOrig(PickupPickerController self, int choiceIndex)
        {
            if (choiceIndex < 0 || choiceIndex >= self.options.Length || !self.options[choiceIndex].available)
            {
                return;
            }

            if (self.isDelusionChoice)
            {
                self.OnDelusionPickupSelected(choiceIndex);
                return;
            }

            // The picker becomes the chosen pickup.
            GenericPickupController.CreatePickup(new GenericPickupController.CreatePickupInfo
            {
                pickup = self.options[choiceIndex].pickup,
                position = self.transform.position,
                rotation = Quaternion.identity,
            });
            // Unity destroys an object at the end of the frame, so the picker is still there for the
            // rest of this call.
            Destroy(self.gameObject, Time.deltaTime);
        }

        /// <summary>
        /// Records the chosen pickup on the chest; a correct guess puts the chest's pickup in the world,
        /// a wrong one gives nothing.
        /// </summary>
        public void OnDelusionPickupSelected(int pickupSelectedIndex) =>
            On.RoR2.PickupPickerController.OnDelusionPickupSelected_Chain(OnDelusionPickupSelectedOrig)(this, pickupSelectedIndex);

        private static void OnDelusionPickupSelectedOrig(PickupPickerController self, int pickupSelectedIndex)
        {
            DelusionChestController chest = self.GetComponent<DelusionChestController>();
            if (chest)
            {
                chest.selectedPickupIndex = self.options[pickupSelectedIndex].pickup.pickupIndex;
            }

            if (!chest || !chest.IsSelectedCorrectly())
            {
                return;
            }

            GenericPickupController.CreatePickup(new GenericPickupController.CreatePickupInfo
            {
                pickup = new UniquePickup(chest.DelusionPickupIndex),
                position = self.transform.position + Vector3.up,
                rotation = Quaternion.identity,
            });
        }
    }
}

namespace On.RoR2
{
    public static class PickupPickerController
    {
        public delegate void orig_HandlePickupSelected(global::RoR2.PickupPickerController self, int choiceIndex);

        public delegate void hook_HandlePickupSelected(orig_HandlePickupSelected orig, global::RoR2.PickupPickerController self, int choiceIndex);

        public static event hook_HandlePickupSelected HandlePickupSelected;

        internal static orig_HandlePickupSelected HandlePickupSelected_Chain(orig_HandlePickupSelected orig) => HookChain.Build(HandlePickupSelected, orig);

        public delegate void orig_OnDelusionPickupSelected(global::RoR2.PickupPickerController self, int pickupSelectedIndex);

        public delegate void hook_OnDelusionPickupSelected(orig_OnDelusionPickupSelected orig, global::RoR2.PickupPickerController self, int pickupSelectedIndex);

        public static event hook_OnDelusionPickupSelected OnDelusionPickupSelected;

        internal static orig_OnDelusionPickupSelected OnDelusionPickupSelected_Chain(orig_OnDelusionPickupSelected orig) => HookChain.Build(OnDelusionPickupSelected, orig);
    }
}
