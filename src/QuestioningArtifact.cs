/*
 * While the Questioning artifact is effectively enabled and the run has not ended, these hooks
 * hide what item or equipment a pickup is. World pickups are drawn hidden, their name and prompt
 * read "?", and inspection is refused. Inventory icons, tooltips, chat pickup messages and
 * notifications get a mystery icon and a question mark or a rarity label. Hooks and Unhooks attach
 * and detach every detour and run event together, and the shared _runEnded flag switches the
 * effect off from the first game-over callback until the next run start. At effect level 2 or
 * above, rarity labels and stack counts are hidden too.
 */
using System;
using System.Reflection;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GalvoLia
{
    internal static class QuestioningArtifact
    {
        private const string MysteryName = "?";
        /// <summary>
        /// Tier values past the built-in ones, given names only through GetRarityLabel; without
        /// these constants such tiers would fall to "Unknown rarity".
        /// </summary>
        private const ItemTier MealTier = (ItemTier)10;
        private const ItemTier HallowedTier = (ItemTier)11;
        private const ItemTier PageTier = (ItemTier)12;
        private const ItemTier HexTier = (ItemTier)13;
        /// <summary>
        /// Set by the first game-over callback and cleared by run start and Unhooks; while true,
        /// Active is false whatever the artifact state, so everything shows normally again.
        /// </summary>
        private static bool _runEnded;

        /// <summary>
        /// Looked up once by reflection and may be null if the field does not exist; OnRebuildModel
        /// checks for null before using it.
        /// </summary>
        private static readonly FieldInfo HiddenField =
            typeof(PickupDisplay).GetField("hidden", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Pair each call with one Unhooks call; calling this twice subscribes every handler twice,
        /// and each stays attached until removed as many times.
        /// </summary>
        public static void Hooks()
        {
            On.RoR2.PickupDisplay.SetPickup += OnSetPickup;
            On.RoR2.PickupDisplay.RebuildModel += OnRebuildModel;
            On.RoR2.GenericPickupController.GetDisplayName += OnGetDisplayName;
            On.RoR2.GenericPickupController.GetContextString += OnGetContextString;
            On.RoR2.GenericPickupController.CanBeInspected += OnCanBeInspected;
            On.RoR2.UI.ItemIcon.SetItemIndex_SetItemIndexArgs += OnSetItemIcon;
            On.RoR2.Chat.AddPickupMessage_CharacterBody_string_Color32_uint_string += OnAddPickupMessageFormatted;
            On.RoR2.Chat.AddPickupMessage_CharacterBody_string_Color32_uint_bool += OnAddPickupMessageTemporary;
            On.RoR2.Chat.AddPickupMessage_CharacterBody_string_Color32_uint += OnAddPickupMessage;
            On.RoR2.UI.GenericNotification.SetItem += OnSetNotificationItem;
            On.RoR2.UI.GenericNotification.SetEquipment += OnSetNotificationEquipment;
            On.RoR2.UI.NotificationUIController.SetUpNotification += OnSetUpNotification;

            // Game over is handled from both the server and the client event, since either may
            // fire on a given machine; RevealForGameOver makes the second call a no-op.
            Run.onRunStartGlobal += OnRunStart;
            Run.onServerGameOver += OnServerGameOver;
            Run.onClientGameOverGlobal += OnClientGameOver;
        }

        public static void Unhooks()
        {
            On.RoR2.PickupDisplay.SetPickup -= OnSetPickup;
            On.RoR2.PickupDisplay.RebuildModel -= OnRebuildModel;
            On.RoR2.GenericPickupController.GetDisplayName -= OnGetDisplayName;
            On.RoR2.GenericPickupController.GetContextString -= OnGetContextString;
            On.RoR2.GenericPickupController.CanBeInspected -= OnCanBeInspected;
            On.RoR2.UI.ItemIcon.SetItemIndex_SetItemIndexArgs -= OnSetItemIcon;
            On.RoR2.Chat.AddPickupMessage_CharacterBody_string_Color32_uint_string -= OnAddPickupMessageFormatted;
            On.RoR2.Chat.AddPickupMessage_CharacterBody_string_Color32_uint_bool -= OnAddPickupMessageTemporary;
            On.RoR2.Chat.AddPickupMessage_CharacterBody_string_Color32_uint -= OnAddPickupMessage;
            On.RoR2.UI.GenericNotification.SetItem -= OnSetNotificationItem;
            On.RoR2.UI.GenericNotification.SetEquipment -= OnSetNotificationEquipment;
            On.RoR2.UI.NotificationUIController.SetUpNotification -= OnSetUpNotification;

            Run.onRunStartGlobal -= OnRunStart;
            Run.onServerGameOver -= OnServerGameOver;
            Run.onClientGameOverGlobal -= OnClientGameOver;

            // Clearing the flag here means a later Hooks call starts with the effect live rather
            // than stuck in the revealed state.
            _runEnded = false;
        }

        private static bool Active => !_runEnded && ArtifactRegistry.IsEffectivelyEnabled(ArtifactRegistry.Questioning);
        /// <summary>
        /// True at effect level 2 or more, which swaps rarity labels for "?" and forces the stack
        /// counter to show "?".
        /// </summary>
        private static bool Doubled => ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Questioning) >= 2;

        private static void OnRunStart(Run run)
        {
            _runEnded = false;
        }

        private static void OnServerGameOver(Run run, GameEndingDef ending)
        {
            RevealForGameOver();
        }

        private static void OnClientGameOver(Run run, RunReport report)
        {
            RevealForGameOver();
        }

        private static void RevealForGameOver()
        {
            // Both game-over events can arrive on a host, so the flag keeps the inventory refresh
            // to a single pass.
            if (_runEnded)
            {
                return;
            }

            _runEnded = true;
            // Runs after the flag is set, so the icons redrawn by this refresh go through
            // OnSetItemIcon while Active is false and keep their real look.
            RefreshInventoryDisplays();
        }

        private static void RefreshInventoryDisplays()
        {
            var displays = UnityEngine.Object.FindObjectsOfType<ItemInventoryDisplay>();
            foreach (var display in displays)
            {
                // Skips destroyed displays and those with no inventory bound, which have nothing
                // to redraw.
                if (display && display.inventory)
                {
                    display.OnInventoryChanged();
                }
            }
        }

        private static void OnSetPickup(On.RoR2.PickupDisplay.orig_SetPickup orig, PickupDisplay self, ref UniquePickup newPickup, bool newHidden)
        {
            // Only item and equipment pickups are forced hidden; any other pickup kind keeps the
            // hidden value the caller passed.
            if (Active && IsItemOrEquipment(newPickup.pickupIndex))
            {
                newHidden = true;
            }

            orig(self, ref newPickup, newHidden);
        }

        private static void OnRebuildModel(On.RoR2.PickupDisplay.orig_RebuildModel orig, PickupDisplay self, UnityEngine.GameObject modelObjectOverride)
        {
            try
            {
                // A rebuild can happen without a fresh SetPickup, so the hidden field is set true
                // again before the original builds the model.
                if (Active && HiddenField != null && IsItemOrEquipment(self.GetPickupIndex()))
                {
                    HiddenField.SetValue(self, true);
                }
            }
            catch
            {
            }

            orig(self, modelObjectOverride);
        }

        private static string OnGetDisplayName(On.RoR2.GenericPickupController.orig_GetDisplayName orig, GenericPickupController self)
        {
            // The self check also covers a destroyed Unity object, which would otherwise reach the
            // pickup lookup.
            if (Active && self && IsItemOrEquipment(self.pickup.pickupIndex))
            {
                return MysteryName;
            }

            return orig(self);
        }

        private static string OnGetContextString(On.RoR2.GenericPickupController.orig_GetContextString orig, GenericPickupController self, Interactor activator)
        {
            if (Active && self && IsItemOrEquipment(self.pickup.pickupIndex))
            {
                return $"Pick up {MysteryName}";
            }

            return orig(self, activator);
        }

        private static bool OnCanBeInspected(On.RoR2.GenericPickupController.orig_CanBeInspected orig, GenericPickupController self)
        {
            if (Active && self && IsItemOrEquipment(self.pickup.pickupIndex))
            {
                // Refusing inspection stops the inspect panel from showing the real item behind
                // the "?".
                return false;
            }

            return orig(self);
        }

        private static void OnSetItemIcon(On.RoR2.UI.ItemIcon.orig_SetItemIndex_SetItemIndexArgs orig, ItemIcon self, ItemIcon.SetItemIndexArgs args)
        {
            // The original runs first so the overrides below replace the icon, stack text and
            // tooltip it has just set.
            orig(self, args);

            if (!Active || !self)
            {
                return;
            }

            ApplyMysteryIcon(self.asyncRawImage, self.image);

            // The counter is switched on even for single stacks, so a count of 1 looks the same as
            // any other.
            if (Doubled && self.stackText)
            {
                self.stackText.gameObject.SetActive(true);
                self.stackText.text = MysteryName;
            }

            if (self.tooltipProvider)
            {
                var itemDef = ItemCatalog.GetItemDef(args.newItemIndex);
                // Example: a Tier2 item gives "Uncommon" at level 1 and "?" at level 2; an index
                // with no ItemDef gives "Unknown".
                var rarityLabel = Doubled ? MysteryName : itemDef != null ? GetRarityLabel(itemDef.tier) : "Unknown";
                self.tooltipProvider.titleToken = MysteryName;
                self.tooltipProvider.overrideTitleText = MysteryName;
                // The body token is emptied so the override text, not a localized description,
                // fills the tooltip body.
                self.tooltipProvider.bodyToken = "";
                self.tooltipProvider.overrideBodyText = rarityLabel;
            }
        }

        private static void OnAddPickupMessageFormatted(On.RoR2.Chat.orig_AddPickupMessage_CharacterBody_string_Color32_uint_string orig, CharacterBody body, string pickupToken, Color32 pickupColor, uint pickupQuantity, string pickupFormat)
        {
            // Only the name token is replaced; the color and quantity still reach the chat line
            // unchanged.
            if (Active)
            {
                pickupToken = MysteryName;
            }

            orig(body, pickupToken, pickupColor, pickupQuantity, pickupFormat);
        }

        private static void OnAddPickupMessageTemporary(On.RoR2.Chat.orig_AddPickupMessage_CharacterBody_string_Color32_uint_bool orig, CharacterBody body, string pickupToken, Color32 pickupColor, uint pickupQuantity, bool isTemporary)
        {
            if (Active)
            {
                pickupToken = MysteryName;
            }

            orig(body, pickupToken, pickupColor, pickupQuantity, isTemporary);
        }

        private static void OnAddPickupMessage(On.RoR2.Chat.orig_AddPickupMessage_CharacterBody_string_Color32_uint orig, CharacterBody body, string pickupToken, Color32 pickupColor, uint pickupQuantity)
        {
            if (Active)
            {
                pickupToken = MysteryName;
            }

            orig(body, pickupToken, pickupColor, pickupQuantity);
        }

        private static void OnSetNotificationItem(On.RoR2.UI.GenericNotification.orig_SetItem orig, GenericNotification self, ItemDef itemDef)
        {
            // Runs after the original so the real title, description and icon it set are
            // overwritten.
            orig(self, itemDef);

            if (Active && self && itemDef)
            {
                ObscureNotification(self, Doubled ? MysteryName : GetRarityLabel(itemDef.tier));
            }
        }

        private static void OnSetNotificationEquipment(On.RoR2.UI.GenericNotification.orig_SetEquipment orig, GenericNotification self, EquipmentDef equipmentDef)
        {
            orig(self, equipmentDef);

            if (Active && self && equipmentDef)
            {
                // Equipment has no tier here, so only lunar or plain equipment is told apart, e.g.
                // a lunar equipment reads "Lunar" at level 1.
                ObscureNotification(self, Doubled ? MysteryName : equipmentDef.isLunar ? "Lunar" : "Equipment");
            }
        }

        private static void OnSetUpNotification(On.RoR2.UI.NotificationUIController.orig_SetUpNotification orig, NotificationUIController self, CharacterMasterNotificationQueue.NotificationInfo notificationInfo)
        {
            orig(self, notificationInfo);

            // Nothing is changed unless the controller built a current notification to edit.
            if (!(Active && self && notificationInfo != null && self.currentNotification))
            {
                return;
            }

            // Notification data is checked as an item first, then as equipment; data of any other
            // type is left as the original shaped it.
            if (notificationInfo.data is ItemDef itemDef && itemDef)
            {
                ObscureNotification(self.currentNotification, Doubled ? MysteryName : GetRarityLabel(itemDef.tier));
                return;
            }

            if (notificationInfo.data is EquipmentDef equipmentDef && equipmentDef)
            {
                ObscureNotification(self.currentNotification, Doubled ? MysteryName : equipmentDef.isLunar ? "Lunar" : "Equipment");
            }
        }

        /// <summary>
        /// The title always becomes "?", while the description carries whatever label the caller
        /// chose, which may itself be "?".
        /// </summary>
        private static void ObscureNotification(GenericNotification notification, string rarityLabel)
        {
            notification.OverrideTitle(MysteryName);
            notification.OverrideDescription(rarityLabel);
            ApplyMysteryIcon(notification.asyncIconImage, notification.iconImage);
        }

        private static void ApplyMysteryIcon(AsyncRawImage asyncImage, RawImage rawImage)
        {
            var icon = ArtifactIcons.MysteryIcon;

            // The async image is preferred when present; the plain RawImage is used only when
            // there is no async one.
            if (asyncImage)
            {
                // Passed as a direct reference with no asset key, so the mystery sprite is used
                // instead of any asset load.
                asyncImage.SetAssetOrDirectReference(null, icon);
            }
            else if (rawImage)
            {
                // If the mystery icon is missing, the texture is cleared rather than left showing
                // the real item.
                rawImage.texture = icon ? icon.texture : null;
            }
        }

        private static bool IsItemOrEquipment(PickupIndex pickupIndex)
        {
            // An index with no catalog entry counts as neither, so such pickups are never hidden.
            var pickupDef = PickupCatalog.GetPickupDef(pickupIndex);
            if (pickupDef == null)
            {
                return false;
            }

            // True when the pickup maps to an item or to an equipment; a pickup that is neither
            // returns false.
            return pickupDef.itemIndex != ItemIndex.None || pickupDef.equipmentIndex != EquipmentIndex.None;
        }

        private static string GetRarityLabel(ItemTier tier)
        {
            // Tiers not listed, such as ItemTier.NoTier or any other cast value, fall through to
            // "Unknown rarity".
            return tier switch
            {
                ItemTier.Tier1 => "Common",
                ItemTier.Tier2 => "Uncommon",
                ItemTier.Tier3 => "Legendary",
                ItemTier.Boss => "Boss",
                ItemTier.Lunar => "Lunar",
                ItemTier.VoidTier1 => "Void Common",
                ItemTier.VoidTier2 => "Void Uncommon",
                ItemTier.VoidTier3 => "Void Legendary",
                ItemTier.VoidBoss => "Void Boss",
                MealTier => "Meal",
                HallowedTier => "Hallowed",
                HexTier => "Hex",
                PageTier => "Page",
                _ => "Unknown rarity"
            };
        }
    }
}
