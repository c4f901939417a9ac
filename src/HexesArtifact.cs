/*
 * Gives each player random hex items at the start of each server stage while the Hexes artifact
 * effect is active. The hex pool is built from the item catalog once the catalog is available, and
 * built again on demand if it is empty. Each player receives PerStage times the stage number times
 * the effect level items, and one chat line reports that count.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia
{
    internal static class HexesArtifact
    {
        /// <summary>
        /// Items count as hex items only when their tier equals this value.
        /// </summary>
        private const ItemTier HexTier = (ItemTier)13;

        private static ConfigEntry<int> _perStage;
        /// <summary>
        /// Filled by BuildPool, cleared before each rebuild and shared by every stage.
        /// </summary>
        private static readonly List<ItemIndex> HexPool = new List<ItemIndex>();

        public static void Bind(ConfigFile config)
        {
            // At 0, no items are given, but the chat line still announces 0.
            _perStage = config.Bind("Hexes", "PerStage", 1, new ConfigDescription(
                "Hex items given per stage number. Stage 3 with this at 1 gives 3. Doubled artifacts multiply the result.",
                new AcceptableValueRange<int>(0, 10)));
        }

        public static void RegisterSettings()
        {
            ModSettingsManager.AddOption(new IntSliderOption(_perStage, new IntSliderConfig
            {
                min = 0,
                max = 10,
                formatString = "{0}",
                name = "Hexes per stage",
                description = "Multiplied by the stage number. Stage 1 gives this many. Doubled artifacts multiply the result.",
                category = "Hexes"
            }));
        }

        public static void Hooks()
        {
            Stage.onServerStageBegin += OnServerStageBegin;
            // Defers the first build until the item catalog can be read.
            ItemCatalog.availability.CallWhenAvailable(BuildPool);
        }

        public static void Unhooks()
        {
            Stage.onServerStageBegin -= OnServerStageBegin;
        }

        private static void OnServerStageBegin(Stage stage)
        {
            if (!NetworkServer.active || !Run.instance)
            {
                return;
            }

            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Hexes);
            if (level <= 0)
            {
                return;
            }

            // Example: PerStage 2 on the third stage (stageClearCount 2) at level 2 gives 2 * 3 *
            // 2 = 12 items per player.
            int perStage = Mathf.Max(0, _perStage != null ? _perStage.Value : 1);
            int stageNumber = Run.instance.stageClearCount + 1;
            int count = perStage * stageNumber * level;

            if (HexPool.Count == 0)
            {
                BuildPool();
            }

            // With no matching items in the catalog, nothing is given and nothing is announced.
            if (HexPool.Count == 0)
            {
                return;
            }

            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                Inventory inventory = pcmc?.master?.inventory;
                if (!inventory)
                {
                    continue;
                }

                ItemFlow.RunSuppressed(() =>
                {
                    for (int i = 0; i < count; i++)
                    {
                        // The int overload of Random.Range excludes its upper bound, so the index
                        // stays valid; picks are independent, so duplicates are possible.
                        ItemIndex pick = HexPool[Random.Range(0, HexPool.Count)];
                        inventory.GiveItemPermanent(pick);
                    }
                });
            }

            // The count announced is per player, not the total across players.
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = string.Format(
                    "<color=#7dffb3>Artifact of Hexes</color> granted {0} random hex item{1}.",
                    count, count == 1 ? "" : "s")
            });
        }

        private static void BuildPool()
        {
            HexPool.Clear();

            for (ItemIndex i = 0; (int)i < ItemCatalog.itemCount; i++)
            {
                ItemDef def = ItemCatalog.GetItemDef(i);
                // Hidden items are left out even when their tier matches.
                if (!def || def.hidden || def.tier != HexTier)
                {
                    continue;
                }

                HexPool.Add(i);
            }
        }
    }
}
