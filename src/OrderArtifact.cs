/*
 * When the Order artifact is active on the server, each permanent gain of a visible, tiered item
 * by a player merges that tier into the gained item. Every other removable item of the tier is
 * removed, and the gained item is raised to the tier's total count. The consolidation's own give
 * and remove calls go back through the hooked method, so _suppress, IsConsolidating and ItemFlow's
 * suppression keep them from triggering another merge. RemoveBuffer is one shared list that each
 * merge clears and refills.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine.Networking;

namespace GalvoLia
{
    internal static class OrderArtifact
    {
        public static bool IsConsolidating { get; private set; }
        private static bool _suppress;
        private static readonly List<(ItemIndex index, int count)> RemoveBuffer = new List<(ItemIndex, int)>(32);

        public static void Hooks()
        {
            On.RoR2.Inventory.GiveItemPermanent_ItemIndex_int += OnGivePermanent;
        }

        public static void Unhooks()
        {
            On.RoR2.Inventory.GiveItemPermanent_ItemIndex_int -= OnGivePermanent;
            IsConsolidating = false;
        }

        private static void OnGivePermanent(On.RoR2.Inventory.orig_GiveItemPermanent_ItemIndex_int orig, RoR2.Inventory self, ItemIndex itemIndex, int count)
        {
            // The count is read before orig, so a give that did not raise the permanent count is
            // ignored.
            int before = self && itemIndex != ItemIndex.None ? self.GetItemCountPermanent(itemIndex) : 0;
            orig(self, itemIndex, count);
            if (_suppress || IsConsolidating || ItemFlow.SideEffectsSuppressed)
                return;
            if (!NetworkServer.active || !self || count <= 0)
                return;
            if (itemIndex == ItemIndex.None)
                return;
            int after = self.GetItemCountPermanent(itemIndex);
            if (after <= before)
                return;
            if (!ArtifactRegistry.IsEffectivelyEnabled(ArtifactRegistry.Order))
                return;
            if (!IsPlayerInventory(self))
                return;
            ItemDef def = ItemCatalog.GetItemDef(itemIndex);
            if (!def || def.hidden || def.tier == ItemTier.NoTier)
                return;
            Consolidate(self, itemIndex, def.tier);
        }

        private static void Consolidate(RoR2.Inventory inventory, ItemIndex target, ItemTier tier)
        {
            if (!inventory)
                return;
            RemoveBuffer.Clear();
            int total = 0;
            for (ItemIndex index = 0; (int)index < ItemCatalog.itemCount; index++)
            {
                int count = inventory.GetItemCountPermanent(index);
                if (count <= 0)
                    continue;
                ItemDef def = ItemCatalog.GetItemDef(index);
                if (!def || def.tier != tier)
                    continue;
                // Non-removable items of the tier, other than the target, are left in place and
                // not counted in the total.
                if (index != target && !def.canRemove)
                    continue;
                total += count;
                if (index != target)
                    RemoveBuffer.Add((index, count));
            }
            int current = inventory.GetItemCountPermanent(target);
            // Nothing happens when the tier is empty or the target already holds the whole total.
            // Example: target 1 after the gain, A 2, B 3. A and B are removed, the total is 6, and
            // the target is given 5 more.
            if (total <= 0 || (RemoveBuffer.Count == 0 && current == total))
                return;

            // The previous flag is restored in finally, so a nested or failing merge leaves the
            // outer state intact.
            bool wasConsolidating = IsConsolidating;
            IsConsolidating = true;
            ItemFlow.RunSuppressed(() => WithSuppress(() =>
            {
                try
                {
                    for (int i = 0; i < RemoveBuffer.Count; i++)
                    {
                        var entry = RemoveBuffer[i];
                        inventory.RemoveItemPermanent(entry.index, entry.count);
                    }
                    int existing = inventory.GetItemCountPermanent(target);
                    // The target is reconciled in either direction after the removals, so it ends
                    // at exactly the total.
                    int needed = total - existing;
                    if (needed > 0)
                        inventory.GiveItemPermanent(target, needed);
                    else if (needed < 0)
                        inventory.RemoveItemPermanent(target, -needed);
                }
                finally
                {
                    IsConsolidating = wasConsolidating;
                }
            }));
        }

        private static bool IsPlayerInventory(RoR2.Inventory inventory)
        {
            CharacterMaster master = inventory.GetComponent<CharacterMaster>();
            return master && master.playerCharacterMasterController;
        }

        private static void WithSuppress(Action action)
        {
            // Saves and restores the previous value, so nested calls do not clear an outer
            // suppression.
            bool previous = _suppress;
            _suppress = true;
            try
            {
                action();
            }
            finally
            {
                _suppress = previous;
            }
        }
    }
}
