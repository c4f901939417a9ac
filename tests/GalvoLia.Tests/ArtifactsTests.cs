/*
 * Drives runs with the Artifact of Artifacts through the shared World host and checks what each
 * zone pick does. An unselected pick is enabled at effect level 1 and announced as invoked; a
 * selected one rises to level 2 and is announced as doubled. Every pick is also read back from the
 * zone pick message a remote client receives, which the constructor decodes into _sent. The
 * candidate pool is set through the options checkboxes before each stage begins, so a test either
 * narrows it with OnlyInPool or unticks every box. The vanilla tests build monsters, a shrine
 * prefab and a teleporter, then measure each artifact's effect through the game event it acts on
 * and compare the numbers with the Vanilla table.
 */
using System.Collections.Generic;
using System.Linq;
using GalvoLia.Example;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Artifacts;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace GalvoLia.Tests
{
    /// <summary>J8-J9: the Artifact of Artifacts' zone picks and the vanilla artifacts they double.</summary>
    public class ArtifactsTests : World
    {
        /// <summary>What a remote client received in the zone pick messages (24157): (artifact index, doubles) each.</summary>
        private readonly List<(int Index, byte Doubles)[]> _sent = new List<(int, byte)[]>();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty _sent. The
        /// payload is read as an Int32 count followed by that many (Int32 index, byte doubles)
        /// pairs; the tests expect a count of 0, an empty array, when nothing was picked.
        /// </summary>
        public ArtifactsTests()
        {
            new NetworkClient(new NetworkConnection { connectionId = 1 }).RegisterHandler(24157, message =>
            {
                var picks = new (int, byte)[message.reader.ReadInt32()];
                for (int i = 0; i < picks.Length; i++)
                {
                    picks[i] = (message.reader.ReadInt32(), message.reader.ReadByte());
                }

                _sent.Add(picks);
            });
        }

        /// <summary>
        /// Keeps only the zone announcements, which carry an artifact's colored name. The whole
        /// chat log is read on each access, so Last gives the newest.
        /// </summary>
        private static string[] Announced => Chat.readOnlyLog.Where(line => line.Contains("Artifact of Artifacts</color>")).ToArray();

        [Fact]
        public void ArtifactsInvokesAnUnselectedPickAndDoublesASelectedOneEachZone()
        {
            // Glass is selected for the run, so a later Glass pick doubles it, while Tribute,
            // which is not selected, is invoked.
            Host.StartRun(new[] { ArtifactRegistry.Artifacts, RoR2Content.Artifacts.Glass });
            Host.AddPlayer("Ann");
            // One step passes before the pool is touched, because the pool boxes follow the
            // catalog only as frames pass, as the catalog test shows.
            Host.Step(1);
            OnlyInPool(ArtifactRegistry.Tribute);
            Host.BeginStage();
            Assert.Equal(1, ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Tribute));
            Assert.EndsWith("invoked <color=#ffffff>Artifact of Tribute</color> this zone!", Assert.Single(Announced));
            // A doubles byte of 0 marks an invoked pick.
            Assert.Equal(((int)ArtifactRegistry.Tribute.artifactIndex, (byte)0), Assert.Single(_sent.Last()));

            OnlyInPool(RoR2Content.Artifacts.Glass);
            Host.BeginStage();
            // A zone pick lasts one zone: Tribute's level falls back to 0 once the next stage
            // rolls Glass, which goes from 1 to 2.
            Assert.Equal(0, ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Tribute));
            Assert.Equal(2, ArtifactRegistry.GetEffectLevel(RoR2Content.Artifacts.Glass));
            Assert.EndsWith("doubled <color=#ffffff>Glass</color> this zone!", Announced.Last());
            Assert.Equal(2, Announced.Length);
            // A doubles byte of 1 marks a doubled pick.
            Assert.Equal(((int)RoR2Content.Artifacts.Glass.artifactIndex, (byte)1), Assert.Single(_sent.Last()));
        }

        [Fact]
        public void PoolBoxesFollowTheCatalogAndAnEmptyPoolRollsNothing()
        {
            // A game whose catalog gets Soul only later.
            ArtifactCatalog.SetArtifactDefs(Host.VanillaArtifacts.Where(def => def != RoR2Content.Artifacts.WispOnDeath).ToArray());
            Host.StartRun(new[] { ArtifactRegistry.Artifacts });
            Host.Step(1);
            // Newly built boxes start ticked for Glass and Tribute but not for Transposition, and
            // Soul has no box while the catalog lacks it.
            Assert.True(PoolBoxes.Single(box => box.Name == "Artifact of Glass").Value);
            Assert.True(PoolBoxes.Single(box => box.Name == "Artifact of Tribute").Value);
            Assert.False(PoolBoxes.Single(box => box.Name == "Artifact of Transposition").Value);
            Assert.DoesNotContain(PoolBoxes, box => box.Name == "Artifact of Soul");
            // Restoring the full catalog and stepping once adds the Soul box, which is bound to
            // the plug-in's own config file.
            ArtifactCatalog.SetArtifactDefs(Host.VanillaArtifacts);
            Host.Step(1);
            Assert.Same(Plugin.Config, PoolBoxes.Single(box => box.Name == "Artifact of Soul").GetConfigEntry().ConfigFile);

            foreach (CheckBoxOption box in PoolBoxes)
            {
                box.SetValue(false);
            }

            // After two stages with every box unticked, nothing is announced, only the Artifact of
            // Artifacts stays enabled, and every message sent carries zero picks.
            Host.BeginStage();
            Host.BeginStage();
            Assert.Empty(Announced);
            Assert.Equal(new[] { ArtifactRegistry.Artifacts }, RunArtifactManager.instance.enabledArtifactsEnumerable);
            Assert.All(_sent, picks => Assert.Empty(picks));
        }

        [Fact]
        public void GameOverClearsThePicksAndDisablesTheZoneEnabledOnes()
        {
            Host.StartRun(new[] { ArtifactRegistry.Artifacts });
            Host.Step(1);
            OnlyInPool(ArtifactRegistry.Tribute);
            new GameObject("SceneDirector").AddComponent<SceneDirector>();
            Host.BeginStage();
            Assert.Single(Announced);
            Assert.True(RunArtifactManager.instance.IsArtifactEnabled(ArtifactRegistry.Tribute));

            // Game over alone, with no new stage, must disable the zone-enabled Tribute, reset its
            // level to 0 and send an empty pick list.
            Run.instance.BeginGameOver(ScriptableObject.CreateInstance<GameEndingDef>());
            Assert.False(RunArtifactManager.instance.IsArtifactEnabled(ArtifactRegistry.Tribute));
            Assert.Equal(0, ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Tribute));
            Assert.Empty(_sent.Last());
        }

        /// <summary>
        /// Each vanilla artifact the zone roll may pick, with what its effect measures at level 1 and at
        /// level 2 (doubled by the zone pick). Vengeance last: its measure runs the clock 330 s on.
        /// </summary>
        private static readonly (ArtifactDef Def, float[] Level1, float[] Level2)[] Vanilla =
        {
            (RoR2Content.Artifacts.Glass, new[] { 12f, 110f }, new[] { 24f, 55f }), // player damage, max health
            (RoR2Content.Artifacts.Bomb, new[] { 4f }, new[] { 8f }), // bombs queued by a monster's death
            (RoR2Content.Artifacts.MonsterTeamGainsItems, new[] { 1f }, new[] { 2f }), // monster items at stage begin
            (RoR2Content.Artifacts.Sacrifice, new[] { 0f }, new[] { 1f }), // drops from two kills rolling 7.5-8.5 and 15-16 (of 100)
            (RoR2Content.Artifacts.WeakAssKnees, new[] { 10f }, new[] { 20f }), // health lost to a 10 fall hit
            (RoR2Content.Artifacts.Swarms, new[] { 2f }, new[] { 4f }), // monsters one card spawns
            (RoR2Content.Artifacts.WispOnDeath, new[] { 0f }, new[] { 1f }), // extra monster wisps from a monster a player kills
            (RoR2Content.Artifacts.EliteOnly, new[] { 80f }, new[] { 120f }), // a spawned elite's max health
            (RoR2Content.Artifacts.Command, new[] { 1f }, new[] { 2f }), // pickups from one Command choice
            (DLC2Content.Artifacts.Delusion, new[] { 1f }, new[] { 2f }), // pickups from a right Delusion guess
            (DLC2Content.Artifacts.Prestige, new[] { 1f, 0f }, new[] { 2f, 2f }), // teleporter stacks per shrine use, shrines placed
            (RoR2Content.Artifacts.ShadowClone, new[] { 0f }, new[] { 1f }), // invasions in the next 330 s
        };

        /// <summary>
        /// StartVanillaRun sets this to the host's Lemurian master prefab, which the measures use
        /// for kills, falls and spawns.
        /// </summary>
        private GameObject _lemurian;
        /// <summary>
        /// MasterPrefab builds _elite and _wisp; _wisp is also registered as the master that Soul
        /// spawns.
        /// </summary>
        private GameObject _elite;
        private GameObject _wisp;
        /// <summary>
        /// The one player, whose body Glass changes and who is credited with the Soul kill.
        /// </summary>
        private CharacterMaster _ann;
        /// <summary>
        /// NextStage takes the monster team item total just before the stage begins, so
        /// MonsterTeamGainsItems measures only that stage's grant.
        /// </summary>
        private int _monsterItemsBefore;

        [Fact]
        public void ZonePicksDoubleTheSelectedVanillaArtifacts()
        {
            // All artifacts are measured in one run, in table order. Spawned monsters and pickups
            // from one measure are still there for the next, which is why each measure counts a
            // difference instead of a total.
            StartVanillaRun();
            foreach ((ArtifactDef def, float[] _, float[] level2) in Vanilla)
            {
                OnlyInPool(def);
                NextStage();
                Assert.Equal(2, ArtifactRegistry.GetEffectLevel(def));
                Assert.Equal(Named(def, level2), Named(def, Effect(def)));
            }
        }

        [Fact]
        public void SelectedVanillaArtifactsAtLevelOneAreLeftAlone()
        {
            StartVanillaRun();
            // With every box unticked the zone roll has nothing to pick, so each selected artifact
            // must keep level 1 and its plain effect.
            foreach (CheckBoxOption box in PoolBoxes)
            {
                box.SetValue(false);
            }

            NextStage();
            foreach ((ArtifactDef def, float[] level1, float[] _) in Vanilla)
            {
                Assert.Equal(1, ArtifactRegistry.GetEffectLevel(def));
                Assert.Equal(Named(def, level1), Named(def, Effect(def)));
            }
        }

        /// <summary>
        /// Monsters (the host's Lemurian, an elite, the Soul wisp), the Shrine of the Mountain prefab, a
        /// teleporter, and a run with every doublable vanilla artifact and the Artifact of Artifacts
        /// selected and one player.
        /// </summary>
        private void StartVanillaRun()
        {
            // One buff marked elite makes up the whole buff catalog; the elite body wears it
            // through EliteAspect.
            BuffDef aspect = ScriptableObject.CreateInstance<BuffDef>();
            aspect.isElite = true;
            BuffCatalog.SetBuffDefs(new[] { aspect });
            _lemurian = MasterCatalog.FindMasterPrefab("LemurianMaster");
            _elite = MasterPrefab("EliteLemurian", aspect);
            _wisp = MasterPrefab("Wisp", null);
            // Keeps the first two catalog bodies and appends the elite and wisp bodies, so the
            // bodies of the new masters are in the body catalog.
            BodyCatalog.SetBodyPrefabs(new[] { BodyCatalog.GetBodyPrefab(0), BodyCatalog.GetBodyPrefab((BodyIndex)1) }
                .Concat(new[] { _elite, _wisp }.Select(m => m.GetComponent<CharacterMaster>().bodyPrefab)).ToArray());
            // Only these three masters remain in the master catalog.
            MasterCatalog.SetEntries(new[] { _lemurian, _elite, _wisp });
            // Makes _wisp the master that Soul spawns, which the WispOnDeath measure then counts.
            GlobalEventManager.CommonAssets.wispSoulMasterPrefabMasterComponent = _wisp.GetComponent<CharacterMaster>();
            // An inactive shrine is registered under the Shrine of the Mountain address as the
            // prefab Prestige places. Its name, ShrineBoss, is what the Prestige measure leaves
            // out when it counts placed shrines.
            GameObject shrine = new GameObject("ShrineBoss");
            shrine.SetActive(false);
            shrine.AddComponent<ShrineBossBehavior>();
            UnityEngine.AddressableAssets.Addressables.Register("RoR2/Base/ShrineBoss/ShrineBoss.prefab", shrine);
            // The Prestige measure reads shrine stacks from TeleporterInteraction.instance.
            new GameObject("Teleporter").AddComponent<TeleporterInteraction>();

            // Prepend puts the Artifact of Artifacts first. Every table artifact is selected, so
            // any zone pick among them doubles.
            Host.StartRun(Vanilla.Select(v => v.Def).Prepend(ArtifactRegistry.Artifacts));
            _ann = Host.AddPlayer("Ann");
            Host.Step(1);
        }

        private void NextStage()
        {
            _monsterItemsBefore = MonsterTeamItems();
            Host.BeginStage();
        }

        /// <summary>What the artifact changes, measured through the game event it acts on.</summary>
        private float[] Effect(ArtifactDef def)
        {
            // Switches on cachedName; ShadowClone has no case of its own and falls to default.
            switch (def.cachedName)
            {
                case "Glass":
                    return new[] { _ann.GetBody().damage, _ann.GetBody().maxHealth };
                case "Bomb":
                    // The queue is cleared first, so only the bombs queued by this one death are
                    // counted.
                    BombArtifactManager.bombRequestQueue.Clear();
                    Summon(_lemurian, TeamIndex.Monster).GetBody().healthComponent.Suicide();
                    return new float[] { BombArtifactManager.bombRequestQueue.Count };
                case "MonsterTeamGainsItems":
                    return new float[] { MonsterTeamItems() - _monsterItemsBefore };
                case "Sacrifice":
                    int drops = Count<PickupDropletController>();
                    // ToArray summons both neutral victims before the loop starts, so the step
                    // inside each Summon cannot take draws from the generator between seeding and
                    // a death.
                    foreach ((float roll, CharacterMaster victim) in new[] { 7.5f, 15f }.Select(roll => (roll, Summon(_lemurian, TeamIndex.Neutral))).ToArray())
                    {
                        // Finds the first seed in 0..9999 whose first Range(0, 100) draw lies in
                        // [roll, roll + 1), then seeds with it again, because FirstRoll leaves the
                        // generator past its draw. If no seed fits, First throws.
                        Random.InitState(Enumerable.Range(0, 10000).First(seed => FirstRoll(seed) >= roll && FirstRoll(seed) < roll + 1f));
                        victim.GetBody().healthComponent.Suicide();
                    }

                    // Counts the droplets after both kills minus those before: 0 at level 1 and 1
                    // at level 2.
                    return new float[] { Count<PickupDropletController>() - drops };
                case "WeakAssKnees":
                    HealthComponent health = Summon(_lemurian, TeamIndex.Monster).GetBody().healthComponent;
                    // Deals 10 fall damage to a fresh body; fullHealth minus health is then 10 at
                    // level 1 and 20 at level 2.
                    health.TakeDamage(new DamageInfo { damage = 10f, damageType = DamageType.FallDamage });
                    return new[] { health.fullHealth - health.health };
                case "Swarms":
                    // Every CharacterMaster is counted, so the difference is how many masters one
                    // card spawn made: 2 plain, 4 doubled.
                    int masters = Count<CharacterMaster>();
                    Spawn(_lemurian);
                    return new float[] { Count<CharacterMaster>() - masters };
                case "WispOnDeath":
                    // Matches only monster-team masters whose names start with Wisp, so
                    // player-side or unrelated masters are not counted.
                    System.Func<CharacterMaster, bool> monsterWisp = m => m.name.StartsWith("Wisp") && m.teamIndex == TeamIndex.Monster;
                    int wisps = Count(monsterWisp);
                    // Passing Ann's body object to Suicide credits the kill to a player.
                    Summon(_lemurian, TeamIndex.Monster).GetBody().healthComponent.Suicide(_ann.GetBodyObject());
                    return new float[] { Count(monsterWisp) - wisps };
                case "EliteOnly":
                    CharacterBody elite = Spawn(_elite).GetComponent<CharacterMaster>().GetBody();
                    // Three steps pass before maxHealth is read, so the value comes after the
                    // spawned body has run a few frames. The table expects 80 at level 1, the
                    // body's own base, and 120 at level 2.
                    Host.Step(3);
                    return new[] { elite.maxHealth };
                case "Command":
                case "Delusion":
                    // Command and Delusion share one measure, which counts both pickups and
                    // droplets, since a choice may yield either.
                    int pickups = Count<GenericPickupController>() + Count<PickupDropletController>();
                    PickupIndex pickup = PickupCatalog.FindPickupIndex(Items[0].itemIndex);
                    GameObject cube = new GameObject("Cube");
                    PickupPickerController picker = cube.AddComponent<PickupPickerController>();
                    // A single available option, the Syringe from Items[0], so
                    // HandlePickupSelected(0) chooses it.
                    picker.options = new[] { new PickupPickerController.Option { pickup = new UniquePickup(pickup), available = true } };
                    picker.isDelusionChoice = def.cachedName == "Delusion";
                    // The Delusion index is the same pickup that is chosen, so the Delusion guess
                    // is right.
                    cube.AddComponent<DelusionChestController>().DelusionPickupIndex = pickup;
                    picker.HandlePickupSelected(0);
                    return new float[] { Count<GenericPickupController>() + Count<PickupDropletController>() - pickups };
                case "Prestige":
                    TeleporterInteraction teleporter = TeleporterInteraction.instance;
                    // Reads the stacks before one shrine use; AddShrineStack is given a null
                    // interactor.
                    int stacks = teleporter.shrineBonusStacks;
                    GameObject used = new GameObject("ShrineBoss");
                    used.AddComponent<ShrineBossBehavior>().AddShrineStack(null);
                    Object.Destroy(used);
                    new GameObject("SceneDirector").AddComponent<SceneDirector>();
                    Host.Step(1);
                    // FindObjectsOfTypeAll also finds the inactive registered prefab, so shrines
                    // named ShrineBoss are left out. The rest are the ones placed once the new
                    // SceneDirector has run: 0 at level 1, 2 at level 2.
                    return new float[] { teleporter.shrineBonusStacks - stacks, Resources.FindObjectsOfTypeAll<ShrineBossBehavior>().Count(s => s.gameObject.name != "ShrineBoss") };
                default:
                    // Runs eleven steps of 30 s each, then restores fixedDeltaTime at once so
                    // later steps keep their length. previousInvasionCycle is 0 at level 1 and 1
                    // at level 2.
                    float step = Time.fixedDeltaTime;
                    Time.fixedDeltaTime = 30f;
                    Host.Step(11);
                    Time.fixedDeltaTime = step;
                    return new float[] { Run.instance.GetComponent<DoppelgangerInvasionManager>().previousInvasionCycle };
            }
        }

        /// <summary>
        /// Prefixes the artifact's name, giving for example "Glass: 24, 55", so a failed comparison
        /// shows which artifact it was.
        /// </summary>
        private static string Named(ArtifactDef def, float[] values) => def.cachedName + ": " + string.Join(", ", values);

        /// <summary>
        /// Seeds the generator and returns its first 0-100 draw, leaving the generator past that
        /// draw.
        /// </summary>
        private static float FirstRoll(int seed)
        {
            Random.InitState(seed);
            return Random.Range(0f, 100f);
        }

        /// <summary>
        /// With no filter, every live object of T is counted.
        /// </summary>
        private static int Count<T>(System.Func<T, bool> where = null) where T : Object
            => Object.FindObjectsOfType<T>().Count(where ?? (_ => true));

        /// <summary>
        /// Sums the permanent stacks of every item the holder has acquired. Without the holder
        /// object or its Inventory the total is 0.
        /// </summary>
        private static int MonsterTeamItems()
        {
            GameObject holder = GameObject.Find("MonsterTeamGainsItemsArtifactInventory");
            Inventory inventory = holder ? holder.GetComponent<Inventory>() : null;
            return inventory ? inventory.itemAcquisitionOrder.Sum(item => inventory.GetItemCountPermanent(item)) : 0;
        }

        /// <summary>A monster summoned on a team, its body started (pools filled).</summary>
        private static CharacterMaster Summon(GameObject masterPrefab, TeamIndex team)
        {
            // Places the monster 10 units ahead of the origin; teamIndexOverride puts it on the
            // given team whatever the prefab says.
            CharacterMaster master = new MasterSummon { masterPrefab = masterPrefab, position = Vector3.forward * 10f, teamIndexOverride = team }.Perform();
            // One step, so the body exists and has started before callers read or hurt it.
            Host.Step(1);
            return master;
        }

        /// <summary>A monster the combat director spawns from its card.</summary>
        private static GameObject Spawn(GameObject masterPrefab)
        {
            // Makes a fresh card on each call and spawns through DoSpawn, as the director would;
            // the request forces the monster team.
            CharacterSpawnCard card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.prefab = masterPrefab;
            var request = new DirectorSpawnRequest(card, new DirectorPlacementRule()) { teamIndexOverride = TeamIndex.Monster };
            // spawnedInstance is the master's GameObject, not the body.
            return card.DoSpawn(Vector3.forward * 20f, Quaternion.identity, request).spawnedInstance;
        }

        /// <summary>A monster master prefab with its body (80 health); an elite body wears the aspect buff.</summary>
        private static GameObject MasterPrefab(string name, BuffDef aspect)
        {
            // Body and master are made inactive before components are added, so their Awake
            // methods, EliteAspect's among them, don't run on these templates.
            GameObject body = new GameObject(name + "Body");
            body.SetActive(false);
            // A base of 80 health, the number the EliteOnly row expects at level 1.
            body.AddComponent<CharacterBody>().baseMaxHealth = 80f;
            body.AddComponent<HealthComponent>();
            body.AddComponent<TeamComponent>();
            if (aspect)
            {
                body.AddComponent<EliteAspect>().buff = aspect;
            }

            GameObject master = new GameObject(name + "Master");
            master.SetActive(false);
            master.AddComponent<Inventory>();
            master.AddComponent<CharacterMaster>().bodyPrefab = body;
            master.GetComponent<CharacterMaster>().teamIndex = TeamIndex.Monster;
            return master;
        }

        /// <summary>The elite aspect the game puts on an elite as its body wakes.</summary>
        private class EliteAspect : MonoBehaviour
        {
            public BuffDef buff;

            /// <summary>
            /// Adds the buff as the body wakes, so each spawned elite carries it from the start.
            /// </summary>
            private void Awake() => GetComponent<CharacterBody>().AddBuff(buff);
        }
    }
}
