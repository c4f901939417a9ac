/*
 * Re-rolls every player's permanent items at the start of each server stage after the first,
 * replacing each stack with a random item of the same tier and the same count. BuildPools groups
 * catalog items that pass CanShuffle by tier. OnServerStageBegin reads the effect level, and
 * ApplyForCurrentStage shuffles every player's inventory that many times, then announces it in
 * chat. Each shuffle snapshots the stacks, removes them all, then grants replacements inside
 * ItemFlow.RunSuppressed.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia
{
    // Artifact of Shuffling: each time a new stage begins, every player's inventory items
    // are thrown into a pool by item tier and re-granted as random items of the same tier.
    internal static class ShufflingArtifact
    {
        // Per-tier pools of items eligible for shuffling.
        private static readonly Dictionary<ItemTier, List<ItemIndex>> PoolByTier = new Dictionary<ItemTier, List<ItemIndex>>();

        public static void Hooks()
        {
            Stage.onServerStageBegin += OnServerStageBegin;
            // Build the pools once the catalog is available.
            ItemCatalog.availability.CallWhenAvailable(BuildPools);
        }

        public static void Unhooks()
        {
            Stage.onServerStageBegin -= OnServerStageBegin;
        }

        private static void OnServerStageBegin(Stage stage)
        {
            if (!NetworkServer.active)
                return;
            // The effect level doubles as the number of shuffle passes.
            int times = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Shuffling);
            if (times <= 0)
                return;

            ApplyForCurrentStage(times);
        }

        // Shuffle everyone's items `times` times.
        internal static void ApplyForCurrentStage(int times)
        {
            if (!Run.instance || Run.instance.stageClearCount <= 0) // skip the very first stage of the run
                return;
            // ApplyForCurrentStage is internal, so the count is checked again for callers other
            // than OnServerStageBegin.
            if (times <= 0)
                return;

            if (PoolByTier.Count == 0)
                BuildPools();

            // Each pass reshuffles the result of the previous one; with times 2, a stack of 3
            // becomes 3 of a random item, which is then replaced again, still as 3 of one item.
            for (int pass = 0; pass < times; pass++)
            {
                foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
                {
                    Inventory inventory = pcmc?.master?.inventory;
                    if (!inventory)
                        continue;
                    ShuffleInventory(inventory);
                }
            }

            // The pass count appears in the message only when more than one pass ran.
            string msg = times > 1
                ? "<color=#ffbf40>Artifact of Shuffling</color> randomized everyone's items (x" + times + ")!"
                : "<color=#ffbf40>Artifact of Shuffling</color> randomized everyone's items!";
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = msg });
        }

        private static void BuildPools()
        {
            PoolByTier.Clear();
            // Walks every catalog index; items that fail CanShuffle never enter a pool, so they
            // can never be picked as replacements.
            for (ItemIndex index = 0; index < (ItemIndex)ItemCatalog.itemCount; index++)
            {
                ItemDef def = ItemCatalog.GetItemDef(index);
                if (!CanShuffle(def))
                    continue;

                List<ItemIndex> bucket;
                if (!PoolByTier.TryGetValue(def.tier, out bucket))
                {
                    bucket = new List<ItemIndex>();
                    PoolByTier[def.tier] = bucket;
                }
                bucket.Add(index);
            }
        }

        // Excludes hidden and tierless items and those tagged as not stealable, copyable, low-health or world-unique.
        private static bool CanShuffle(ItemDef def)
        {
            if (!def || def.hidden)
                return false;
            if (def.tier == ItemTier.NoTier)
                return false;
            if (def.ContainsTag(ItemTag.CannotSteal))
                return false;
            if (def.ContainsTag(ItemTag.CannotCopy))
                return false;
            if (def.ContainsTag(ItemTag.LowHealth))
                return false;
            if (def.ContainsTag(ItemTag.WorldUnique))
                return false;
            return true;
        }

        private static void ShuffleInventory(Inventory inventory)
        {
            // Snapshot held permanent stacks with their tiers.
            List<(ItemIndex item, int count, ItemTier tier)> stacks = new List<(ItemIndex, int, ItemTier)>();
            // Only permanent counts are read, so this method leaves temporary and rented items in
            // place.
            for (ItemIndex index = 0; index < (ItemIndex)ItemCatalog.itemCount; index++)
            {
                int count = inventory.GetItemCountPermanent(index);
                if (count <= 0)
                    continue;
                ItemDef def = ItemCatalog.GetItemDef(index);
                // Held items that fail CanShuffle are not snapshotted and stay untouched.
                if (!CanShuffle(def))
                    continue;
                stacks.Add((index, count, def.tier));
            }

            ItemFlow.RunSuppressed(() =>
            {
                // All stacks are removed before any are granted, so a replacement that matches
                // another held item is not removed by a later step.
                foreach ((ItemIndex item, int count, _) in stacks)
                    inventory.RemoveItemPermanent(item, count);

                foreach ((ItemIndex item, int count, ItemTier tier) in stacks)
                {
                    List<ItemIndex> pool;
                    if (!PoolByTier.TryGetValue(tier, out pool) || pool.Count == 0)
                    {
                        inventory.GiveItemPermanent(item, count); // safety: restore original item
                        continue;
                    }
                    // Range's int upper bound is exclusive, so every pool entry can be picked,
                    // including the original item. Stacks may land on the same pick and merge: 2
                    // of A and 1 of B in one tier can become 3 of C.
                    ItemIndex pick = pool[UnityEngine.Random.Range(0, pool.Count)];
                    inventory.GiveItemPermanent(pick, count);
                }
            });
        }
    }
}
