// Stand-in for the game's pickup lying in the world: shows its pickup, and grants it to the body that
// takes it (item by kind, or equipment), with the chat line and notification, then goes away.
using UnityEngine;

namespace RoR2
{
    public class GenericPickupController : MonoBehaviour, IInteractable
    {
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public Vector3 position;
            public Quaternion rotation;
        }

        public UniquePickup pickup = UniquePickup.none;
        public PickupDisplay pickupDisplay;
        public bool consumed;

        public PickupIndex pickupIndex => pickup.pickupIndex;

        /// <summary>Places a pickup (with its display) in the world.</summary>
        public static GenericPickupController CreatePickup(in CreatePickupInfo createPickupInfo)
        {
            // Only a bare object is built here, with no prefab and no network spawn; the game
            // instantiates its pickup prefab and spawns it on the server.
            var go = new GameObject("GenericPickup");
            go.transform.position = createPickupInfo.position;
            go.transform.rotation = createPickupInfo.rotation;
            var display = new GameObject("PickupDisplay");
            display.transform.SetParent(go.transform, false);
            GenericPickupController controller = go.AddComponent<GenericPickupController>();
            controller.pickupDisplay = display.AddComponent<PickupDisplay>();
            controller.pickup = createPickupInfo.pickup;
            return controller;
        }

        private void Start() => On.RoR2.GenericPickupController.Start_Chain(StartOrig)(this);

        private static void StartOrig(GenericPickupController self)
        {
            if (self.pickupDisplay)
            {
                UniquePickup shown = self.pickup;
                self.pickupDisplay.SetPickup(ref shown, false);
            }
        }

        public string GetDisplayName() => On.RoR2.GenericPickupController.GetDisplayName_Chain(GetDisplayNameOrig)(this);

        private static string GetDisplayNameOrig(GenericPickupController self)
        {
            PickupDef def = PickupCatalog.GetPickupDef(self.pickup.pickupIndex);
            return def != null ? Language.GetString(def.nameToken) : "???";
        }

        public string GetContextString(Interactor activator) =>
            On.RoR2.GenericPickupController.GetContextString_Chain(GetContextStringOrig)(this, activator);

        /// <summary>
        /// The prompt is fixed English text in this stub; the game formats it from a localized
        /// token.
        /// </summary>
        private static string GetContextStringOrig(GenericPickupController self, Interactor activator) =>
            "Pick up " + self.GetDisplayName();

        /// <summary>Whether the pickup's details can be looked at (items and equipment can).</summary>
        public bool CanBeInspected() => On.RoR2.GenericPickupController.CanBeInspected_Chain(CanBeInspectedOrig)(this);

        private static bool CanBeInspectedOrig(GenericPickupController self)
        {
            PickupDef def = PickupCatalog.GetPickupDef(self.pickup.pickupIndex);
            return def != null && (def.itemIndex != ItemIndex.None || def.equipmentIndex != EquipmentIndex.None);
        }

        public Interactability GetInteractability(Interactor activator) =>
            consumed || !pickup.isValid ? Interactability.Disabled : Interactability.Available;

        public void OnInteractionBegin(Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            if (body)
            {
                AttemptGrant(body);
            }
        }

        /// <summary>Gives the pickup to the body's inventory (item or equipment) and removes the pickup.</summary>
        public void AttemptGrant(CharacterBody body) => On.RoR2.GenericPickupController.AttemptGrant_Chain(AttemptGrantOrig)(this, body);

        private static void AttemptGrantOrig(GenericPickupController self, CharacterBody body)
        {
            PickupDef def = PickupCatalog.GetPickupDef(self.pickup.pickupIndex);
            Inventory inventory = body ? body.inventory : null;
            if (self.consumed || def == null || !inventory)
            {
                return;
            }

            if (def.itemIndex != ItemIndex.None)
            {
                ItemIndex item = def.itemIndex;
                if (self.pickup.isRental)
                {
                    inventory.GiveItemRented(item, 1);
                }
                else if (self.pickup.isTempItem)
                {
                    inventory.GiveItemTemp(item, self.pickup.decayValue);
                }
                else
                {
                    inventory.GiveItemPermanent(item, 1);
                }

                uint count = (uint)Mathf.Max(1, inventory.GetItemCount(item));
                if (self.pickup.isTempItem)
                {
                    Chat.AddPickupMessage(body, def.nameToken, def.baseColor, count, true);
                }
                else
                {
                    Chat.AddPickupMessage(body, def.nameToken, def.baseColor, count);
                }

                CharacterMasterNotificationQueue.PushItemNotification(body.master, item);
            }
            else if (def.equipmentIndex != EquipmentIndex.None)
            {
                EquipmentIndex old = inventory.currentEquipmentIndex;
                inventory.SetEquipmentIndex(def.equipmentIndex);
                if (old != EquipmentIndex.None)
                {
                    // The equipment held before is swapped out onto the ground.
                    PickupDropletController.CreatePickupDroplet(PickupCatalog.FindPickupIndex(old), self.transform.position, Vector3.up * 15f);
                }

                Chat.AddPickupMessage(body, def.nameToken, def.baseColor, 1u);
                CharacterMasterNotificationQueue.PushEquipmentNotification(body.master, def.equipmentIndex);
            }
            else
            {
                return;
            }

            self.consumed = true;
            Destroy(self.gameObject);
        }
    }
}

namespace On.RoR2
{
    public static class GenericPickupController
    {
        public delegate void orig_Start(global::RoR2.GenericPickupController self);

        public delegate void hook_Start(orig_Start orig, global::RoR2.GenericPickupController self);

        public static event hook_Start Start;

        internal static orig_Start Start_Chain(orig_Start orig) => HookChain.Build(Start, orig);

        public delegate string orig_GetDisplayName(global::RoR2.GenericPickupController self);

        public delegate string hook_GetDisplayName(orig_GetDisplayName orig, global::RoR2.GenericPickupController self);

        public static event hook_GetDisplayName GetDisplayName;

        internal static orig_GetDisplayName GetDisplayName_Chain(orig_GetDisplayName orig) => HookChain.Build(GetDisplayName, orig);

        public delegate string orig_GetContextString(global::RoR2.GenericPickupController self, global::RoR2.Interactor activator);

        public delegate string hook_GetContextString(orig_GetContextString orig, global::RoR2.GenericPickupController self, global::RoR2.Interactor activator);

        public static event hook_GetContextString GetContextString;

        internal static orig_GetContextString GetContextString_Chain(orig_GetContextString orig) => HookChain.Build(GetContextString, orig);

        public delegate bool orig_CanBeInspected(global::RoR2.GenericPickupController self);

        public delegate bool hook_CanBeInspected(orig_CanBeInspected orig, global::RoR2.GenericPickupController self);

        public static event hook_CanBeInspected CanBeInspected;

        internal static orig_CanBeInspected CanBeInspected_Chain(orig_CanBeInspected orig) => HookChain.Build(CanBeInspected, orig);

        public delegate void orig_AttemptGrant(global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);

        public delegate void hook_AttemptGrant(orig_AttemptGrant orig, global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);

        public static event hook_AttemptGrant AttemptGrant;

        internal static orig_AttemptGrant AttemptGrant_Chain(orig_AttemptGrant orig) => HookChain.Build(AttemptGrant, orig);
    }
}
