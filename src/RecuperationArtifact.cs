/*
 * Builds a run-wide bank of stat bonuses for enemies. The bank grows each time a player, or
 * something owned by a player, kills an enemy while the Recuperation artifact's effect level is
 * above zero. For each kill the server rolls one random upgrade, scaled by the victim's rank, the
 * effect level and the configured percent. It then marks living enemies' stats dirty and
 * broadcasts the whole bank to clients. Every enemy body adds the core values during
 * RecalculateStats, and other code reads the on-hit values and flat reduction through TryGetOnHits
 * and TryGetFlatReduction. The bank is zeroed at run start, run destroy, game over and unhook, and
 * it is resent after each clear on the server.
 */
using System;
using System.Collections.ObjectModel;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia
{
    internal static class RecuperationArtifact
    {
        /// <summary>
        /// Message id shared by the server handler, every client handler and both send paths in
        /// SendBank; every side must use the same value or clients never receive updates.
        /// </summary>
        private const short BankMessageId = 0x5E5F;

        /// <summary>
        /// Upgrade kinds a kill can roll; OnHit is a marker in CoreStats that redirects to a second
        /// roll over OnHitStats, so it never reaches the switch in ApplyRandomUpgrade.
        /// </summary>
        private enum StatKind
        {
            Health,
            Shield,
            Damage,
            MoveSpeed,
            AttackSpeed,
            CritChance,
            CritDamage,
            Armor,
            Regen,
            Bleed,
            Collapse,
            Atg,
            PlasmaShrimp,
            Ukulele,
            Polylute,
            StickyBomb,
            ChargedPerforator,
            MeatHook,
            Chronobauble,
            Tentabauble,
            LeechingSeed,
            CritHeal,
            Explosion,
            Stun,
            FlatReduction,
            OnHit
        }

        /// <summary>
        /// First roll table with eleven equally likely entries, so each core stat has a 1 in 11
        /// chance per kill; the final OnHit entry hands off to OnHitStats.
        /// </summary>
        private static readonly StatKind[] CoreStats =
        {
            StatKind.Health,
            StatKind.Shield,
            StatKind.Damage,
            StatKind.MoveSpeed,
            StatKind.AttackSpeed,
            StatKind.CritChance,
            StatKind.CritDamage,
            StatKind.Armor,
            StatKind.Regen,
            StatKind.FlatReduction,
            StatKind.OnHit
        };

        /// <summary>
        /// Second roll table, reached only through OnHit; with fifteen entries, each on-hit stat
        /// has a 1 in 11 times 1 in 15, that is 1 in 165, chance per kill.
        /// </summary>
        private static readonly StatKind[] OnHitStats =
        {
            StatKind.Bleed,
            StatKind.Collapse,
            StatKind.Atg,
            StatKind.PlasmaShrimp,
            StatKind.Ukulele,
            StatKind.Polylute,
            StatKind.StickyBomb,
            StatKind.ChargedPerforator,
            StatKind.MeatHook,
            StatKind.Chronobauble,
            StatKind.Tentabauble,
            StatKind.LeechingSeed,
            StatKind.CritHeal,
            StatKind.Explosion,
            StatKind.Stun
        };

        /// <summary>
        /// Percent value read at every upgrade roll; it is null until Bind runs, and in that case
        /// rolls use 100.
        /// </summary>
        private static ConfigEntry<float> _statPercent;
        /// <summary>
        /// Single shared bank for the whole process: on the server it accumulates kills, and on a
        /// client it is overwritten by each received BankMessage.
        /// </summary>
        private static readonly StatBank Bank = new StatBank();
        /// <summary>
        /// Guards RegisterHandlers so the server handler and the existing client handlers are
        /// registered once per process, even if Hooks runs again.
        /// </summary>
        private static bool _handlersRegistered;

        /// <summary>
        /// Must run before RegisterSettings, which wraps the entry created here; the default is
        /// 100, and the config limits the value to 0 through 1000.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _statPercent = config.Bind(
                "Recuperation",
                "StatPercent",
                100f,
                new ConfigDescription("Percent of Recuperation's stat gains. 100% is half of Amalgamation's base gains.", new AcceptableValueRange<float>(0f, 1000f)));
        }

        /// <summary>
        /// Exposes the same entry as a slider in 5 percent steps over the config's 0 to 1000 range.
        /// </summary>
        public static void RegisterSettings()
        {
            ModSettingsManager.AddOption(new StepSliderOption(_statPercent, new StepSliderConfig
            {
                min = 0f,
                max = 1000f,
                increment = 5f,
                FormatString = "{0:0}%",
                name = "Stat gain",
                description = "Percent of Recuperation's stat gains. 100% is half of Amalgamation's base gains.",
                category = "Recuperation"
            }));
        }

        /// <summary>
        /// Wires server kill tracking, the stat hook on every body, late-join and client-start
        /// sync, and the three run lifecycle resets, then registers the network handlers.
        /// </summary>
        public static void Hooks()
        {
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeathServer;
            On.RoR2.CharacterBody.RecalculateStats += OnRecalculateStats;
            On.RoR2.Run.OnUserAdded += OnUserAdded;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient += OnStartClient;
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            Run.onServerGameOver += OnServerGameOver;
            RegisterHandlers();
        }

        /// <summary>
        /// Detaches what Hooks attached; zeroing the bank here also resends it when this instance
        /// is the server.
        /// </summary>
        public static void Unhooks()
        {
            GlobalEventManager.onCharacterDeathServer -= OnCharacterDeathServer;
            On.RoR2.CharacterBody.RecalculateStats -= OnRecalculateStats;
            On.RoR2.Run.OnUserAdded -= OnUserAdded;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient -= OnStartClient;
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            Run.onServerGameOver -= OnServerGameOver;
            ClearBank();
        }

        /// <summary>
        /// True when the Recuperation effect level is above zero; level 1 enables the artifact, and
        /// higher levels also multiply kill weight in OnCharacterDeathServer.
        /// </summary>
        private static bool Active => ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Recuperation) > 0;

        private static void OnRunStart(Run run)
        {
            ClearBank();
        }

        private static void OnRunDestroy(Run run)
        {
            ClearBank();
        }

        private static void OnServerGameOver(Run run, GameEndingDef ending)
        {
            ClearBank();
        }

        /// <summary>
        /// Zeroes all 25 bank fields; on the server it then broadcasts the zeroed bank so clients
        /// drop their copies too, while a client clears only locally.
        /// </summary>
        private static void ClearBank()
        {
            Bank.Health = 0f;
            Bank.Shield = 0f;
            Bank.Damage = 0f;
            Bank.MoveSpeed = 0f;
            Bank.AttackSpeed = 0f;
            Bank.CritChance = 0f;
            Bank.CritDamage = 0f;
            Bank.Armor = 0f;
            Bank.Regen = 0f;
            Bank.Bleed = 0f;
            Bank.Collapse = 0f;
            Bank.Atg = 0f;
            Bank.PlasmaShrimp = 0f;
            Bank.Ukulele = 0f;
            Bank.Polylute = 0f;
            Bank.StickyBomb = 0f;
            Bank.ChargedPerforator = 0f;
            Bank.MeatHook = 0f;
            Bank.Chronobauble = 0f;
            Bank.Tentabauble = 0f;
            Bank.LeechingSeed = 0f;
            Bank.CritHeal = 0f;
            Bank.Explosion = 0f;
            Bank.Stun = 0f;
            Bank.FlatReduction = 0f;
            if (NetworkServer.active)
            {
                SendBank();
            }
        }

        /// <summary>
        /// Runs only on the server; clients learn of kills through SendBank rather than rolling
        /// themselves, which keeps every peer's bank the same.
        /// </summary>
        private static void OnCharacterDeathServer(DamageReport report)
        {
            if (!NetworkServer.active || !Active || report?.victimBody == null)
            {
                return;
            }

            if (!IsEnemy(report.victimBody))
            {
                return;
            }

            if (!IsPlayerKill(report))
            {
                return;
            }

            // Example: an elite boss gives 10, and at effect level 3 this becomes 30; with
            // StatPercent 100, a Health roll then adds 3.5 × 30 = 105 max health. Level 1 leaves
            // the weight unchanged.
            float weight = GetEnemyWeight(report.victimBody);
            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Recuperation);
            if (level >= 2)
            {
                weight *= level;
            }
            ApplyRandomUpgrade(weight);
            // Existing enemies must recalculate now, or the new bonus would reach them only on
            // their next natural stat refresh.
            RefreshLivingEnemies();
            // Sends the full bank rather than a delta, so a missed message is corrected by the
            // next one.
            SendBank();
        }

        /// <summary>
        /// Rolls one stat uniformly from CoreStats and adds that stat's base gain times the scaled
        /// weight; each call changes exactly one bank field.
        /// </summary>
        private static void ApplyRandomUpgrade(float weight)
        {
            StatKind stat = CoreStats[UnityEngine.Random.Range(0, CoreStats.Length)];
            // Negative config values are floored to 0, so StatPercent 0 makes every roll add
            // nothing, while 200 doubles every gain.
            weight *= Mathf.Max(0f, _statPercent?.Value ?? 100f) / 100f;
            if (stat == StatKind.OnHit)
            {
                stat = OnHitStats[UnityEngine.Random.Range(0, OnHitStats.Length)];
            }

            switch (stat)
            {
                // Each case adds its base gain times the weight; for example, a weight-3 elite
                // kill that rolls Armor adds 0.625 × 3 = 1.875 armor.
                case StatKind.Health:
                    Bank.Health += 3.5f * weight;
                    break;
                case StatKind.Shield:
                    Bank.Shield += 1.5f * weight;
                    break;
                case StatKind.Damage:
                    Bank.Damage += 0.15f * weight;
                    break;
                case StatKind.MoveSpeed:
                    Bank.MoveSpeed += 0.0125f * weight;
                    break;
                case StatKind.AttackSpeed:
                    Bank.AttackSpeed += 0.01f * weight;
                    break;
                case StatKind.CritChance:
                    Bank.CritChance += 0.075f * weight;
                    break;
                case StatKind.CritDamage:
                    Bank.CritDamage += 0.015f * weight;
                    break;
                case StatKind.Armor:
                    Bank.Armor += 0.625f * weight;
                    break;
                case StatKind.Regen:
                    Bank.Regen += 0.125f * weight;
                    break;
                case StatKind.Bleed:
                    Bank.Bleed += 0.25f * weight;
                    break;
                case StatKind.Collapse:
                    Bank.Collapse += 0.05f * weight;
                    break;
                case StatKind.Atg:
                    Bank.Atg += 0.1f * weight;
                    break;
                case StatKind.PlasmaShrimp:
                    Bank.PlasmaShrimp += 0.5f * weight;
                    break;
                case StatKind.Ukulele:
                    Bank.Ukulele += 1f * weight;
                    break;
                case StatKind.Polylute:
                    Bank.Polylute += 0.5f * weight;
                    break;
                case StatKind.StickyBomb:
                    Bank.StickyBomb += 0.25f * weight;
                    break;
                case StatKind.ChargedPerforator:
                    Bank.ChargedPerforator += 0.5f * weight;
                    break;
                case StatKind.MeatHook:
                    Bank.MeatHook += 0.375f * weight;
                    break;
                case StatKind.Chronobauble:
                    Bank.Chronobauble += 2.5f * weight;
                    break;
                case StatKind.Tentabauble:
                    Bank.Tentabauble += 0.25f * weight;
                    break;
                case StatKind.LeechingSeed:
                    Bank.LeechingSeed += 1f * weight;
                    break;
                case StatKind.CritHeal:
                    Bank.CritHeal += 0.4f * weight;
                    break;
                case StatKind.Explosion:
                    Bank.Explosion += 0.5f * weight;
                    break;
                case StatKind.Stun:
                    Bank.Stun += 0.25f * weight;
                    break;
                case StatKind.FlatReduction:
                    Bank.FlatReduction += 0.25f * weight;
                    break;
            }
        }

        /// <summary>
        /// Packs the fifteen on-hit bank values into a profile for enemy bodies. It returns false
        /// with a default profile when the artifact is inactive, the body is not an enemy, or every
        /// on-hit value is zero, so callers can skip on-hit work. Bleed is also applied as
        /// bleedChance in OnRecalculateStats.
        /// </summary>
        internal static bool TryGetOnHits(CharacterBody body, out AmalgamationOnHit.OnHitProfile profile)
        {
            profile = default;
            if (!Active || !IsEnemy(body) || !HasOnHits())
            {
                return false;
            }

            profile = new AmalgamationOnHit.OnHitProfile
            {
                Collapse = Bank.Collapse,
                Atg = Bank.Atg,
                PlasmaShrimp = Bank.PlasmaShrimp,
                Ukulele = Bank.Ukulele,
                Polylute = Bank.Polylute,
                StickyBomb = Bank.StickyBomb,
                ChargedPerforator = Bank.ChargedPerforator,
                MeatHook = Bank.MeatHook,
                Chronobauble = Bank.Chronobauble,
                Tentabauble = Bank.Tentabauble,
                LeechingSeed = Bank.LeechingSeed,
                Bleed = Bank.Bleed,
                CritHeal = Bank.CritHeal,
                Explosion = Bank.Explosion,
                Stun = Bank.Stun
            };
            return true;
        }

        /// <summary>
        /// Uses the same gating as TryGetOnHits for the single FlatReduction value; it outputs 0
        /// and false until a positive amount has been banked.
        /// </summary>
        internal static bool TryGetFlatReduction(CharacterBody body, out float reduction)
        {
            reduction = 0f;
            if (!Active || !IsEnemy(body) || Bank.FlatReduction <= 0f)
            {
                return false;
            }

            reduction = Bank.FlatReduction;
            return true;
        }

        /// <summary>
        /// True if any of the fifteen on-hit fields is positive, matching the fields copied into
        /// the profile in TryGetOnHits.
        /// </summary>
        private static bool HasOnHits()
        {
            return Bank.Collapse > 0f
                || Bank.Atg > 0f
                || Bank.PlasmaShrimp > 0f
                || Bank.Ukulele > 0f
                || Bank.Polylute > 0f
                || Bank.StickyBomb > 0f
                || Bank.ChargedPerforator > 0f
                || Bank.MeatHook > 0f
                || Bank.Chronobauble > 0f
                || Bank.Tentabauble > 0f
                || Bank.LeechingSeed > 0f
                || Bank.Bleed > 0f
                || Bank.CritHeal > 0f
                || Bank.Explosion > 0f
                || Bank.Stun > 0f;
        }

        /// <summary>
        /// Weights by rank, and the strongest rule wins: normal 1, elite 3, champion at least 5,
        /// boss at least 8, and elite boss exactly 10. Example: an elite champion that is not a
        /// boss gets max(3, 5) = 5.
        /// </summary>
        private static float GetEnemyWeight(CharacterBody victim)
        {
            float weight = 1f;
            if (victim.isElite)
            {
                weight = 3f;
            }

            if (victim.isChampion)
            {
                weight = Mathf.Max(weight, 5f);
            }

            if (victim.isBoss)
            {
                weight = Mathf.Max(weight, 8f);
            }

            if (victim.isBoss && victim.isElite)
            {
                weight = 10f;
            }

            return weight;
        }

        /// <summary>
        /// Runs the game's own calculation first and then adds banked values on top, so the bonuses
        /// are flat additions applied after all item and buff math each time the body recalculates.
        /// </summary>
        private static void OnRecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            orig(self);
            if (!Active || !self || !IsEnemy(self))
            {
                return;
            }

            // Skips the additions when the ten fields applied below are all zero, as they are
            // right after ClearBank.
            if (Bank.Health == 0f
                && Bank.Shield == 0f
                && Bank.Damage == 0f
                && Bank.MoveSpeed == 0f
                && Bank.AttackSpeed == 0f
                && Bank.CritChance == 0f
                && Bank.CritDamage == 0f
                && Bank.Armor == 0f
                && Bank.Regen == 0f
                && Bank.Bleed == 0f)
            {
                return;
            }

            // Values are added to the final stats, so, for example, 105 banked health adds exactly
            // 105 max health whatever the enemy's level.
            self.maxHealth += Bank.Health;
            self.maxShield += Bank.Shield;
            self.damage += Bank.Damage;
            self.moveSpeed += Bank.MoveSpeed;
            self.attackSpeed += Bank.AttackSpeed;
            self.crit += Bank.CritChance;
            self.critMultiplier += Bank.CritDamage;
            self.armor += Bank.Armor;
            self.regen += Bank.Regen;
            self.bleedChance += Bank.Bleed;
        }

        /// <summary>
        /// Marks stats dirty on each living enemy body so the RecalculateStats hook reapplies the
        /// current bank; dead bodies and non-enemies are skipped.
        /// </summary>
        private static void RefreshLivingEnemies()
        {
            ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                if (body && IsEnemy(body) && body.healthComponent && body.healthComponent.alive)
                {
                    body.MarkAllStatsDirty();
                }
            }
        }

        /// <summary>
        /// Registers the server handler and one handler on each client that exists at hook time;
        /// clients created later get theirs in OnStartClient.
        /// </summary>
        private static void RegisterHandlers()
        {
            if (_handlersRegistered)
            {
                return;
            }

            NetworkServer.RegisterHandler(BankMessageId, OnBankMessage);
            if (NetworkClient.allClients != null)
            {
                foreach (NetworkClient client in NetworkClient.allClients)
                {
                    client.RegisterHandler(BankMessageId, OnBankMessage);
                }
            }

            _handlersRegistered = true;
        }

        /// <summary>
        /// Registers the handler on each client the network manager starts, after the game's own
        /// start logic has run.
        /// </summary>
        private static void OnStartClient(On.RoR2.Networking.NetworkManagerSystem.orig_OnStartClient orig, NetworkManagerSystem self, NetworkClient client)
        {
            orig(self, client);
            client?.RegisterHandler(BankMessageId, OnBankMessage);
        }

        /// <summary>
        /// Gives a newly added user the current bank, so a player joining mid-run sees enemies with
        /// the same bonuses as everyone else.
        /// </summary>
        private static void OnUserAdded(On.RoR2.Run.orig_OnUserAdded orig, Run self, NetworkUser user)
        {
            orig(self, user);
            if (!NetworkServer.active || !user || user.connectionToClient == null)
            {
                return;
            }

            SendBank(user.connectionToClient.connectionId);
        }

        /// <summary>
        /// With no id the bank goes to all connections, otherwise only to the given one; off the
        /// server it does nothing, so clients never send.
        /// </summary>
        private static void SendBank(int? connectionId = null)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            // The message snapshots the bank by copying it, so kills that happen after this point
            // cannot alter what is sent.
            BankMessage message = new BankMessage();
            message.Load(Bank);
            if (connectionId.HasValue)
            {
                NetworkServer.SendToClient(connectionId.Value, BankMessageId, message);
            }
            else
            {
                NetworkServer.SendToAll(BankMessageId, message);
            }
        }

        /// <summary>
        /// On a host NetworkServer.active is true, so the server's own bank is never overwritten by
        /// a received copy.
        /// </summary>
        private static void OnBankMessage(NetworkMessage message)
        {
            if (message == null || NetworkServer.active)
            {
                return;
            }

            BankMessage data = message.ReadMessage<BankMessage>();
            Bank.CopyFrom(data.Bank);
            // Received values affect enemies only after they recalculate, so every living enemy is
            // marked dirty.
            RefreshLivingEnemies();
        }

        /// <summary>
        /// Counts as a player kill when the attacker's master has a player controller, when the
        /// attacker's owner master is a player, or when the attacker's minion owner is a player.
        /// Anything else, including kills with no attacker body or owner, returns false.
        /// </summary>
        private static bool IsPlayerKill(DamageReport report)
        {
            if (report.attackerBody && report.attackerBody.master && report.attackerBody.master.playerCharacterMasterController)
            {
                return true;
            }

            if (report.attackerOwnerMaster && report.attackerOwnerMaster.playerCharacterMasterController)
            {
                return true;
            }

            CharacterMaster owner = report.attackerBody?.master?.minionOwnership?.ownerMaster;
            return owner && owner.playerCharacterMasterController;
        }

        /// <summary>
        /// An enemy is a non-player-controlled body on the Monster, Void or Lunar team; bodies
        /// without a team component are never enemies.
        /// </summary>
        private static bool IsEnemy(CharacterBody body)
        {
            if (!body || body.isPlayerControlled || !body.teamComponent)
            {
                return false;
            }

            TeamIndex team = body.teamComponent.teamIndex;
            return team == TeamIndex.Monster || team == TeamIndex.Void || team == TeamIndex.Lunar;
        }

        /// <summary>
        /// Value holder for all 25 amounts; the field order in Write and Read defines the wire
        /// format, so both must list the fields in the same order.
        /// </summary>
        private sealed class StatBank
        {
            public float Health;
            public float Shield;
            public float Damage;
            public float MoveSpeed;
            public float AttackSpeed;
            public float CritChance;
            public float CritDamage;
            public float Armor;
            public float Regen;
            public float Bleed;
            public float Collapse;
            public float Atg;
            public float PlasmaShrimp;
            public float Ukulele;
            public float Polylute;
            public float StickyBomb;
            public float ChargedPerforator;
            public float MeatHook;
            public float Chronobauble;
            public float Tentabauble;
            public float LeechingSeed;
            public float CritHeal;
            public float Explosion;
            public float Stun;
            public float FlatReduction;

            /// <summary>
            /// Copies every field; used both to snapshot into an outgoing message and to apply a
            /// received one.
            /// </summary>
            public void CopyFrom(StatBank source)
            {
                Health = source.Health;
                Shield = source.Shield;
                Damage = source.Damage;
                MoveSpeed = source.MoveSpeed;
                AttackSpeed = source.AttackSpeed;
                CritChance = source.CritChance;
                CritDamage = source.CritDamage;
                Armor = source.Armor;
                Regen = source.Regen;
                Bleed = source.Bleed;
                Collapse = source.Collapse;
                Atg = source.Atg;
                PlasmaShrimp = source.PlasmaShrimp;
                Ukulele = source.Ukulele;
                Polylute = source.Polylute;
                StickyBomb = source.StickyBomb;
                ChargedPerforator = source.ChargedPerforator;
                MeatHook = source.MeatHook;
                Chronobauble = source.Chronobauble;
                Tentabauble = source.Tentabauble;
                LeechingSeed = source.LeechingSeed;
                CritHeal = source.CritHeal;
                Explosion = source.Explosion;
                Stun = source.Stun;
                FlatReduction = source.FlatReduction;
            }

            /// <summary>
            /// Writes 25 floats in declaration order.
            /// </summary>
            public void Write(NetworkWriter writer)
            {
                writer.Write(Health);
                writer.Write(Shield);
                writer.Write(Damage);
                writer.Write(MoveSpeed);
                writer.Write(AttackSpeed);
                writer.Write(CritChance);
                writer.Write(CritDamage);
                writer.Write(Armor);
                writer.Write(Regen);
                writer.Write(Bleed);
                writer.Write(Collapse);
                writer.Write(Atg);
                writer.Write(PlasmaShrimp);
                writer.Write(Ukulele);
                writer.Write(Polylute);
                writer.Write(StickyBomb);
                writer.Write(ChargedPerforator);
                writer.Write(MeatHook);
                writer.Write(Chronobauble);
                writer.Write(Tentabauble);
                writer.Write(LeechingSeed);
                writer.Write(CritHeal);
                writer.Write(Explosion);
                writer.Write(Stun);
                writer.Write(FlatReduction);
            }

            /// <summary>
            /// Must read in exactly the same order as Write, or values land in the wrong fields.
            /// </summary>
            public void Read(NetworkReader reader)
            {
                Health = reader.ReadSingle();
                Shield = reader.ReadSingle();
                Damage = reader.ReadSingle();
                MoveSpeed = reader.ReadSingle();
                AttackSpeed = reader.ReadSingle();
                CritChance = reader.ReadSingle();
                CritDamage = reader.ReadSingle();
                Armor = reader.ReadSingle();
                Regen = reader.ReadSingle();
                Bleed = reader.ReadSingle();
                Collapse = reader.ReadSingle();
                Atg = reader.ReadSingle();
                PlasmaShrimp = reader.ReadSingle();
                Ukulele = reader.ReadSingle();
                Polylute = reader.ReadSingle();
                StickyBomb = reader.ReadSingle();
                ChargedPerforator = reader.ReadSingle();
                MeatHook = reader.ReadSingle();
                Chronobauble = reader.ReadSingle();
                Tentabauble = reader.ReadSingle();
                LeechingSeed = reader.ReadSingle();
                CritHeal = reader.ReadSingle();
                Explosion = reader.ReadSingle();
                Stun = reader.ReadSingle();
                FlatReduction = reader.ReadSingle();
            }
        }

        /// <summary>
        /// Network envelope that owns its own StatBank, so serializing never touches the live bank
        /// directly.
        /// </summary>
        private sealed class BankMessage : MessageBase
        {
            private readonly StatBank _bank = new StatBank();

            public StatBank Bank => _bank;

            /// <summary>
            /// Copies the source rather than referencing it, giving a snapshot taken at send time.
            /// </summary>
            public void Load(StatBank source)
            {
                _bank.CopyFrom(source);
            }

            public override void Serialize(NetworkWriter writer)
            {
                _bank.Write(writer);
            }

            /// <summary>
            /// ReadMessage calls this on a fresh instance and fills its bank, which OnBankMessage
            /// then copies out.
            /// </summary>
            public override void Deserialize(NetworkReader reader)
            {
                _bank.Read(reader);
            }
        }
    }
}
