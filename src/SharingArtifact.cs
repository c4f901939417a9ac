/*
 * Copies items a player picks up to the other living players while the Sharing artifact is in
 * effect on the server. Two entry points feed the same check: OnAttemptGrant wraps world pickups
 * and OnItemTransferArrival wraps pickup orbs. Each records the picker's permanent, effective and
 * rented counts and the TributeSteals counter, runs the game's method, then passes ShareIfLanded a
 * callback that grants the matching kind of stack. ShouldShare filters items by a name blacklist
 * resolved from ItemCatalog and by per-tier config toggles. A suppression counter is raised around
 * return and reclaim calls, and OnAttemptGrant passes grants through unshared while it is above
 * zero.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using RoR2.Orbs;
using RoR2.Scripts.GameBehaviors;
using UnityEngine.Networking;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;

namespace GalvoLia
{
    // Artifact of Sharing: when a player picks up an item with loot worth duplicating,
    // it's automatically granted (temporarily, if applied) to every other living player.
    internal static class SharingArtifact
    {
        // Nonzero while items are being copied to teammates.
        public static int CopyingToTeammates;

        // Excluded item internal names (comma-separated).
        private const string BlacklistNames =
            "ScrapWhite,ScrapGreen,ScrapRed,ScrapYellow,TreasureCache,TitanGoldDuringTP,TPHealingNova,ArtifactKey,FreeChest";

        /// <summary>
        /// Tier values beyond the named ItemTier members, each matched by ShouldShare to its own
        /// config toggle.
        /// </summary>
        private const ItemTier MealTier = (ItemTier)10;
        private const ItemTier HallowedTier = (ItemTier)11;
        private const ItemTier PageTier = (ItemTier)12;
        private const ItemTier HexTier = (ItemTier)13;

        // Per-tier config toggles instantiated when the artifact is bound.
        private static ConfigEntry<bool> _common, _uncommon, _legendary, _boss;
        private static ConfigEntry<bool> _lunar, _void, _meal, _hallowed, _hex, _page;

        // >0 while Roll back / Take back should not duplicate to teammates.
        private static int _suppressShareForReturn;

        // Create the per-tier configs.
        public static void Bind(ConfigFile config)
        {
            // These defaults match the fallbacks passed to Enabled in ShouldShare, so an entry
            // that was never bound behaves like its default.
            _common    = Share(config, "Common",     true,  "Share Common (white) items.");
            _uncommon  = Share(config, "Uncommon",   true,  "Share Uncommon (green) items.");
            _legendary = Share(config, "Legendary",  true,  "Share Legendary (red) items.");
            _boss      = Share(config, "Boss",       true,  "Share Boss items.");
            _meal      = Share(config, "Meal",       true,  "Share Meal items.");
            _hallowed  = Share(config, "Hallowed",   true,  "Share Hallowed items.");
            _lunar     = Share(config, "Lunar",      false, "Share Lunar items.");
            _void      = Share(config, "Void",       false, "Share Void items.");
            _hex       = Share(config, "Hex",        false, "Share Hex items.");
            _page      = Share(config, "NtormatPage",false, "Share N'tormat Page items.");
        }

        // Register the bound configs in the Risk of Options settings page.
        public static void RegisterSettings()
        {
            // Must run after Bind, because Add reads entry.Description and would dereference a
            // null entry.
            Add(_common,    "Common");
            Add(_uncommon,  "Uncommon");
            Add(_legendary, "Legendary");
            Add(_boss,      "Boss");
            Add(_meal,      "Meal");
            Add(_hallowed,  "Hallowed");
            Add(_lunar,     "Lunar");
            Add(_void,      "Void");
            Add(_hex,       "Hex");
            Add(_page,      "N'tormat Page");
        }

        private static ConfigEntry<bool> Share(ConfigFile config, string key, bool value, string description)
        {
            // Every toggle lives under the "Sharing" section, keyed by the tier name passed in.
            return config.Bind("Sharing", key, value, description);
        }

        private static void Add(ConfigEntry<bool> entry, string name)
        {
            // The checkbox text reuses the description given to config.Bind, so both always show
            // the same wording.
            ModSettingsManager.AddOption(new CheckBoxOption(entry, new CheckBoxConfig
            {
                name = name,
                description = entry.Description.Description,
                category = "Sharing"
            }));
        }

        public static void Hooks()
        {
            // Resolve the blacklist once the catalog is populated.
            ItemCatalog.availability.CallWhenAvailable(RebuildBlacklist);
            // Both grant paths and all four return and reclaim paths are hooked here; Unhooks
            // removes the same six handlers.
            On.RoR2.GenericPickupController.AttemptGrant += OnAttemptGrant;
            On.RoR2.Orbs.ItemTransferOrb.DefaultOnArrivalBehavior += OnItemTransferArrival;
            On.RoR2.ItemStealController.StolenInventoryInfo.ForceReclaimAllItemsImmediately += OnForceReclaimAll;
            On.RoR2.ItemStealController.StolenInventoryInfo.TakeBackItemsFromLendee += OnTakeBackFromLendee;
            On.RoR2.ItemStealController.StolenInventoryInfo.ReclaimAllItems += OnReclaimAllItems;
            On.RoR2.Scripts.GameBehaviors.ItemBorrowerController.ReturnAllItemsToLender += OnReturnAllToLender;
        }

        public static void Unhooks()
        {
            On.RoR2.GenericPickupController.AttemptGrant -= OnAttemptGrant;
            On.RoR2.Orbs.ItemTransferOrb.DefaultOnArrivalBehavior -= OnItemTransferArrival;
            On.RoR2.ItemStealController.StolenInventoryInfo.ForceReclaimAllItemsImmediately -= OnForceReclaimAll;
            On.RoR2.ItemStealController.StolenInventoryInfo.TakeBackItemsFromLendee -= OnTakeBackFromLendee;
            On.RoR2.ItemStealController.StolenInventoryInfo.ReclaimAllItems -= OnReclaimAllItems;
            On.RoR2.Scripts.GameBehaviors.ItemBorrowerController.ReturnAllItemsToLender -= OnReturnAllToLender;
        }

        /// <summary>
        /// The on/off gate read by OnAttemptGrant and CanShareOrb; the number of copies comes
        /// separately from GetEffectLevel in ShareIfLanded.
        /// </summary>
        private static bool Active => ArtifactRegistry.IsEffectivelyEnabled(ArtifactRegistry.Sharing);

        private static void BeginReturnSuppress() => _suppressShareForReturn++;

        /// <summary>
        /// Never lets the counter go below zero, so an extra End call leaves it at zero rather than
        /// suppressing later grants.
        /// </summary>
        private static void EndReturnSuppress()
        {
            if (_suppressShareForReturn > 0)
                _suppressShareForReturn--;
        }

        // Non-pickup transfer orbs are returns and are never shared; pickup orbs are shared once they land.
        private static void OnItemTransferArrival(On.RoR2.Orbs.ItemTransferOrb.orig_DefaultOnArrivalBehavior orig, ItemTransferOrb orb)
        {
            // Returns run orig under suppression, so any AttemptGrant they trigger passes through
            // unshared; the finally keeps the counter balanced if orig throws.
            if (orb != null && orb.isPickup == false)
            {
                BeginReturnSuppress();
                try
                {
                    orig(orb);
                }
                finally
                {
                    EndReturnSuppress();
                }
                return;
            }

            // Anything that can't be shared, including a null orb, goes straight to the game's
            // method.
            if (!CanShareOrb(orb))
            {
                orig(orb);
                return;
            }

            Inventory inventory = orb.inventoryToGrantTo;
            // If the inventory has no CharacterMaster, master stays null, body is null, and the
            // orb is handled without sharing.
            inventory.TryGetComponent<CharacterMaster>(out CharacterMaster master);
            CharacterBody body = master ? master.GetBody() : null;
            if (!body || !body.inventory)
            {
                orig(orb);
                return;
            }

            ItemIndex itemIndex = orb.itemIndex;
            // Counts and the steal counter are captured before orig so ShareIfLanded can tell
            // whether the orb actually added anything.
            int permanentBefore = body.inventory.GetItemCountPermanent(itemIndex);
            int effectiveBefore = body.inventory.GetItemCountEffective(itemIndex);
            int rentedBefore = body.inventory.GetItemCountRented(itemIndex);
            int stealsBefore = GalvoLiaPlugin.TributeSteals;

            // Stack sizes are copied from the orb before orig runs, so the teammate grant uses the
            // amounts the orb arrived with.
            int permanent = orb.stack;
            int rented = orb.rentalStack;
            float temp = orb.tempStack;

            orig(orb);

            ShareIfLanded(body, itemIndex, permanentBefore, effectiveBefore, rentedBefore, stealsBefore, (teammate) =>
            {
                // Only one kind is granted per copy, checked as rented, then temporary, then
                // permanent; an orb with both a rental and a permanent stack copies only the
                // rental. Example: rentalStack 0, tempStack 0, stack 2 gives each teammate 2
                // permanent items per pass.
                if (rented > 0) teammate.GiveItemRented(itemIndex, rented);
                else if (temp > 0f) teammate.GiveItemTemp(itemIndex, temp);
                else if (permanent > 0) teammate.GiveItemPermanent(itemIndex, permanent);
            });
        }

        // Roll back / Take back: return rented items without cascading Sharing to teammates.
        private static void OnForceReclaimAll(On.RoR2.ItemStealController.StolenInventoryInfo.orig_ForceReclaimAllItemsImmediately orig, ItemStealController.StolenInventoryInfo self)
        {
            // The counter stays raised for the whole reclaim, including any grants nested inside
            // it, and the finally lowers it even if orig throws.
            BeginReturnSuppress();
            try
            {
                orig(self);
            }
            finally
            {
                EndReturnSuppress();
            }
        }

        private static void OnTakeBackFromLendee(On.RoR2.ItemStealController.StolenInventoryInfo.orig_TakeBackItemsFromLendee orig, ItemStealController.StolenInventoryInfo self)
        {
            // Same suppression as OnForceReclaimAll, applied while items are taken back from a
            // lendee.
            BeginReturnSuppress();
            try
            {
                orig(self);
            }
            finally
            {
                EndReturnSuppress();
            }
        }

        private static void OnReclaimAllItems(On.RoR2.ItemStealController.StolenInventoryInfo.orig_ReclaimAllItems orig, ItemStealController.StolenInventoryInfo self, bool? useOrbOverride)
        {
            // Same suppression, with the optional orb override passed through unchanged.
            BeginReturnSuppress();
            try
            {
                orig(self, useOrbOverride);
            }
            finally
            {
                EndReturnSuppress();
            }
        }

        private static void OnReturnAllToLender(On.RoR2.Scripts.GameBehaviors.ItemBorrowerController.orig_ReturnAllItemsToLender orig, ItemBorrowerController self)
        {
            // Same suppression while a borrower returns everything to its lender.
            BeginReturnSuppress();
            try
            {
                orig(self);
            }
            finally
            {
                EndReturnSuppress();
            }
        }

        private static void RebuildBlacklist()
        {
            // Cleared first, so a repeated catalog callback rebuilds the set rather than adding to
            // it.
            Blacklist.Clear();
            // The split option drops empty pieces from doubled commas, and Trim tolerates spaces
            // around names.
            string[] names = BlacklistNames.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i].Trim();
                if (name.Length == 0)
                    continue;
                ItemIndex index = ItemCatalog.FindItemIndex(name);
                ItemDef def = ItemCatalog.GetItemDef(index);
                // Names that do not resolve to a catalog item fail this check and are skipped.
                if (def != null && def.itemIndex != ItemIndex.None)
                    Blacklist.Add(def.itemIndex);
            }
        }

        // Item pickups (chests, shrines, black market…) route here.
        private static void OnAttemptGrant(On.RoR2.GenericPickupController.orig_AttemptGrant orig, GenericPickupController self, CharacterBody body)
        {
            // Falls through to the plain grant when sharing is off, on a client, without an
            // inventory, or during a return; the suppression check keeps rolled-back or reclaimed
            // items from being copied again.
            if (!Active || !NetworkServer.active || !body || !body.inventory || _suppressShareForReturn > 0)
            {
                orig(self, body);
                return;
            }

            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "bazaar")
            {
                orig(self, body); // don't copy items from the bazaar's wares
                return;
            }

            UniquePickup pickup = self.pickup;
            PickupDef pickupDef = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            // Pickups that carry no item, blacklisted items and items whose tier toggle is off are
            // granted normally.
            if (pickupDef == null || pickupDef.itemIndex == ItemIndex.None || !ShouldShare(pickupDef.itemIndex))
            {
                orig(self, body);
                return;
            }

            ItemIndex itemIndex = pickupDef.itemIndex;
            // Read before orig so the copies match the pickup as it was offered.
            bool isTemp = pickup.isTempItem;
            float decayValue = pickup.decayValue;
            bool isRental = pickup.isRental;

            Inventory inventory = body.inventory;
            int permanentBefore = inventory.GetItemCountPermanent(itemIndex);
            int effectiveBefore = inventory.GetItemCountEffective(itemIndex);
            int rentedBefore = inventory.GetItemCountRented(itemIndex);
            int stealsBefore = GalvoLiaPlugin.TributeSteals;

            orig(self, body);

            // The body or its inventory may be gone after the grant, so they are rechecked before
            // counting.
            if (!body || !body.inventory)
                return;
            ShareIfLanded(body, itemIndex, permanentBefore, effectiveBefore, rentedBefore, stealsBefore, (teammate) =>
            {
                // Each copy is a single item of the same kind as the original: one rental, one
                // temporary item with the same decay value, or one permanent item.
                if (isRental) teammate.GiveItemRented(itemIndex, 1);
                else if (isTemp) teammate.GiveItemTemp(itemIndex, decayValue);
                else teammate.GiveItemPermanent(itemIndex, 1);
            });
        }

        // Transfer orb grants go through DefaultOnArrivalBehavior.
        private static bool CanShareOrb(ItemTransferOrb orb)
        {
            // Mirrors the checks in OnAttemptGrant apart from the suppression counter, which this
            // path does not read; non-pickup orbs are handled before this is called.
            return Active
                && NetworkServer.active
                && orb != null
                && orb.isPickup
                && orb.inventoryToGrantTo
                && orb.itemIndex != ItemIndex.None
                && ShouldShare(orb.itemIndex)
                && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "bazaar";
        }

        /// <summary>
        /// Copies only if the picker's inventory actually gained the item. A rise in the permanent,
        /// effective or rented count, or in TributeSteals, counts as landed; a grant that changes
        /// none of the four produces no copies.
        /// </summary>
        private static void ShareIfLanded(
            CharacterBody body,
            ItemIndex itemIndex,
            int beforePermanent,
            int beforeEffective,
            int beforeRented,
            int stealsBefore,
            Action<Inventory> grant)
        {
            if (grant == null || !body || !body.inventory)
                return;

            // The effect level sets how many times grant runs per teammate: level 2 with a
            // one-item pickup gives each eligible teammate two items.
            int extra = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Sharing);
            if (extra <= 0)
                return;

            Inventory inventory = body.inventory;
            int permanentAfter = inventory.GetItemCountPermanent(itemIndex);
            int effectiveAfter = inventory.GetItemCountEffective(itemIndex);
            int rentedAfter = inventory.GetItemCountRented(itemIndex);
            bool stealsChanged = GalvoLiaPlugin.TributeSteals > stealsBefore;
            // Example: permanent 3 before and after, but effective rises from 3 to 4 because a
            // temporary item landed, so sharing goes ahead.
            if (permanentAfter <= beforePermanent && effectiveAfter <= beforeEffective
                && rentedAfter <= beforeRented && !stealsChanged)
                return;

            CopyingToTeammates++;
            try
            {
                foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
                {
                    CharacterMaster teammate = pcmc?.master;
                    // Skips the picker by master and also any master using the picker's inventory,
                    // so that inventory is never granted extra copies.
                    if (!teammate || !teammate.inventory || teammate == body.master || teammate.inventory == inventory)
                        continue;

                    CharacterBody tBody = teammate.GetBody();
                    // Teammates without a body or whose health component reports them dead get no
                    // copy.
                    if (!teammate.hasBody || !tBody || !tBody.healthComponent || !tBody.healthComponent.alive)
                        continue;

                    for (int i = 0; i < extra; i++)
                        grant(teammate.inventory);
                }
            }
            finally
            {
                CopyingToTeammates--;
            }
        }

        private static bool ShouldShare(ItemIndex itemIndex)
        {
            // The blacklist takes priority over every tier toggle.
            if (itemIndex == ItemIndex.None || Blacklist.Contains(itemIndex))
                return false;

            ItemDef def = ItemCatalog.GetItemDef(itemIndex);
            if (def == null)
                return false;

            // Each tier maps to its own toggle, with the four void tiers sharing one; any tier not
            // listed, such as NoTier, is never shared.
            switch (def.tier)
            {
                case ItemTier.Tier1:
                    return Enabled(_common, true);
                case ItemTier.Tier2:
                    return Enabled(_uncommon, true);
                case ItemTier.Tier3:
                    return Enabled(_legendary, true);
                case ItemTier.Boss:
                    return Enabled(_boss, true);
                case ItemTier.Lunar:
                    return Enabled(_lunar, false);
                case ItemTier.VoidTier1:
                case ItemTier.VoidTier2:
                case ItemTier.VoidTier3:
                case ItemTier.VoidBoss:
                    return Enabled(_void, false);
                case MealTier:
                    return Enabled(_meal, true);
                case HallowedTier:
                    return Enabled(_hallowed, true);
                case HexTier:
                    return Enabled(_hex, false);
                case PageTier:
                    return Enabled(_page, false);
                default:
                    return false;
            }
        }

        private static bool Enabled(ConfigEntry<bool> entry, bool fallback)
        {
            // Falls back when the entry is null because Bind has not run.
            return entry != null ? entry.Value : fallback;
        }

        private static readonly HashSet<ItemIndex> Blacklist = new HashSet<ItemIndex>();
    }
}
