// The loader's and the game's part around the plug-in, as the example and the tests use it: it
// loads GalvoLiaPlugin the way BepInEx does, builds the game's catalogs from a few defs, starts a
// run with chosen artifacts, adds players, begins stages and steps frames.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia.Example
{
    public static class Host
    {
        private static GameObject _pluginObject;
        private static GameObject _playerBodyPrefab;
        private static GameObject _enemyBodyPrefab;
        private static int _stage;

        /// <summary>The loader's part: the config folder, then the plug-in on a GameObject (Awake).</summary>
        public static GalvoLiaPlugin LoadPlugin(string configFolder)
        {
            Paths.ConfigPath = configFolder;
            _pluginObject = new GameObject("BepInEx_Manager");
            return _pluginObject.AddComponent<GalvoLiaPlugin>();
        }

        /// <summary>Ends the game: the plug-in's OnDestroy, then every object and the server state.</summary>
        public static void Shutdown()
        {
            Object.Destroy(_pluginObject);
            Engine.Reset();
            NetworkServer.Reset();
            NetworkClient.ShutdownAll();
            AkSoundEngine.Term();
            Chat.Clear();
            // The next game builds its item catalog anew.
            ItemCatalog.availability = new ResourceAvailability();
            _stage = 0;
        }

        /// <summary>The vanilla artifacts the game ships, in its catalog order.</summary>
        public static ArtifactDef[] VanillaArtifacts => new[]
        {
            RoR2Content.Artifacts.Command, RoR2Content.Artifacts.Bomb, RoR2Content.Artifacts.Glass,
            RoR2Content.Artifacts.Sacrifice, RoR2Content.Artifacts.Swarms, RoR2Content.Artifacts.Enigma,
            DLC2Content.Artifacts.Delusion, DLC2Content.Artifacts.Prestige,
        };

        /// <summary>The game's part at start: every catalog is filled through its (hooked) setter.</summary>
        public static void BuildCatalogs(params ItemDef[] items)
        {
            ArtifactCatalog.SetArtifactDefs(VanillaArtifacts);
            BuffCatalog.SetBuffDefs(new[] { RoR2Content.Buffs.Slow60, RoR2Content.Buffs.Nullified, RoR2Content.Buffs.HealingDisabled });
            ItemCatalog.SetItemDefs(items);
            EquipmentCatalog.SetEquipmentDefs(new EquipmentDef[0]);
            _playerBodyPrefab = BodyPrefab("CommandoBody", 110f);
            _enemyBodyPrefab = BodyPrefab("LemurianBody", 80f);
            BodyCatalog.SetBodyPrefabs(new[] { _playerBodyPrefab, _enemyBodyPrefab });
        }

        /// <summary>An item def as the game's content would hold it.</summary>
        public static ItemDef Item(string name, ItemTier tier)
        {
            ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.tier = tier;
            def.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            return def;
        }

        /// <summary>A hosted run (this process is the server) with the given artifacts selected.</summary>
        public static Run StartRun(IEnumerable<ArtifactDef> artifacts)
        {
            NetworkServer.active = true;
            NetworkClient.active = true;
            GameObject runObject = new GameObject("Run");
            RunArtifactManager manager = runObject.AddComponent<RunArtifactManager>();
            foreach (ArtifactDef def in artifacts)
            {
                manager.SetArtifactEnabledServer(def, true);
            }

            return runObject.AddComponent<Run>();
        }

        /// <summary>A local player: network user, master with inventory, and a living body.</summary>
        public static CharacterMaster AddPlayer(string name)
        {
            GameObject userObject = new GameObject(name);
            NetworkUser user = userObject.AddComponent<NetworkUser>();
            user.userName = name;
            user.localUser = new LocalUser();
            CharacterMaster master = NewMaster(name + "Master", _playerBodyPrefab, TeamIndex.Player);
            master.gameObject.AddComponent<PlayerCharacterMasterController>().networkUserObject = userObject;
            user.masterObject = master.gameObject;
            master.SpawnBody(Vector3.zero, Quaternion.identity);
            return master;
        }

        /// <summary>A monster with its own master and body at the given place.</summary>
        public static CharacterMaster AddEnemy(Vector3 position)
        {
            CharacterMaster master = NewMaster("LemurianMaster", _enemyBodyPrefab, TeamIndex.Monster);
            master.SpawnBody(position, Quaternion.identity);
            return master;
        }

        /// <summary>The game loads a stage scene: the run advances past the first, and the stage starts.</summary>
        public static Stage BeginStage()
        {
            SceneDef scene = ScriptableObject.CreateInstance<SceneDef>();
            scene.cachedName = "stage" + (_stage + 1);
            scene.sceneType = SceneType.Stage;
            if (_stage > 0)
            {
                Run.instance.AdvanceStage(scene);
            }

            _stage++;
            Object.Destroy(Stage.instance ? Stage.instance.gameObject : null);
            GameObject sceneObject = new GameObject("SceneInfo");
            sceneObject.AddComponent<SceneInfo>().sceneDef = scene;
            Stage stage = sceneObject.AddComponent<Stage>();
            stage.sceneDef = scene;
            Step(1);
            return stage;
        }

        /// <summary>Steps the engine: one physics step and one rendered frame each.</summary>
        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Engine.FixedStep();
                Engine.Frame(Time.fixedDeltaTime);
            }
        }

        /// <summary>An artifact by its cachedName, or by its name as shown ("Gravity" for "Artifact of Gravity", "Vendor" for "Artifact of the Vendor").</summary>
        public static ArtifactDef FindArtifact(string name)
        {
            return Enumerable.Range(0, ArtifactCatalog.artifactCount)
                .Select(i => ArtifactCatalog.GetArtifactDef((ArtifactIndex)i))
                .FirstOrDefault(def => def.cachedName == name || Language.GetString(def.nameToken) == "Artifact of " + name
                    || Language.GetString(def.nameToken) == "Artifact of the " + name);
        }

        private static CharacterMaster NewMaster(string name, GameObject bodyPrefab, TeamIndex team)
        {
            GameObject masterObject = new GameObject(name);
            masterObject.AddComponent<Inventory>();
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = team;
            return master;
        }

        private static GameObject BodyPrefab(string name, float health)
        {
            GameObject prefab = new GameObject(name);
            prefab.SetActive(false);
            CharacterBody body = prefab.AddComponent<CharacterBody>();
            body.baseNameToken = name.ToUpperInvariant() + "_NAME";
            body.baseMaxHealth = health;
            prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<TeamComponent>();
            prefab.AddComponent<InputBankTest>();
            GameObject hurtBox = new GameObject("HurtBox");
            hurtBox.transform.SetParent(prefab.transform, false);
            hurtBox.AddComponent<HurtBox>();
            return prefab;
        }
    }
}
