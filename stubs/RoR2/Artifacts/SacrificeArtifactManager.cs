// Stand-in for the game's Artifact of Sacrifice manager: while on, stages lose the interactables
// Sacrifice skips, and each monster killed on the server may drop an item.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Artifacts
{
    public static class SacrificeArtifactManager
    {
        /// <summary>Percent chance that a monster kill drops an item.</summary>
        public const float baseDropChancePercent = 5f;

        private static bool _listening;

        internal static void Init()
        {
            RunArtifactManager.onArtifactEnabledGlobal += OnArtifactEnabled;
            RunArtifactManager.onArtifactDisabledGlobal += OnArtifactDisabled;
        }

        private static void OnArtifactEnabled(RunArtifactManager manager, ArtifactDef artifactDef)
        {
            if (NetworkServer.active && artifactDef == RoR2Content.Artifacts.Sacrifice && !_listening)
            {
                _listening = true;
                GlobalEventManager.onCharacterDeathGlobal += OnServerCharacterDeath;
                SceneDirector.onGenerateInteractableCardSelection += OnGenerateInteractableCardSelection;
            }
        }

        private static void OnArtifactDisabled(RunArtifactManager manager, ArtifactDef artifactDef)
        {
            if (artifactDef == RoR2Content.Artifacts.Sacrifice && _listening)
            {
                _listening = false;
                GlobalEventManager.onCharacterDeathGlobal -= OnServerCharacterDeath;
                SceneDirector.onGenerateInteractableCardSelection -= OnGenerateInteractableCardSelection;
            }
        }

        private static void OnGenerateInteractableCardSelection(SceneDirector sceneDirector, DirectorCardCategorySelection selection)
        {
            for (int i = 0; i < selection.categories.Length; i++)
            {
                DirectorCardCategorySelection.Category category = selection.categories[i];
                if (category.cards == null)
                {
                    continue;
                }

                category.cards = System.Array.FindAll(category.cards, card =>
                    !(card?.spawnCard is InteractableSpawnCard isc) ||
                    (!isc.skipSpawnWhenSacrificeArtifactEnabled && isc.weightScalarWhenSacrificeArtifactEnabled > 0f));
                selection.categories[i] = category;
            }
        }

        private static void OnServerCharacterDeath(DamageReport damageReport) =>
            On.RoR2.Artifacts.SacrificeArtifactManager.OnServerCharacterDeath_Chain(OnServerCharacterDeathOrig)(damageReport);

        private static void OnServerCharacterDeathOrig(DamageReport damageReport)
        {
            Run run = Run.instance;
            if (!NetworkServer.active || !run || damageReport == null || !damageReport.victimMaster ||
                damageReport.victimTeamIndex == TeamIndex.Player || run.availableTier1DropList.Count == 0)
            {
                return;
            }

            // The drop chance is rolled without the killer's luck.
            if (!Util.CheckRoll(baseDropChancePercent, 0f, null))
            {
                return;
            }

            // This stub drops only white items. The game draws from a drop table that can also
            // give green and red items.
            PickupIndex pickup = run.availableTier1DropList[UnityEngine.Random.Range(0, run.availableTier1DropList.Count)];
            Vector3 position = damageReport.victimBody ? damageReport.victimBody.transform.position : damageReport.victimMaster.transform.position;
            var info = new GenericPickupController.CreatePickupInfo
            {
                pickup = new UniquePickup(pickup),
                position = position,
            };
            PickupDropletController.CreatePickupDroplet(info, position, Vector3.up * 20f);
        }
    }
}

namespace On.RoR2.Artifacts
{
    public static class SacrificeArtifactManager
    {
        public delegate void orig_OnServerCharacterDeath(global::RoR2.DamageReport damageReport);

        public delegate void hook_OnServerCharacterDeath(orig_OnServerCharacterDeath orig, global::RoR2.DamageReport damageReport);

        public static event hook_OnServerCharacterDeath OnServerCharacterDeath;

        internal static orig_OnServerCharacterDeath OnServerCharacterDeath_Chain(orig_OnServerCharacterDeath orig) => HookChain.Build(OnServerCharacterDeath, orig);
    }
}
