// Stand-in for the game's Artifact of Evolution manager: while on, the monster team holds one shared
// inventory that gains an item at each stage (hooked GrantMonsterTeamItem); every monster spawned on
// the server gets those items.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Artifacts
{
    public static class MonsterTeamGainsItemsArtifactManager
    {
        private static Inventory monsterTeamInventory;

        private static bool _listening;

        internal static void Init()
        {
            RunArtifactManager.onArtifactEnabledGlobal += OnArtifactEnabled;
            RunArtifactManager.onArtifactDisabledGlobal += OnArtifactDisabled;
        }

        private static void OnArtifactEnabled(RunArtifactManager manager, ArtifactDef artifactDef)
        {
            if (!NetworkServer.active || artifactDef != RoR2Content.Artifacts.MonsterTeamGainsItems || _listening)
            {
                return;
            }

            _listening = true;
            // This stub makes a plain local GameObject. The game spawns a networked inventory
            // object on the server, so clients also see the monster team's items.
            var holder = new GameObject("MonsterTeamGainsItemsArtifactInventory");
            Object.DontDestroyOnLoad(holder);
            monsterTeamInventory = holder.AddComponent<Inventory>();
            Stage.onServerStageBegin += OnServerStageBegin;
            SpawnCard.onSpawnedServerGlobal += OnServerCardSpawnedGlobal;
        }

        private static void OnArtifactDisabled(RunArtifactManager manager, ArtifactDef artifactDef)
        {
            if (artifactDef != RoR2Content.Artifacts.MonsterTeamGainsItems || !_listening)
            {
                return;
            }

            _listening = false;
            Stage.onServerStageBegin -= OnServerStageBegin;
            SpawnCard.onSpawnedServerGlobal -= OnServerCardSpawnedGlobal;
            if (monsterTeamInventory)
            {
                Object.Destroy(monsterTeamInventory.gameObject);
            }

            monsterTeamInventory = null;
        }

        private static void OnServerStageBegin(Stage stage)
        {
            GrantMonsterTeamItem();
        }

        private static void OnServerCardSpawnedGlobal(SpawnCard.SpawnResult result)
        {
            CharacterMaster master = result.success && result.spawnedInstance ? result.spawnedInstance.GetComponent<CharacterMaster>() : null;
            if (!master || !master.inventory || master.teamIndex != TeamIndex.Monster || !monsterTeamInventory)
            {
                return;
            }

            foreach (ItemIndex item in monsterTeamInventory.itemAcquisitionOrder.ToArray())
            {
                int count = monsterTeamInventory.GetItemCountPermanent(item);
                if (count > 0)
                {
                    master.inventory.GiveItem(item, count);
                }
            }
        }

        /// <summary>Gives the monster team one random item: white on stages 1-2, green on 3-4, red after.</summary>
        public static void GrantMonsterTeamItem() =>
            On.RoR2.Artifacts.MonsterTeamGainsItemsArtifactManager.GrantMonsterTeamItem_Chain(GrantMonsterTeamItemOrig)();

        private static void GrantMonsterTeamItemOrig()
        {
            Run run = Run.instance;
            if (!NetworkServer.active || !run || !monsterTeamInventory)
            {
                return;
            }

            var list = run.stageClearCount < 2 ? run.availableTier1DropList
                : run.stageClearCount < 4 ? run.availableTier2DropList
                : run.availableTier3DropList;
            if (list.Count == 0)
            {
                return;
            }

            ItemIndex item = list[UnityEngine.Random.Range(0, list.Count)].itemIndex;
            if (item != ItemIndex.None)
            {
                monsterTeamInventory.GiveItem(item);
            }
        }
    }
}

namespace On.RoR2.Artifacts
{
    public static class MonsterTeamGainsItemsArtifactManager
    {
        public delegate void orig_GrantMonsterTeamItem();

        public delegate void hook_GrantMonsterTeamItem(orig_GrantMonsterTeamItem orig);

        public static event hook_GrantMonsterTeamItem GrantMonsterTeamItem;

        internal static orig_GrantMonsterTeamItem GrantMonsterTeamItem_Chain(orig_GrantMonsterTeamItem orig) => HookChain.Build(GrantMonsterTeamItem, orig);
    }
}
