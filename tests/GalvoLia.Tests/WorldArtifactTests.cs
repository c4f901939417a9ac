/*
 * Tests the world artifacts against a simulated host. Each test starts a run with one artifact,
 * adds players and stages through Host and places monsters. It then advances the simulation with
 * Host.Step and checks living monsters, positions, camera targets, gravity or the chat log. The
 * private helpers at the end build the scene pieces: RegisterMonsters puts fresh monster master
 * and body prefabs into the catalogs, Summon spawns one, LivingMonsters collects the live
 * monster-team bodies, Teleporter builds a teleporter with a boss group, and Rig builds a camera
 * rig for a player.
 */
using System.Linq;
using GalvoLia.Example;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace GalvoLia.Tests
{
    /// <summary>J29-J35: the artifacts that spawn, move and view things in the world.</summary>
    public class WorldArtifactTests : World
    {
        /// <summary>
        /// Joins the whole chat log into one string, so Contains and DoesNotContain can find a
        /// message anywhere in it.
        /// </summary>
        private string Chats => string.Join("\n", Chat.readOnlyLog);

        [Fact]
        public void IndefiniteBringsASlainEnemyBackWhereItFellWithItsEquipment()
        {
            GameObject[] masters = RegisterMonsters("Lemurian");
            Host.StartRun(new[] { ArtifactRegistry.Indefinite });
            Host.AddPlayer("Ann");
            Host.BeginStage();
            CharacterMaster enemy = Summon(masters[0], new Vector3(5f, 0f, 3f));
            // The enemy gets equipment before it dies, so the revived copy can be checked for the
            // same equipment at the end.
            enemy.inventory.SetEquipmentIndex((EquipmentIndex)0);
            Host.Step(1);

            enemy.GetBody().healthComponent.Suicide();
            // Killing the enemy must leave an object named IndefiniteGhost where it fell; if none
            // was made, Find returns null and the next line throws.
            GameObject ghost = GameObject.Find("IndefiniteGhost");
            Assert.Equal(new Vector3(5f, 0f, 3f), ghost.transform.position);
            var fade = new MaterialPropertyBlock();
            // GetPropertyBlock copies the renderer's block into fade, so this reads the _Fade
            // value set on the ghost.
            ghost.GetComponent<SkinnedMeshRenderer>().GetPropertyBlock(fade);
            Assert.Equal(0.3f, fade.GetFloat("_Fade"));
            // No revival after 2990 steps but one after 3010 pins the delay between those two
            // counts.
            Host.Step(2990);
            Assert.Empty(LivingMonsters());

            Host.Step(20);
            CharacterBody back = Assert.Single(LivingMonsters());
            Assert.Equal(new Vector3(5f, 0f, 3f), back.footPosition);
            Assert.Equal((EquipmentIndex)0, back.inventory.currentEquipmentIndex);
            // A destroyed Unity object compares false, so this checks that the ghost was removed
            // once the enemy came back.
            Assert.False(ghost);
        }

        [Fact]
        public void IndefiniteLeavesBossesDeadAndANewStageCancels()
        {
            GameObject[] masters = RegisterMonsters("Lemurian");
            Host.StartRun(new[] { ArtifactRegistry.Indefinite });
            Host.AddPlayer("Ann");
            Host.BeginStage();
            CharacterMaster boss = Summon(masters[0], new Vector3(5f, 0f, 0f));
            // Putting the summoned master into a BossGroup's combat squad makes it the boss here,
            // and its death must leave no ghost.
            new GameObject("BossGroup").AddComponent<BossGroup>().combatSquad.AddMember(boss);
            CharacterMaster enemy = Summon(masters[0], new Vector3(-5f, 0f, 0f));
            Host.Step(1);

            boss.GetBody().healthComponent.Suicide();
            Assert.Null(GameObject.Find("IndefiniteGhost"));
            enemy.GetBody().healthComponent.Suicide();
            GameObject ghost = GameObject.Find("IndefiniteGhost");
            Assert.Equal(new Vector3(-5f, 0f, 0f), ghost.transform.position);

            // Beginning a new stage must destroy the pending ghost, and stepping past the usual
            // delay shows that nothing revives.
            Host.BeginStage();
            Assert.False(ghost);
            Host.Step(3010);
            Assert.Empty(LivingMonsters());
        }

        [Fact]
        public void CopulationSpawnsAThirdBetweenTwoCloseEnemiesThenWaits()
        {
            Host.StartRun(new[] { ArtifactRegistry.Copulation });
            Host.BeginStage();
            Host.AddEnemy(new Vector3(0f, 0f, 0f));
            Host.AddEnemy(new Vector3(8f, 0f, 0f));

            // The two enemies stand 8 units apart. There is no birth at 240 steps, but a third
            // appears by 260, at the midpoint (0 + 8) / 2 = 4 on x.
            Host.Step(240);
            Assert.Equal(2, LivingMonsters().Length);
            Host.Step(20);
            Assert.Equal(3, LivingMonsters().Length);
            Assert.Contains(LivingMonsters(), body => body.footPosition == new Vector3(4f, 0f, 0f));

            // 500 more steps bring no fourth, so the pair does not multiply again straight away.
            Host.Step(500);
            Assert.Equal(3, LivingMonsters().Length);
        }

        [Fact]
        public void CopulationLeavesEnemiesOutOfRangeOrOfAnotherKind()
        {
            GameObject[] masters = RegisterMonsters("Beetle");
            Host.StartRun(new[] { ArtifactRegistry.Copulation });
            Host.BeginStage();
            Host.AddEnemy(new Vector3(0f, 0f, 0f));
            // At 11 units apart this pair is out of range, where 8 units was in range. The Beetle
            // 1 unit from the first enemy is close but of another kind, so no pair qualifies.
            Host.AddEnemy(new Vector3(11f, 0f, 0f));
            Summon(masters[0], new Vector3(1f, 0f, 0f));

            Host.Step(500);
            Assert.Equal(3, LivingMonsters().Length);
        }

        [Fact]
        public void DoubledCopulationHalvesTheTimeBeforeMultiplying()
        {
            // StartRunDoubled starts the run with Copulation doubled. A third enemy appears within
            // 130 steps, where the single artifact still showed two at 240.
            StartRunDoubled(ArtifactRegistry.Copulation);
            Host.AddEnemy(new Vector3(0f, 0f, 0f));
            Host.AddEnemy(new Vector3(8f, 0f, 0f));

            Host.Step(130);
            Assert.Equal(3, LivingMonsters().Length);
        }

        [Fact]
        public void ProcessionBringsRecordedBossesBackAtTheNextChargeAndMultipliesDrops()
        {
            GameObject[] masters = RegisterMonsters("Titan");
            Host.StartRun(new[] { ArtifactRegistry.Procession });
            Host.AddPlayer("Ann");
            Host.BeginStage();
            TeleporterInteraction first = Teleporter(masters[0]);
            first.OnInteractionBegin(null);
            CharacterBody boss = first.bossGroup.combatSquad.readOnlyMembersList.Single().GetBody();
            // A boss of a later level than a fresh one: the copy must keep these stats.
            boss.level = 3f;
            // RecalculateStats applies the new level, so the body's max health reflects level 3.
            boss.RecalculateStats();
            Host.Step(2);
            // At the first teleporter there is no earlier boss, so no Procession message is
            // posted.
            Assert.DoesNotContain("Artifact of Procession", Chats);

            // The teleporter goes with its stage's scene.
            Object.Destroy(first.gameObject);
            Host.BeginStage();
            TeleporterInteraction second = Teleporter(masters[0]);
            second.OnInteractionBegin(null);
            // The message counts the one boss brought back from the earlier stage.
            Assert.Contains("<color=#eb9447>Artifact of Procession</color>: 1 previous boss joins the teleporter.", Chats);
            CharacterMaster[] squad = second.bossGroup.combatSquad.readOnlyMembersList.ToArray();
            Assert.Equal(2, squad.Length);
            // The first squad member has 160 max health and the second 100; the 160 is the level-3
            // stats the copy must keep.
            Assert.Equal(new[] { 160f, 100f }, squad.Select(m => m.GetBody().maxHealth));

            Host.Step(1);
            foreach (CharacterMaster member in squad)
            {
                member.GetBody().healthComponent.Suicide();
            }

            Host.Step(1);
            // Killing both squad members must leave exactly two pickups.
            Assert.Equal(2, Object.FindObjectsOfType<GenericPickupController>().Length);
        }

        [Fact]
        public void ObliteratorArrivesOnceAndKillsThroughEveryPool()
        {
            // Only the catalog registration is needed here; the test never summons the hunter
            // itself.
            RegisterMonsters("ToolbotMonster");
            Host.StartRun(new[] { ArtifactRegistry.Obliterator });
            CharacterMaster far = Host.AddPlayer("Ann");
            CharacterMaster near = Host.AddPlayer("Bo");
            // Bo is moved to (0, 0, 20), and the hunter must later target Bo's body.
            near.GetBody().transform.position = new Vector3(0f, 0f, 20f);
            Host.BeginStage();
            Teleporter(null).transform.position = new Vector3(10f, 0f, 0f);

            // Nothing spawns by 14990 steps; the hunter and its arrival message appear by 15010.
            Host.Step(14990);
            Assert.Empty(LivingMonsters());
            Host.Step(20);
            Assert.Contains("The Obliterator has arrived.", Chats);
            CharacterBody hunter = Assert.Single(LivingMonsters());
            Assert.Equal(new Vector3(10f, 0f, 24f), hunter.footPosition);
            Assert.Equal(near.GetBody().gameObject, hunter.master.GetComponent<BaseAI>().currentEnemy.gameObject);

            // After 1500 more steps there is still one monster, so it arrives once. Its move
            // speed, compared to one decimal place, is then 6.
            Host.Step(1500);
            Assert.Single(LivingMonsters());
            Assert.Equal(6f, hunter.moveSpeed, 1);
            // A hit of 1000 from Ann leaves the hunter alive. One point of damage from the hunter
            // then kills Ann despite her 50 barrier.
            hunter.healthComponent.TakeDamage(new DamageInfo { attacker = far.GetBody().gameObject, damage = 1000f });
            Assert.True(hunter.healthComponent.alive);
            far.GetBody().healthComponent.barrier = 50f;
            far.GetBody().healthComponent.TakeDamage(new DamageInfo { attacker = hunter.gameObject, damage = 1f });
            Assert.False(far.GetBody().healthComponent.alive);
        }

        [Fact]
        public void TranspositionMovesEachPlayerToTheNextOnesPlace()
        {
            Host.StartRun(new[] { ArtifactRegistry.Transposition });
            CharacterBody ann = Host.AddPlayer("Ann").GetBody();
            CharacterBody bo = Host.AddPlayer("Bo").GetBody();
            CharacterBody cy = Host.AddPlayer("Cy").GetBody();
            bo.transform.position = new Vector3(10f, 0f, 0f);
            cy.transform.position = new Vector3(0f, 0f, 10f);

            // Ann is still at the origin after 1490 steps and has moved by 1510.
            Host.Step(1490);
            Assert.Equal(Vector3.zero, ann.footPosition);
            Host.Step(20);
            // Each player takes the next player's place in join order, and the last wraps to the
            // first. Ann goes to Bo's (10, 0, 0), Bo to Cy's (0, 0, 10) and Cy to Ann's origin.
            Assert.Equal(new Vector3(10f, 0f, 0f), ann.footPosition);
            Assert.Equal(new Vector3(0f, 0f, 10f), bo.footPosition);
            Assert.Equal(Vector3.zero, cy.footPosition);
            Assert.Contains("<color=#59d9ff>Artifact of Transposition</color> swapped everyone's positions!", Chats);
        }

        [Fact]
        public void TranspositionLeavesALonePlayerInPlace()
        {
            Host.StartRun(new[] { ArtifactRegistry.Transposition });
            CharacterBody ann = Host.AddPlayer("Ann").GetBody();
            ann.transform.position = new Vector3(3f, 0f, 0f);

            // A lone player is stepped past the point where three were swapped, yet stays in place
            // and no message is logged.
            Host.Step(1510);
            Assert.Equal(new Vector3(3f, 0f, 0f), ann.footPosition);
            Assert.Empty(Chat.readOnlyLog);
        }

        [Fact]
        public void GravityRollsAtStageBeginKeepsItAndRestoresWhenOff()
        {
            // The starting gravity is saved so it can be put back after the run changes it.
            Vector3 normal = Physics.gravity;
            Host.StartRun(new[] { ArtifactRegistry.Gravity });
            Host.BeginStage();
            Vector3 rolled = Physics.gravity;
            Host.Step(5);
            Vector3 kept = Physics.gravity;
            // Turning the artifact off mid-run must give back the gravity from before the run.
            RunArtifactManager.instance.SetArtifactEnabledServer(ArtifactRegistry.Gravity, false);
            Host.Step(1);
            Vector3 restored = Physics.gravity;
            // Gravity is restored before any assertion, so a failing one does not leave changed
            // gravity for later tests.
            Physics.gravity = normal;

            // Exactly one chat line is posted, and it names a direction.
            Assert.Matches(@"^Gravity is (rising|falling|stable)\.$", Chat.readOnlyLog.Single());
            // The rolled y, as a ratio of the normal y, must lie between 0.05 and 2, and the
            // rolled vector must differ from the normal one.
            Assert.InRange(rolled.y / normal.y, 0.05f, 2f);
            Assert.NotEqual(normal, rolled);
            Assert.Equal(rolled, kept);
            Assert.Equal(normal, restored);
        }

        [Fact]
        public void GravityDoesNotRollWithoutGravity()
        {
            Vector3 normal = Physics.gravity;
            // Gravity starts at zero, and the artifact must leave it at zero and post no message.
            Physics.gravity = Vector3.zero;
            Host.StartRun(new[] { ArtifactRegistry.Gravity });
            Host.BeginStage();
            Host.Step(5);
            Vector3 after = Physics.gravity;
            Physics.gravity = normal;

            Assert.Equal(Vector3.zero, after);
            Assert.Empty(Chat.readOnlyLog);
        }

        [Fact]
        public void CooperationGivesEachPlayerAnotherPlayersView()
        {
            Host.StartRun(new[] { ArtifactRegistry.Cooperation });
            CharacterMaster ann = Host.AddPlayer("Ann");
            CharacterMaster bo = Host.AddPlayer("Bo");
            CameraRigController annRig = Rig(ann);
            CameraRigController boRig = Rig(bo);

            // After 3 steps each of the two players views the other's body.
            Host.Step(3);
            Assert.Contains("<color=#59ccbf>Artifact of Cooperation</color> assigned viewpoints.", Chats);
            Assert.Equal(bo.GetBodyObject(), annRig.target);
            Assert.Equal(ann.GetBodyObject(), boRig.target);
        }

        [Fact]
        public void CooperationGivesALonePlayerNoView()
        {
            Host.StartRun(new[] { ArtifactRegistry.Cooperation });
            CharacterMaster ann = Host.AddPlayer("Ann");
            CameraRigController rig = Rig(ann);

            Host.Step(3);
            Assert.Empty(Chat.readOnlyLog);
            // A lone player gets no next target and keeps viewing its own body.
            Assert.Null(rig.nextTarget);
            Assert.Equal(ann.GetBodyObject(), rig.target);
        }

        /// <summary>
        /// Monster master prefabs as the game's catalogs hold them ("NameMaster" with an AI and an
        /// inventory, its "NameBody" with a model), registered after the host's two bodies and its master.
        /// </summary>
        private static GameObject[] RegisterMonsters(params string[] names)
        {
            // The host's bodies at indices 0 and 1 are kept first because SetBodyPrefabs replaces
            // the whole list. The new bodies therefore follow them from index 2.
            var bodies = new[] { BodyCatalog.GetBodyPrefab(0), BodyCatalog.GetBodyPrefab((BodyIndex)1) }.ToList();
            var masters = new GameObject[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                GameObject body = new GameObject(names[i] + "Body");
                // The prefab is made inactive so its components do not start while it sits in the
                // scene as a template.
                body.SetActive(false);
                // The name token is the upper-cased name plus _BODY_NAME; for example, Lemurian
                // gives LEMURIAN_BODY_NAME.
                body.AddComponent<CharacterBody>().baseNameToken = names[i].ToUpperInvariant() + "_BODY_NAME";
                body.AddComponent<HealthComponent>();
                body.AddComponent<TeamComponent>();
                GameObject model = new GameObject("mdl" + names[i]);
                model.transform.SetParent(body.transform, false);
                model.AddComponent<SkinnedMeshRenderer>();
                // ModelLocator points at the child model object that carries the
                // SkinnedMeshRenderer.
                body.AddComponent<ModelLocator>().modelTransform = model.transform;
                bodies.Add(body);

                masters[i] = new GameObject(names[i] + "Master");
                masters[i].SetActive(false);
                masters[i].AddComponent<Inventory>();
                CharacterMaster master = masters[i].AddComponent<CharacterMaster>();
                master.bodyPrefab = body;
                master.teamIndex = TeamIndex.Monster;
                masters[i].AddComponent<BaseAI>();
            }

            BodyCatalog.SetBodyPrefabs(bodies.ToArray());
            // SetEntries replaces the master list, so the existing LemurianMaster is looked up and
            // kept first, with the new masters after it.
            MasterCatalog.SetEntries(masters.Prepend(MasterCatalog.FindMasterPrefab("LemurianMaster")).ToArray());
            return masters;
        }

        /// <summary>A monster the game's director places from a master prefab.</summary>
        private static CharacterMaster Summon(GameObject masterPrefab, Vector3 position) =>
            new MasterSummon { masterPrefab = masterPrefab, position = position, teamIndexOverride = TeamIndex.Monster }.Perform();

        /// <summary>
        /// Keeps monster-team members whose body exists and is alive, so dead bodies and masters
        /// without a body are left out.
        /// </summary>
        private static CharacterBody[] LivingMonsters() => TeamComponent.GetTeamMembers(TeamIndex.Monster)
            .Select(team => team.body)
            .Where(body => body && body.healthComponent.alive)
            .ToArray();

        /// <summary>A stage's teleporter with its boss group, whose director spawns the given boss master.</summary>
        private static TeleporterInteraction Teleporter(GameObject bossMaster)
        {
            GameObject teleporter = new GameObject("Teleporter");
            teleporter.AddComponent<BossGroup>();
            TeleporterInteraction interaction = teleporter.AddComponent<TeleporterInteraction>();
            // A null master, as the Obliterator test passes, gives a teleporter with no boss spawn
            // card.
            if (bossMaster)
            {
                interaction.bossSpawnCard = ScriptableObject.CreateInstance<CharacterSpawnCard>();
                interaction.bossSpawnCard.prefab = bossMaster;
            }

            return interaction;
        }

        /// <summary>A camera rig that a local player looks through, with its spectate controls.</summary>
        private static CameraRigController Rig(CharacterMaster player)
        {
            // The rig is linked both ways: it views through the player's network user, and that
            // user's local user points back to the rig.
            NetworkUser user = player.playerCharacterMasterController.networkUser;
            CameraRigController rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            rig.gameObject.AddComponent<CameraRigControllerSpectateControls>();
            rig.viewer = user;
            user.localUser.cameraRigController = rig;
            return rig;
        }
    }
}
