/*
 * Scales each vanilla artifact by the effect level the registry reports for it, with levels below
 * 2 leaving it at vanilla strength. Hooks installs one handler per artifact, and Unhooks removes
 * each one, puts the swarm count back to 2 and empties the Honor table. Most handlers call the
 * vanilla method first. They then repeat it, fire it again or scale its numbers by the level.
 * Sacrifice works differently: it sets shared state around the vanilla death handler so that the
 * roll hooks raise every chance rolled inside it. Honor multipliers are stored per body instance
 * and read back on each stats rebuild.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using RoR2;
using RoR2.Artifacts;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using On;

namespace GalvoLia
{
    // Scales the vanilla artifacts by their effect level. Counts, damage,
    // chance and timing scale linearly.
    internal static class VanillaArtifactDoubling
    {
        /// <summary>
        /// Blocks re-entry while Spite or Evolution repeat their vanilla call, so a nested entry
        /// adds no extra loops of its own.
        /// </summary>
        private static bool _reentry;
        /// <summary>
        /// Sacrifice level used by the roll hooks. It is non-zero only while a scaled Sacrifice
        /// death handler is running.
        /// </summary>
        private static int _sacrificeScale;
        /// <summary>
        /// Nesting count of scaled Sacrifice death handlers. Only the outermost one sets
        /// _sacrificeScale, and only its exit clears it.
        /// </summary>
        private static int _sacrificeDepth;
        /// <summary>
        /// Cached mountain shrine prefab. It stays null while loading fails, so the next call tries
        /// the load again.
        /// </summary>
        private static GameObject _mountainPrefab;
        // Honor's multiplier per amped elite body, applied after every stats rebuild.
        private static readonly Dictionary<int, float> HonorBonusByBodyId = new Dictionary<int, float>();

        /// <summary>
        /// Each subscription here has a matching removal in Unhooks. A handler added here without
        /// one would stay active after unhooking.
        /// </summary>
        public static void Hooks()
        {
            // Glass
            On.RoR2.CharacterBody.RecalculateStats += OnRecalculateStats;

            // Spite
            On.RoR2.Artifacts.BombArtifactManager.OnServerCharacterDeath += OnSpiteDeath;

            // Sacrifice
            On.RoR2.Artifacts.SacrificeArtifactManager.OnServerCharacterDeath += OnSacrificeDeath;
            On.RoR2.Util.CheckRoll_float_CharacterMaster += OnSacrificeChance;
            On.RoR2.Util.CheckRoll_float_float_CharacterMaster += OnSacrificeChanceLuck;

            // Vengeance
            On.RoR2.Artifacts.DoppelgangerInvasionManager.GetCurrentInvasionCycle += OnVengeanceCycle;

            // Weak Ass Knees, Friendly Fire
            On.RoR2.HealthComponent.TakeDamage += OnTakeDamage;

            // Evolution
            On.RoR2.Artifacts.MonsterTeamGainsItemsArtifactManager.GrantMonsterTeamItem += OnEvolutionGrant;

            // Enigma
            On.RoR2.Artifacts.EnigmaArtifactManager.TriggerEnigmaServer += OnEnigmaTrigger;

            // Swarms
            On.RoR2.Artifacts.SwarmsArtifactManager.OnSpawnCardOnSpawnedServerGlobal += OnSwarmsSpawned;

            // Soul
            GlobalEventManager.onCharacterDeathServer += OnSoulDeathExtraWisp;

            // Honor
            SpawnCard.onSpawnedServerGlobal += OnHonorEliteAmp;

            // Command
            On.RoR2.PickupPickerController.HandlePickupSelected += OnCommandSelected;

            // Delusion
            On.RoR2.PickupPickerController.OnDelusionPickupSelected += OnDelusionSelected;

            // Prestige (DLC)
            On.RoR2.TeleporterInteraction.AddShrineStack += OnMountainStack;
            SceneDirector.onPostPopulateSceneServer += OnScenePopulated;
        }

        /// <summary>
        /// Undoes Hooks handler for handler.
        /// </summary>
        public static void Unhooks()
        {
            On.RoR2.CharacterBody.RecalculateStats -= OnRecalculateStats;
            On.RoR2.Artifacts.BombArtifactManager.OnServerCharacterDeath -= OnSpiteDeath;
            On.RoR2.Artifacts.SacrificeArtifactManager.OnServerCharacterDeath -= OnSacrificeDeath;
            On.RoR2.Util.CheckRoll_float_CharacterMaster -= OnSacrificeChance;
            On.RoR2.Util.CheckRoll_float_float_CharacterMaster -= OnSacrificeChanceLuck;
            On.RoR2.Artifacts.DoppelgangerInvasionManager.GetCurrentInvasionCycle -= OnVengeanceCycle;
            On.RoR2.HealthComponent.TakeDamage -= OnTakeDamage;
            On.RoR2.Artifacts.MonsterTeamGainsItemsArtifactManager.GrantMonsterTeamItem -= OnEvolutionGrant;
            On.RoR2.Artifacts.EnigmaArtifactManager.TriggerEnigmaServer -= OnEnigmaTrigger;
            On.RoR2.Artifacts.SwarmsArtifactManager.OnSpawnCardOnSpawnedServerGlobal -= OnSwarmsSpawned;
            GlobalEventManager.onCharacterDeathServer -= OnSoulDeathExtraWisp;
            SpawnCard.onSpawnedServerGlobal -= OnHonorEliteAmp;
            On.RoR2.PickupPickerController.HandlePickupSelected -= OnCommandSelected;
            On.RoR2.PickupPickerController.OnDelusionPickupSelected -= OnDelusionSelected;
            On.RoR2.TeleporterInteraction.AddShrineStack -= OnMountainStack;
            SceneDirector.onPostPopulateSceneServer -= OnScenePopulated;
            // Restore the vanilla swarm count.
            SetSwarmsCount(2);
            // Drops every stored Honor multiplier, so bodies lose the bonus on their next stats
            // rebuild.
            HonorBonusByBodyId.Clear();
        }

        // Setting changes push straight through.
        public static void OnBonusChanged()
        {
            // Scale returns 1 for levels below 2, so the count falls back to the vanilla 2. Level
            // 3 gives 3 * 2 = 6 spawns.
            int swarms = Scale(RoR2Content.Artifacts.Swarms);
            SetSwarmsCount(swarms >= 2 ? swarms * 2 : 2);
            // Force every player body to recompute, otherwise a Glass level raised or lowered
            // only shows once a stats refresh happens (e.g. an item pickup).
            foreach (TeamComponent teammate in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                // Skips dead or destroyed team members that have no body.
                if (teammate && teammate.body)
                {
                    teammate.body.MarkAllStatsDirty();
                }
            }
        }

        /// <summary>
        /// True only for effect levels of 2 or more.
        /// </summary>
        private static bool IsDoubled(ArtifactDef def) => Scale(def) >= 2;

        /// <summary>
        /// Turns an artifact's effect level into a multiplier of at least 1. A missing def or any
        /// level of 1 or less gives 1.
        /// </summary>
        private static int Scale(ArtifactDef def)
        {
            if (!def)
            {
                return 1;
            }
            int level = ArtifactRegistry.GetEffectLevel(def);
            // Levels below 2 leave the artifact at its vanilla strength
            return level >= 2 ? level : 1;
        }

        // Glass.
        private static void OnRecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            // Stats are rebuilt from scratch, so the Honor multiplier must be applied again on
            // every call.
            orig(self);
            // orig runs first so the scaling applies to freshly computed stats.
            if (self && HonorBonusByBodyId.TryGetValue(self.GetInstanceID(), out float bonus))
            {
                self.maxHealth *= bonus;
                self.maxShield *= bonus;
                self.damage *= bonus;
            }
            // Only player bodies get Glass.
            if (!self || !IsDoubled(RoR2Content.Artifacts.Glass) || !self.teamComponent || self.teamComponent.teamIndex != TeamIndex.Player)
            {
                return;
            }
            // Level 3: damage ×3 and max health ÷3, so 300 max health becomes 100.
            int scale = Scale(RoR2Content.Artifacts.Glass);
            self.damage *= scale;
            self.maxHealth /= scale;
            self.maxShield /= scale;
            // Current health and shield are clamped to the lowered maxima. With 250 health and a
            // new max of 100, health drops to 100.
            if (self.healthComponent)
            {
                self.healthComponent.Networkhealth = Mathf.Min(self.healthComponent.health, self.maxHealth);
                self.healthComponent.Networkshield = Mathf.Min(self.healthComponent.shield, self.maxShield);
            }
        }

        // Spite.
        private static void OnSpiteDeath(On.RoR2.Artifacts.BombArtifactManager.orig_OnServerCharacterDeath orig, DamageReport damageReport)
        {
            // The vanilla death handling always runs once. The loop below adds scale − 1 more
            // runs.
            orig(damageReport);
            int scale = Scale(RoR2Content.Artifacts.Bomb);
            if (_reentry || scale < 2)
            {
                return;
            }
            _reentry = true;
            try
            {
                // Each extra call spawns another set of bombs
                for (int i = 1; i < scale; i++)
                {
                    orig(damageReport);
                }
            }
            finally
            {
                _reentry = false;
            }
        }

        // Sacrifice.
        private static void OnSacrificeDeath(On.RoR2.Artifacts.SacrificeArtifactManager.orig_OnServerCharacterDeath orig, DamageReport damageReport)
        {
            // Levels below 2 leave the depth at zero, so the roll hooks do not change any chance.
            int scale = Scale(RoR2Content.Artifacts.Sacrifice);
            bool scaling = scale >= 2;
            if (scaling)
            {
                if (_sacrificeDepth == 0)
                {
                    _sacrificeScale = scale;
                }
                _sacrificeDepth++;
            }
            try
            {
                // Every CheckRoll made inside this call, at any nesting depth, is raised by the
                // roll hooks.
                orig(damageReport);
            }
            finally
            {
                if (_sacrificeDepth > 0 && --_sacrificeDepth == 0)
                {
                    _sacrificeScale = 0;
                }
            }
        }

        /// <summary>
        /// A 5% roll at level 3 becomes 15%. Outside a Sacrifice death, the chance passes through
        /// unchanged.
        /// </summary>
        private static bool OnSacrificeChance(On.RoR2.Util.orig_CheckRoll_float_CharacterMaster orig, float percentChance, CharacterMaster master)
        {
            if (_sacrificeScale > 1)
            {
                percentChance *= _sacrificeScale;
            }
            return orig(percentChance, master);
        }

        /// <summary>
        /// Same scaling as the overload without luck. Luck is passed through untouched.
        /// </summary>
        private static bool OnSacrificeChanceLuck(On.RoR2.Util.orig_CheckRoll_float_float_CharacterMaster orig, float percentChance, float luck, CharacterMaster master)
        {
            if (_sacrificeScale > 1)
            {
                percentChance *= _sacrificeScale;
            }
            return orig(percentChance, luck, master);
        }

        // Vengeance.
        private static int OnVengeanceCycle(On.RoR2.Artifacts.DoppelgangerInvasionManager.orig_GetCurrentInvasionCycle orig, DoppelgangerInvasionManager self)
        {
            // Without a running Run there is no stopwatch, so vanilla timing is used.
            int scale = Scale(RoR2Content.Artifacts.ShadowClone);
            if (!IsDoubled(RoR2Content.Artifacts.ShadowClone) || !Run.instance)
            {
                // Level 3 makes each cycle 200 s long, so at 650 s the cycle index is floor(650 /
                // 200) = 3.
                return orig(self);
            }
            // 10 min per cycle becomes proportionally shorter
            return Mathf.FloorToInt(Run.instance.GetRunStopwatch() / (600f / scale));
        }

        // Weak Ass Knees, Friendly Fire.
        private static void OnTakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Rejected hits are passed on unchanged.
            if (damageInfo != null && !damageInfo.rejected)
            {
                // Falling damage is multiplied by the Weak Ass Knees level.
                if (IsDoubled(RoR2Content.Artifacts.WeakAssKnees) && (damageInfo.damageType.damageType & DamageType.FallDamage) != 0)
                {
                    damageInfo.damage *= Scale(RoR2Content.Artifacts.WeakAssKnees);
                }
                // The multiplier applies only when attacker and victim are on the same team and
                // are different bodies, so self-damage keeps its vanilla value.
                if (IsDoubled(RoR2Content.Artifacts.FriendlyFire) && damageInfo.attacker && self && self.body && self.body.teamComponent)
                {
                    CharacterBody attacker = damageInfo.attacker.GetComponent<CharacterBody>();
                    if (attacker && attacker.teamComponent && attacker.teamComponent.teamIndex == self.body.teamComponent.teamIndex && !ReferenceEquals(attacker, self.body))
                    {
                        damageInfo.damage *= Scale(RoR2Content.Artifacts.FriendlyFire);
                    }
                }
            }
            // Damage is adjusted before orig, so the vanilla code applies the scaled amount.
            orig(self, damageInfo);
        }

        // Evolution.
        private static void OnEvolutionGrant(On.RoR2.Artifacts.MonsterTeamGainsItemsArtifactManager.orig_GrantMonsterTeamItem orig)
        {
            // One vanilla grant always happens. The loop below adds scale − 1 more items for the
            // monster team.
            orig();
            int scale = Scale(RoR2Content.Artifacts.MonsterTeamGainsItems);
            if (_reentry || scale < 2)
            {
                return;
            }
            _reentry = true;
            try
            {
                // Each extra call grants the monster team another item
                for (int i = 1; i < scale; i++)
                {
                    orig();
                }
            }
            finally
            {
                _reentry = false;
            }
        }

        // Enigma.
        private static void OnEnigmaTrigger(On.RoR2.Artifacts.EnigmaArtifactManager.orig_TriggerEnigmaServer orig, EquipmentSlot equipmentSlot, EquipmentIndex equipmentIndex, ref EquipmentLocation location)
        {
            // The vanilla Enigma swap runs first.
            orig(equipmentSlot, equipmentIndex, ref location);
            if (!IsDoubled(RoR2Content.Artifacts.Enigma) || !equipmentSlot || !equipmentSlot.characterBody)
            {
                return;
            }
            Inventory inventory = equipmentSlot.characterBody.inventory;
            if (!inventory)
            {
                return;
            }
            // orig has already turned the slot's equipment into another one, so the equipment
            // that was used, handed in as equipmentIndex, is the one fired again. Any level of 2
            // or more adds exactly one extra activation.
            if (equipmentIndex == EquipmentIndex.None)
            {
                // Without a valid used equipment there is nothing to fire again.
                return;
            }
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
            if (def)
            {
                // Fires the used equipment's action from the same slot a second time.
                equipmentSlot.PerformEquipmentAction(def);
            }
        }

        // Swarms: the spawn count is a private static field of the vanilla
        // manager, set through reflection whenever the bonus changes and
        // restored when unhooked.
        private static readonly System.Reflection.FieldInfo SwarmsSpawnCountField =
            typeof(RoR2.Artifacts.SwarmsArtifactManager).GetField("swarmSpawnCount",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Forwards the spawn unchanged. Swarms scaling comes from the spawn count field.
        /// </summary>
        private static void OnSwarmsSpawned(On.RoR2.Artifacts.SwarmsArtifactManager.orig_OnSpawnCardOnSpawnedServerGlobal orig, SpawnCard.SpawnResult result)
        {
            orig(result);
        }

        // Soul: each enemy death spawns additional wisps.
        private static void OnSoulDeathExtraWisp(DamageReport report)
        {
            // Runs only on the server and only at a Soul level of 2 or more.
            if (!NetworkServer.active || !IsDoubled(RoR2Content.Artifacts.WispOnDeath) || report == null)
            {
                return;
            }
            // Only monster deaths with a live body and master spawn extra wisps.
            if (report.victimTeamIndex != TeamIndex.Monster || !report.victimBody || !report.victimMaster)
            {
                return;
            }
            CharacterMaster wispMaster = GlobalEventManager.CommonAssets.wispSoulMasterPrefabMasterComponent;
            // A dying soul wisp spawns no extra wisps, so wisps cannot chain into more wisps.
            if (!wispMaster || report.victimMaster.masterIndex == wispMaster.masterIndex)
            {
                return;
            }
            MasterSummon summon = new MasterSummon
            {
                masterPrefab = wispMaster.gameObject,
                position = report.victimBody.corePosition + Vector3.up,
                rotation = Quaternion.identity,
                summonerBodyObject = report.attackerBody ? report.attackerBody.gameObject : null,
                // The wisps fight for the monsters, whoever made the kill.
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true
            };
            // The vanilla wisp plus scale − 1 extra, so level 3 adds two summons at the victim's
            // core position.
            int scale = Scale(RoR2Content.Artifacts.WispOnDeath);
            for (int i = 1; i < scale; i++)
            {
                summon.Perform();
            }
        }

        // Prestige (DLC). Extra mountain shrine stacks per activation, and enough
        // mountain shrines placed near the teleporter to match the scale.
        private static void OnMountainStack(On.RoR2.TeleporterInteraction.orig_AddShrineStack orig, TeleporterInteraction self)
        {
            // orig runs scale times in total, so each activation adds scale stacks.
            orig(self);
            int scale = Scale(GetDlcArtifact("Prestige"));
            if (scale < 2)
            {
                return;
            }
            for (int i = 1; i < scale; i++)
            {
                orig(self);
            }
        }

        /// <summary>
        /// Tops the scene up to one mountain shrine per Prestige level, counting the shrines
        /// already placed.
        /// </summary>
        private static void OnScenePopulated(SceneDirector director)
        {
            int scale = Scale(GetDlcArtifact("Prestige"));
            if (!NetworkServer.active || scale < 2)
            {
                return;
            }
            ShrineBossBehavior[] existing = UnityEngine.Object.FindObjectsOfType<ShrineBossBehavior>();
            // Level 3 with one shrine already in the scene gives 2 to add.
            int missing = scale - (existing != null ? existing.Length : 0);
            if (missing <= 0)
            {
                return;
            }
            GameObject prefab = MountainPrefab();
            if (!prefab)
            {
                return;
            }
            // Placement centres on the teleporter, falls back to the director, and falls back to
            // the world origin last.
            Vector3 center = TeleporterInteraction.instance ? TeleporterInteraction.instance.transform.position : director ? director.transform.position : Vector3.zero;
            for (int i = 0; i < missing; i++)
            {
                // Shrines line up along x at offsets 14, 24, 34 and so on, each 6 units along z.
                Vector3 position = center + new Vector3(14f + i * 10f, 0f, 6f);
                // Casts down from 30 units above, over 80 units, to set the shrine on world
                // geometry. On a miss, the unsnapped position is kept.
                if (Physics.Raycast(position + Vector3.up * 30f, Vector3.down, out RaycastHit hit, 80f, LayerIndex.world.mask))
                {
                    position = hit.point;
                }
                GameObject instance = UnityEngine.Object.Instantiate<GameObject>(prefab, position, Quaternion.identity);
                // Spawned on the network so clients see the shrine.
                NetworkServer.Spawn(instance);
            }
        }

        private static GameObject MountainPrefab()
        {
            if (_mountainPrefab)
            {
                return _mountainPrefab;
            }
            try
            {
                // Loads synchronously by address, blocking until the asset is ready.
                _mountainPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ShrineBoss/ShrineBoss.prefab").WaitForCompletion();
            }
            catch
            {
                _mountainPrefab = null;
            }
            return _mountainPrefab;
        }

        // Command.
        private static void OnCommandSelected(On.RoR2.PickupPickerController.orig_HandlePickupSelected orig, PickupPickerController self, int choiceIndex)
        {
            // The choice is read before orig. Out-of-range indices leave it as none, which adds no
            // extra copies.
            PickupIndex chosen = PickupIndex.none;
            if (self && self.options != null && choiceIndex >= 0 && choiceIndex < self.options.Length)
            {
                chosen = self.options[choiceIndex].pickup.pickupIndex;
            }
            orig(self, choiceIndex);
            // Delusion and rebirth pickers are excluded.
            if (!IsDoubled(RoR2Content.Artifacts.Command) || self == null || self.isDelusionChoice || self.isRebirthChoice || chosen == PickupIndex.none)
            {
                return;
            }
            // Drops scale − 1 extra copies of the chosen pickup above the picker.
            int scale = Scale(RoR2Content.Artifacts.Command);
            for (int i = 1; i < scale; i++)
            {
                DropChosen(chosen, self.transform.position + Vector3.up);
            }
        }

        /// <summary>
        /// Creates a single droplet of the pickup, launched straight up at speed 15.
        /// </summary>
        private static void DropChosen(PickupIndex pickup, Vector3 position)
        {
            GenericPickupController.CreatePickupInfo info = new GenericPickupController.CreatePickupInfo
            {
                pickup = new UniquePickup(pickup),
                position = position
            };
            PickupDropletController.CreatePickupDroplet(info, position, Vector3.up * 15f);
        }

        // Delusion.
        private static void OnDelusionSelected(On.RoR2.PickupPickerController.orig_OnDelusionPickupSelected orig, PickupPickerController self, int pickupSelectedIndex)
        {
            // Without a DelusionChestController there is no pickup to duplicate.
            DelusionChestController chest = self ? self.GetComponent<DelusionChestController>() : null;
            // The pickup is read before orig resolves the chest, and correctness after orig has
            // recorded the selection. Only a correct guess is rewarded with extra copies.
            PickupIndex pickup = chest ? chest.DelusionPickupIndex : PickupIndex.none;
            orig(self, pickupSelectedIndex);
            bool correct = chest && chest.IsSelectedCorrectly();
            if (!correct || pickup == PickupIndex.none || !IsDoubled(GetDlcArtifact("Delusion")))
            {
                return;
            }
            if (!self)
            {
                return;
            }
            // Level 3 adds two copies on top of the vanilla reward.
            int scale = Scale(GetDlcArtifact("Delusion"));
            for (int i = 1; i < scale; i++)
            {
                DropChosen(pickup, self.transform.position + Vector3.up);
            }
        }

        // Artifacts outside RoR2Content are looked up by field name on any
        // nested Artifacts class of the game assembly.
        private static ArtifactDef GetDlcArtifact(string fieldName)
        {
            // Scans every type in the game assembly on each call and returns the first matching
            // field. A null result makes Scale return 1.
            foreach (Type type in typeof(RoR2Content).Assembly.GetTypes())
            {
                // Only types named Artifacts that are nested in another type are searched.
                if (type.Name != "Artifacts" || type.DeclaringType == null)
                {
                    continue;
                }
                FieldInfo field = type.GetField(fieldName, BindingFlags.Public | BindingFlags.Static);
                if (field != null && typeof(ArtifactDef).IsAssignableFrom(field.FieldType))
                {
                    return field.GetValue(null) as ArtifactDef;
                }
            }
            return null;
        }

        // Honor: spawned elites get more health, shield and damage.
        private static void OnHonorEliteAmp(SpawnCard.SpawnResult result)
        {
            // Only successful, server-side spawns are amped.
            if (!NetworkServer.active || !IsDoubled(RoR2Content.Artifacts.EliteOnly) || !result.success)
            {
                return;
            }
            // Spawns forced onto the player team are skipped.
            if (result.spawnRequest.teamIndexOverride == TeamIndex.Player)
            {
                return;
            }
            CharacterMaster master = result.spawnedInstance ? result.spawnedInstance.GetComponent<CharacterMaster>() : null;
            CharacterBody body = master ? master.GetBody() : null;
            if (!body || !body.isElite)
            {
                return;
            }
            // +25% per effect level, kept through every later stats rebuild.
            HonorBonusByBodyId[body.GetInstanceID()] = 1f + 0.5f * (Scale(RoR2Content.Artifacts.EliteOnly) / 2f);
            // Rebuilding now applies the multiplier through OnRecalculateStats right away.
            body.RecalculateStats();
            if (body.healthComponent)
            {
                // Health is set to full health or the new maximum, whichever is lower.
                body.healthComponent.Networkhealth = Mathf.Min(body.healthComponent.fullHealth, body.maxHealth);
            }
        }

        /// <summary>
        /// Writes the vanilla Swarms spawn count. A missing field or a failed write is ignored,
        /// leaving the count as it was.
        /// </summary>
        private static void SetSwarmsCount(int count)
        {
            try { SwarmsSpawnCountField?.SetValue(null, count); } catch { }
        }
    }
}
