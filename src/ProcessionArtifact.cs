/*
 * Records the stats of teleporter bosses as they spawn on the server, then brings back copies of
 * every recorded boss each time a later teleporter starts charging, and repeats the boss reward
 * drop. OnBossDirectorSpawned queues new bosses in Pending, and CaptureReadyBosses turns them into
 * BossRecords in Accumulated. OnBeginCharging spawns copies through SpawnCopy, which pins each
 * copy's stats in Frozen by netId, and OnRecalculateStats then overwrites the computed stats with
 * that record. FreezeMessage sends the same records to clients, so their recalculations match the
 * server. Pending and Joining only advance while FixedUpdateTick is being called, and all static
 * state is emptied by Clear on run start, run destroy and Unhooks.
 */
using System;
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
    internal static class ProcessionArtifact
    {
        /// <summary>
        /// Message type id used both when sending and when registering handlers, so server and
        /// clients must agree on it.
        /// </summary>
        private const short FreezeMessageId = 24146;
        /// <summary>
        /// With 1, a boss queued on frame 100 is first examined on frame 101, after its spawn has
        /// had a frame to settle.
        /// </summary>
        private const int CaptureDelayFrames = 1;
        /// <summary>
        /// Shared timeout for Pending and Joining; an entry queued on frame 100 is dropped once the
        /// frame count passes 190 without success.
        /// </summary>
        private const int GiveUpFrames = 90;

        /// <summary>
        /// Carries one frozen stat block keyed by a master's netId; master index, equipment and
        /// team are not sent because clients only use the stat override.
        /// </summary>
        private sealed class FreezeMessage : MessageBase
        {
            public NetworkInstanceId NetId;
            public float Level;
            public float MaxHealth;
            public float MaxShield;
            public float Damage;
            public float MoveSpeed;
            public float AttackSpeed;
            public float Armor;
            public float Regen;
            public float Crit;
            public float CritMultiplier;

            /// <summary>
            /// Copies only the stat fields; MasterIndex, Equipment and Team from the record are not
            /// carried.
            /// </summary>
            public static FreezeMessage From(NetworkInstanceId netId, BossRecord record)
            {
                return new FreezeMessage
                {
                    NetId = netId,
                    Level = record.Level,
                    MaxHealth = record.MaxHealth,
                    MaxShield = record.MaxShield,
                    Damage = record.Damage,
                    MoveSpeed = record.MoveSpeed,
                    AttackSpeed = record.AttackSpeed,
                    Armor = record.Armor,
                    Regen = record.Regen,
                    Crit = record.Crit,
                    CritMultiplier = record.CritMultiplier,
                };
            }

            /// <summary>
            /// The rebuilt record leaves MasterIndex, Equipment and Team at their defaults, which
            /// OnRecalculateStats never reads.
            /// </summary>
            public BossRecord ToRecord()
            {
                return new BossRecord
                {
                    Level = Level,
                    MaxHealth = MaxHealth,
                    MaxShield = MaxShield,
                    Damage = Damage,
                    MoveSpeed = MoveSpeed,
                    AttackSpeed = AttackSpeed,
                    Armor = Armor,
                    Regen = Regen,
                    Crit = Crit,
                    CritMultiplier = CritMultiplier,
                };
            }

            /// <summary>
            /// Writes NetId then ten floats; Deserialize must read them back in exactly this order.
            /// </summary>
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(NetId);
                writer.Write(Level);
                writer.Write(MaxHealth);
                writer.Write(MaxShield);
                writer.Write(Damage);
                writer.Write(MoveSpeed);
                writer.Write(AttackSpeed);
                writer.Write(Armor);
                writer.Write(Regen);
                writer.Write(Crit);
                writer.Write(CritMultiplier);
            }

            public override void Deserialize(NetworkReader reader)
            {
                NetId = reader.ReadNetworkId();
                Level = reader.ReadSingle();
                MaxHealth = reader.ReadSingle();
                MaxShield = reader.ReadSingle();
                Damage = reader.ReadSingle();
                MoveSpeed = reader.ReadSingle();
                AttackSpeed = reader.ReadSingle();
                Armor = reader.ReadSingle();
                Regen = reader.ReadSingle();
                Crit = reader.ReadSingle();
                CritMultiplier = reader.ReadSingle();
            }
        }

        /// <summary>
        /// Snapshot of one boss: master index, equipment and team are used to respawn it, and the
        /// stat values replace what RecalculateStats computes for its copies.
        /// </summary>
        private struct BossRecord
        {
            public MasterCatalog.MasterIndex MasterIndex;
            public EquipmentIndex Equipment;
            public TeamIndex Team;
            public float Level;
            public float MaxHealth;
            public float MaxShield;
            public float Damage;
            public float MoveSpeed;
            public float AttackSpeed;
            public float Armor;
            public float Regen;
            public float Crit;
            public float CritMultiplier;
        }

        /// <summary>
        /// Boss master seen by the boss director but not yet captured; Frame is the frame it was
        /// queued on.
        /// </summary>
        private struct PendingCapture
        {
            public CharacterMaster Master;
            public int Frame;
        }

        /// <summary>
        /// Spawned copy still waiting for the teleporter's combat squad to exist.
        /// </summary>
        private struct SquadJoin
        {
            public CharacterMaster Master;
            public int Frame;
        }

        /// <summary>
        /// Stays null until Bind runs, in which case OnDropRewards falls back to 2.
        /// </summary>
        private static ConfigEntry<int> _itemMultiplier;
        /// <summary>
        /// Captured bosses in capture order; nothing removes entries except Clear, so each later
        /// teleporter in a run spawns copies of all bosses seen so far.
        /// </summary>
        private static readonly List<BossRecord> Accumulated = new List<BossRecord>();
        /// <summary>
        /// Keeps one capture per master even if the spawn hook or the pending scan sees it again.
        /// </summary>
        private static readonly HashSet<NetworkInstanceId> Captured = new HashSet<NetworkInstanceId>();
        /// <summary>
        /// Stat overrides by master netId: on the server for spawned copies, on clients from
        /// FreezeMessage. A copy listed here is also never captured as a new boss.
        /// </summary>
        private static readonly Dictionary<NetworkInstanceId, BossRecord> Frozen = new Dictionary<NetworkInstanceId, BossRecord>();
        /// <summary>
        /// Masters whose health was already raised to the record's maximum once; later
        /// recalculations only clamp.
        /// </summary>
        private static readonly HashSet<NetworkInstanceId> FilledHealth = new HashSet<NetworkInstanceId>();
        private static readonly List<PendingCapture> Pending = new List<PendingCapture>();
        private static readonly List<SquadJoin> Joining = new List<SquadJoin>();
        /// <summary>
        /// Clear does not reset this, so handlers are registered at most once through
        /// RegisterHandlers; later clients are covered by OnStartClient.
        /// </summary>
        private static bool _handlersRegistered;
        /// <summary>
        /// Limits spawning to one wave per charge; reset on stage begin, teleporter finish and
        /// Clear.
        /// </summary>
        private static bool _spawnedThisCharge;
        /// <summary>
        /// True only while SpawnCopy runs MasterSummon.Perform, so TryGetFreeze can pin a copy
        /// before it has a netId.
        /// </summary>
        private static bool _applying;
        private static CharacterMaster _applyingMaster;
        private static BossRecord _applyingRecord;

        /// <summary>
        /// Item multiplier config, default 2, limited to the range 1 to 10.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _itemMultiplier = config.Bind(
                "Procession",
                "ItemMultiplier",
                2,
                new ConfigDescription(
                    "How many times the teleporter pays out its items. Doubled artifacts multiply this again.",
                    new AcceptableValueRange<int>(1, 10)));
        }

        /// <summary>
        /// Wraps _itemMultiplier, so Bind must have run first.
        /// </summary>
        public static void RegisterSettings()
        {
            var config = new IntSliderConfig
            {
                name = "Item multiplier",
                description = "How many times the teleporter pays out its items. Doubled artifacts multiply this again.",
                category = "Procession",
                min = 1,
                max = 10,
                formatString = "{0}x",
            };
            ModSettingsManager.AddOption(new IntSliderOption(_itemMultiplier, config));
        }

        /// <summary>
        /// Handlers are registered here and again at every run start; the flag makes the second
        /// call a no-op.
        /// </summary>
        public static void Hooks()
        {
            On.RoR2.TeleporterInteraction.OnBossDirectorSpawnedMonsterServer += OnBossDirectorSpawned;
            On.RoR2.BossGroup.DropRewards += OnDropRewards;
            On.RoR2.CharacterBody.RecalculateStats += OnRecalculateStats;
            On.RoR2.Run.OnUserAdded += OnUserAdded;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient += OnStartClient;
            TeleporterInteraction.onTeleporterBeginChargingGlobal += OnBeginCharging;
            TeleporterInteraction.onTeleporterFinishGlobal += OnTeleporterFinish;
            Stage.onServerStageBegin += OnServerStageBegin;
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            RegisterHandlers();
        }

        /// <summary>
        /// Clears all state, but network message handlers remain registered.
        /// </summary>
        public static void Unhooks()
        {
            On.RoR2.TeleporterInteraction.OnBossDirectorSpawnedMonsterServer -= OnBossDirectorSpawned;
            On.RoR2.BossGroup.DropRewards -= OnDropRewards;
            On.RoR2.CharacterBody.RecalculateStats -= OnRecalculateStats;
            On.RoR2.Run.OnUserAdded -= OnUserAdded;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient -= OnStartClient;
            TeleporterInteraction.onTeleporterBeginChargingGlobal -= OnBeginCharging;
            TeleporterInteraction.onTeleporterFinishGlobal -= OnTeleporterFinish;
            Stage.onServerStageBegin -= OnServerStageBegin;
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            Clear();
        }

        /// <summary>
        /// Capture runs before squad joining on each tick; the two queues are independent.
        /// </summary>
        public static void FixedUpdateTick()
        {
            CaptureReadyBosses();
            JoinPendingSquads();
        }

        private static void OnRunStart(Run run)
        {
            Clear();
            RegisterHandlers();
        }

        private static void OnRunDestroy(Run run)
        {
            Clear();
        }

        private static void OnServerStageBegin(Stage stage)
        {
            _spawnedThisCharge = false;
        }

        private static void OnTeleporterFinish(TeleporterInteraction teleporter)
        {
            _spawnedThisCharge = false;
        }

        private static void Clear()
        {
            Accumulated.Clear();
            Captured.Clear();
            Frozen.Clear();
            FilledHealth.Clear();
            Pending.Clear();
            Joining.Clear();
            _spawnedThisCharge = false;
            _applying = false;
            _applyingMaster = null;
        }

        /// <summary>
        /// The original runs first so the boss exists; capture is deferred because body and netId
        /// may not be ready yet.
        /// </summary>
        private static void OnBossDirectorSpawned(On.RoR2.TeleporterInteraction.orig_OnBossDirectorSpawnedMonsterServer orig, TeleporterInteraction self, GameObject masterObject)
        {
            orig(self, masterObject);

            if (!NetworkServer.active || ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Procession) <= 0)
                return;

            CharacterMaster master = masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
            if (!master)
                return;

            NetworkInstanceId netId = master.netId;
            // Frozen and Captured are only consulted when the netId is set; with an empty netId
            // only the Pending check prevents a duplicate entry.
            if (!netId.IsEmpty() && (Frozen.ContainsKey(netId) || Captured.Contains(netId)) || IsPending(master))
                return;

            Pending.Add(new PendingCapture { Master = master, Frame = Time.frameCount });
        }

        private static bool IsPending(CharacterMaster master)
        {
            for (int i = 0; i < Pending.Count; i++)
            {
                if (Pending[i].Master == master)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries; destroyed masters are dropped, and
        /// masters without a body or netId wait up to GiveUpFrames.
        /// </summary>
        private static void CaptureReadyBosses()
        {
            if (!NetworkServer.active || Pending.Count == 0)
                return;

            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                PendingCapture item = Pending[i];
                if (!item.Master)
                {
                    Pending.RemoveAt(i);
                    continue;
                }

                // Item queued on frame 100 with a delay of 1 is skipped on frame 100 and examined
                // from frame 101.
                if (Time.frameCount < item.Frame + CaptureDelayFrames)
                    continue;

                CharacterBody body = item.Master.GetBody();
                NetworkInstanceId netId = item.Master.netId;
                if (!body || netId.IsEmpty())
                {
                    if (Time.frameCount > item.Frame + GiveUpFrames)
                        Pending.RemoveAt(i);
                    continue;
                }

                Pending.RemoveAt(i);
                // Checked again because the master may have been queued with an empty netId and
                // been frozen or captured since.
                if (Frozen.ContainsKey(netId) || Captured.Contains(netId))
                    continue;

                Accumulated.Add(Capture(item.Master, body));
                Captured.Add(netId);
            }
        }

        /// <summary>
        /// Reads the body's already-computed stats, so the record holds final values with items and
        /// level applied; Equipment is None when the master has no inventory.
        /// </summary>
        private static BossRecord Capture(CharacterMaster master, CharacterBody body)
        {
            return new BossRecord
            {
                MasterIndex = master.masterIndex,
                Equipment = master.inventory ? master.inventory.currentEquipmentIndex : EquipmentIndex.None,
                Team = master.teamIndex,
                Level = body.level,
                MaxHealth = body.maxHealth,
                MaxShield = body.maxShield,
                Damage = body.damage,
                MoveSpeed = body.moveSpeed,
                AttackSpeed = body.attackSpeed,
                Armor = body.armor,
                Regen = body.regen,
                Crit = body.crit,
                CritMultiplier = body.critMultiplier,
            };
        }

        /// <summary>
        /// Spawns effectLevel copies of each record once per charge; three records at effect level
        /// 2 give up to six copies. Only successful spawns are counted for the chat line.
        /// </summary>
        private static void OnBeginCharging(TeleporterInteraction teleporter)
        {
            if (!NetworkServer.active || _spawnedThisCharge || !teleporter)
                return;

            int effectLevel = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Procession);
            if (effectLevel <= 0)
                return;

            _spawnedThisCharge = true;

            int bossCount = Accumulated.Count;
            int spawned = 0;
            for (int i = 0; i < bossCount; i++)
            {
                for (int copy = 0; copy < effectLevel; copy++)
                {
                    if (SpawnCopy(teleporter, Accumulated[i]))
                        spawned++;
                }
            }

            if (spawned > 0)
            {
                // Chooses singular or plural wording: one spawn gives "1 previous boss joins",
                // five give "5 previous bosses join".
                string what = spawned == 1 ? "1 previous boss joins" : spawned + " previous bosses join";
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = "<color=#eb9447>Artifact of Procession</color>: " + what + " the teleporter.",
                });
            }
        }

        /// <summary>
        /// Spawns one copy near the teleporter with the record's team and equipment, pins its stats
        /// locally and on clients, and adds it to the boss squad; returns false when the prefab is
        /// missing or the summon fails.
        /// </summary>
        private static bool SpawnCopy(TeleporterInteraction teleporter, BossRecord record)
        {
            GameObject masterPrefab = MasterCatalog.GetMasterPrefab(record.MasterIndex);
            if (!masterPrefab)
                return false;

            // Random point on a ring 6 to 14 units from the teleporter, at the teleporter's
            // height.
            float angle = UnityEngine.Random.Range(0f, (float)Math.PI * 2f);
            float distance = UnityEngine.Random.Range(6f, 14f);
            Vector3 position = teleporter.transform.position + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);

            CharacterMaster spawned;
            // Set before Perform so stat recalculations during the spawn already use the record;
            // the finally block resets all of them even if Perform throws.
            _applying = true;
            _applyingMaster = null;
            _applyingRecord = record;
            IndefiniteArtifact.IsSpawningReplacement = true;
            try
            {
                var request = new MasterSummon
                {
                    masterPrefab = masterPrefab,
                    position = position,
                    rotation = Quaternion.identity,
                    teamIndexOverride = record.Team,
                    ignoreTeamMemberLimit = true,
                    inventoryToCopy = null,
                    preSpawnSetupCallback = delegate(CharacterMaster master)
                    {
                        _applyingMaster = master;
                        // Stay pinned from spawn through the health fill and equipment: RoR2 can
                        // recalculate the copy between SpawnMaster and the end of Perform().
                        Remember(master, record);
                        if (master && master.inventory && record.Equipment != EquipmentIndex.None)
                            master.inventory.SetEquipmentIndex(record.Equipment);
                    },
                };

                // Perform yields null when the summon fails, which the check below turns into
                // false.
                spawned = request.Perform();
            }
            finally
            {
                _applying = false;
                _applyingMaster = null;
                IndefiniteArtifact.IsSpawningReplacement = false;
            }

            if (!spawned)
                return false;

            // Stored again after Perform because the netId may still have been empty inside the
            // pre-spawn callback, where Remember skips it.
            Remember(spawned, record);

            // Pin clients before this body can run a stat recalc.
            SendFreeze(spawned.netId, record, null);

            CharacterBody body = spawned.GetBody();
            if (body)
            {
                // With the copy now in Frozen, this recalculation applies the record and, on first
                // pass, fills health to the recorded maximum before the body is moved to the
                // chosen point.
                body.RecalculateStats();
                TeleportHelper.TeleportBody(body, position, false);
            }

            // If the teleporter has no combat squad yet, JoinPendingSquads retries each tick until
            // GiveUpFrames passes.
            if (!TryJoinSquad(spawned))
                Joining.Add(new SquadJoin { Master = spawned, Frame = Time.frameCount });
            return true;
        }

        /// <summary>
        /// Skips masters without a netId; an existing entry for the same netId is overwritten.
        /// </summary>
        private static void Remember(CharacterMaster master, BossRecord record)
        {
            if (!master)
                return;

            NetworkInstanceId netId = master.netId;
            if (netId.IsEmpty())
                return;

            Frozen[netId] = record;
        }

        /// <summary>
        /// Adds the copy to the current teleporter's boss group squad; returns false on clients,
        /// without a teleporter, or without a squad.
        /// </summary>
        private static bool TryJoinSquad(CharacterMaster master)
        {
            if (!NetworkServer.active || !master)
                return false;

            TeleporterInteraction tp = TeleporterInteraction.instance;
            CombatSquad squad = tp && tp.bossGroup ? tp.bossGroup.combatSquad : null;
            if (squad == null)
                return false;

            squad.AddMember(master);
            return true;
        }

        private static void JoinPendingSquads()
        {
            if (!NetworkServer.active || Joining.Count == 0)
                return;

            for (int i = Joining.Count - 1; i >= 0; i--)
            {
                SquadJoin item = Joining[i];
                // Removed when the master is gone, when joining succeeds, or once the frame count
                // passes Frame plus GiveUpFrames.
                if (!(item.Master && !TryJoinSquad(item.Master)) || Time.frameCount > item.Frame + GiveUpFrames)
                    Joining.RemoveAt(i);
            }
        }

        /// <summary>
        /// Only the current teleporter's boss group is affected; any other group, inactive artifact
        /// or client call runs the original once.
        /// </summary>
        private static void OnDropRewards(On.RoR2.BossGroup.orig_DropRewards orig, BossGroup self)
        {
            int effectLevel = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Procession);
            TeleporterInteraction tp = TeleporterInteraction.instance;
            if (effectLevel <= 0 || !NetworkServer.active || !tp || tp.bossGroup != self)
            {
                orig(self);
                return;
            }

            int multiplier = _itemMultiplier != null ? _itemMultiplier.Value : 2;
            // Multiplier 2 at effect level 2 calls the original drop four times; Max keeps at
            // least one call per effect level.
            int repeats = Mathf.Max(1, multiplier) * effectLevel;
            for (int i = 0; i < repeats; i++)
                orig(self);
        }

        /// <summary>
        /// Runs the normal calculation, then replaces the stats of any master with a frozen record.
        /// On the server the first recalculation per netId fills health and shield to the record,
        /// and later ones only clamp them down to the new maximums.
        /// </summary>
        private static void OnRecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            orig(self);

            if (!self || !self.master)
                return;

            BossRecord record;
            if (!TryGetFreeze(self.master, out record))
                return;

            self.level = record.Level;
            self.maxHealth = record.MaxHealth;
            self.maxShield = record.MaxShield;
            self.damage = record.Damage;
            self.moveSpeed = record.MoveSpeed;
            self.attackSpeed = record.AttackSpeed;
            self.armor = record.Armor;
            self.regen = record.Regen;
            self.crit = record.Crit;
            self.critMultiplier = record.CritMultiplier;

            HealthComponent health = self.healthComponent;
            if (!NetworkServer.active || !health)
                return;

            NetworkInstanceId netId = self.master.netId;
            if (netId.IsEmpty())
                return;

            // Add returns true only the first time for a netId, which is what separates the
            // one-time fill from the clamp.
            if (FilledHealth.Add(netId))
            {
                // The Network setters are used so the health change reaches clients.
                health.Networkhealth = record.MaxHealth;
                health.Networkshield = record.MaxShield;
            }
            else
            {
                if (health.health > self.maxHealth)
                    health.Networkhealth = self.maxHealth;
                if (health.shield > self.maxShield)
                    health.Networkshield = self.maxShield;
            }
        }

        /// <summary>
        /// Looks up Frozen by netId first, then falls back to the record of the copy currently
        /// being spawned by SpawnCopy.
        /// </summary>
        private static bool TryGetFreeze(CharacterMaster master, out BossRecord record)
        {
            NetworkInstanceId netId = master.netId;
            if (!netId.IsEmpty() && Frozen.TryGetValue(netId, out record))
                return true;

            // The synthetic boss has no netId during its first recalcs; hold its stats until
            // it has one so its spawn health bar uses the captured max.
            if (_applying && _applyingMaster == master)
            {
                record = _applyingRecord;
                return true;
            }

            record = default(BossRecord);
            return false;
        }

        /// <summary>
        /// Registers the server handler and one on every client that already exists; clients
        /// started later get theirs in OnStartClient.
        /// </summary>
        private static void RegisterHandlers()
        {
            if (_handlersRegistered)
                return;

            NetworkServer.RegisterHandler(FreezeMessageId, OnFreezeMessage);
            if (NetworkClient.allClients != null)
            {
                foreach (NetworkClient client in NetworkClient.allClients)
                    client.RegisterHandler(FreezeMessageId, OnFreezeMessage);
            }

            _handlersRegistered = true;
        }

        /// <summary>
        /// Registers the freeze handler on each client as it starts.
        /// </summary>
        private static void OnStartClient(On.RoR2.Networking.NetworkManagerSystem.orig_OnStartClient orig, RoR2.Networking.NetworkManagerSystem self, NetworkClient client)
        {
            orig(self, client);
            if (client != null)
                client.RegisterHandler(FreezeMessageId, OnFreezeMessage);
        }

        /// <summary>
        /// Sends every frozen record to a newly added user's connection, so copies spawned before
        /// they joined show the same stats.
        /// </summary>
        private static void OnUserAdded(On.RoR2.Run.orig_OnUserAdded orig, Run self, NetworkUser user)
        {
            orig(self, user);

            if (!NetworkServer.active || !user || user.connectionToClient == null)
                return;

            foreach (KeyValuePair<NetworkInstanceId, BossRecord> pair in Frozen)
                SendFreeze(pair.Key, pair.Value, user.connectionToClient.connectionId);
        }

        /// <summary>
        /// Ignored on the server; on clients stores the record and recalculates the body if it
        /// already exists, otherwise the entry waits in Frozen for the body's first recalculation.
        /// </summary>
        private static void OnFreezeMessage(NetworkMessage message)
        {
            if (message == null || NetworkServer.active)
                return;

            FreezeMessage data = message.ReadMessage<FreezeMessage>();
            if (data.NetId.IsEmpty())
                return;

            Frozen[data.NetId] = data.ToRecord();
            GameObject local = NetworkClient.active ? ClientScene.FindLocalObject(data.NetId) : null;
            CharacterMaster master = local ? local.GetComponent<CharacterMaster>() : null;
            CharacterBody body = master ? master.GetBody() : null;
            if (body)
                body.RecalculateStats();
        }

        /// <summary>
        /// A null connection id broadcasts to all clients, a value sends only to that connection;
        /// nothing is sent off the server or for an empty netId.
        /// </summary>
        private static void SendFreeze(NetworkInstanceId netId, BossRecord record, int? connectionId)
        {
            if (!NetworkServer.active || netId.IsEmpty())
                return;

            var data = FreezeMessage.From(netId, record);
            if (connectionId.HasValue)
                NetworkServer.SendToClient(connectionId.Value, FreezeMessageId, data);
            else
                NetworkServer.SendToAll(FreezeMessageId, data);
        }
    }
}
