// The loader's and the game's part around the plug-in, as the example and the tests use it: it
// loads GalvoLiaPlugin the way BepInEx does (the sound engine already up), builds the game's
// catalogs from a few defs, starts a run with chosen artifacts, adds players and enemies, loads
// stage scenes and steps frames.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace GalvoLia.Example
{
    public static class Host
    {
        private static GameObject _pluginObject;
        private static GameObject _playerBodyPrefab;
        private static GameObject _enemyBodyPrefab;
        private static GameObject _enemyMasterPrefab;
        private static int _stage;

        /// <summary>The loader's part: the config folder, then the plug-in on a GameObject (Awake).</summary>
        public static GalvoLiaPlugin LoadPlugin(string configFolder)
        {
            Paths.ConfigPath = configFolder;
            // The game starts the sound engine before any plug-in loads.
            AkSoundEngine.Init();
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
            RoR2Content.Artifacts.EliteOnly, RoR2Content.Artifacts.WeakAssKnees, RoR2Content.Artifacts.WispOnDeath,
            RoR2Content.Artifacts.ShadowClone, RoR2Content.Artifacts.MonsterTeamGainsItems, RoR2Content.Artifacts.FriendlyFire,
            DLC2Content.Artifacts.Delusion, DLC2Content.Artifacts.Prestige,
        };

        /// <summary>
        /// The game's part at start: every catalog is filled through its (hooked) setter: the
        /// artifacts, the buffs (three debuffs, and the bleeding and burning DoT buffs), the items, a
        /// player body (with an interactor) and an enemy body (with kill gold) and master, and the
        /// lightning strike sound.
        /// </summary>
        public static void BuildCatalogs(params ItemDef[] items)
        {
            ArtifactCatalog.SetArtifactDefs(VanillaArtifacts);
            BuffDef[] buffs = { RoR2Content.Buffs.Slow60, RoR2Content.Buffs.Nullified, RoR2Content.Buffs.HealingDisabled, DotBuff("bdBleeding"), DotBuff("bdOnFire") };
            foreach (BuffDef buff in buffs)
            {
                buff.isDebuff = true;
            }

            DotController.GetDotDef(DotController.DotIndex.Bleed).associatedBuff = buffs[3];
            DotController.GetDotDef(DotController.DotIndex.Burn).associatedBuff = buffs[4];
            BuffCatalog.SetBuffDefs(buffs);
            ItemCatalog.SetItemDefs(items);
            EquipmentCatalog.SetEquipmentDefs(new EquipmentDef[0]);
            _playerBodyPrefab = BodyPrefab("CommandoBody", 110f);
            _playerBodyPrefab.AddComponent<Interactor>();
            _enemyBodyPrefab = BodyPrefab("LemurianBody", 80f);
            _enemyBodyPrefab.AddComponent<DeathRewards>().goldReward = 20;
            BodyCatalog.SetBodyPrefabs(new[] { _playerBodyPrefab, _enemyBodyPrefab });
            _enemyMasterPrefab = MasterPrefab("LemurianMaster", _enemyBodyPrefab, TeamIndex.Monster);
            MasterCatalog.SetEntries(new[] { _enemyMasterPrefab });
            NetworkSoundEventDef strike = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            strike.eventName = "Play_item_use_lighningArm";
            NetworkSoundEventCatalog.SetNetworkSoundEventDefs(new[] { strike });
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
            GameObject masterObject = MasterPrefab(name + "Master", _playerBodyPrefab, TeamIndex.Player);
            masterObject.SetActive(true);
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            master.gameObject.AddComponent<PlayerCharacterMasterController>().networkUserObject = userObject;
            user.masterObject = master.gameObject;
            master.SpawnBody(Vector3.zero, Quaternion.identity);
            return master;
        }

        /// <summary>A monster summoned from the catalog's master, its body at the given place.</summary>
        public static CharacterMaster AddEnemy(Vector3 position)
        {
            return new MasterSummon { masterPrefab = _enemyMasterPrefab, position = position, teamIndexOverride = TeamIndex.Monster }.Perform();
        }

        /// <summary>
        /// The game loads a stage scene: the run advances past the first; the previous stage's
        /// monsters go with their scene and each living player's body is spawned anew; the stage starts.
        /// </summary>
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
            CharacterMaster[] masters = _stage > 1 ? Object.FindObjectsOfType<CharacterMaster>() : new CharacterMaster[0];
            foreach (CharacterMaster master in masters.Where(m => m.teamIndex != TeamIndex.Player))
            {
                Object.Destroy(master.GetBodyObject());
                Object.Destroy(master.gameObject);
            }

            SceneManager.LoadScene(scene.cachedName);
            foreach (CharacterMaster master in masters.Where(m => m.playerCharacterMasterController && m.GetBody() && m.GetBody().healthComponent.alive))
            {
                master.Respawn(Vector3.zero, Quaternion.identity);
            }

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

        /// <summary>A master on its team, inactive as a prefab is.</summary>
        private static GameObject MasterPrefab(string name, GameObject bodyPrefab, TeamIndex team)
        {
            GameObject masterObject = new GameObject(name);
            masterObject.SetActive(false);
            masterObject.AddComponent<Inventory>();
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = team;
            return masterObject;
        }

        /// <summary>A damage-over-time buff: it stacks.</summary>
        private static BuffDef DotBuff(string name)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.isDOT = true;
            buff.canStack = true;
            return buff;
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
            hurtBox.layer = LayerIndex.entityPrecise.intVal;
            hurtBox.transform.SetParent(prefab.transform, false);
            hurtBox.AddComponent<SphereCollider>();
            hurtBox.AddComponent<HurtBox>();
            return prefab;
        }
    }
}
