/*
 * Removes chest-like interactables from stage generation and cancels boss drops, then, on the
 * server, turns each enemy kill credited to a player into a random permanent stat bonus stored in
 * a per-master StatBank. Banks sit in a static dictionary keyed by the master's Unity instance id.
 * The server changes a bank on each death event and broadcasts a BankMessage; clients store the
 * snapshot, or park it in PendingBanks until Tick finds the master locally. A RecalculateStats
 * hook adds bank values on top of the game's own stats, and a TakeDamage hook applies flat damage
 * reduction. Each gain shows as fading text above the HUD's exp bar, and if the LookingGlass stats
 * type is loaded, a runtime detour rewrites its stats text to show banked totals.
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
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace GalvoLia
{
    // Removes chest spawns and boss item drops. Every enemy a player kills
    // upgrades one random stat in that player's permanent bank.
    internal static class AmalgamationArtifact
    {
        /// <summary>
        /// Identifies which bank field a kill upgrades; OnHit has no field of its own and only
        /// marks the CoreStats slot that redirects the roll into OnHitStats.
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
            Luck,
            Cooldown,
            JumpPower,
            CurseReduction,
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
            SprintSpeed,
            OnHit
        }

        /// <summary>
        /// Custom network message id: the server sends bank snapshots under it and every client
        /// registers its handler under it, so both sides must agree on the value.
        /// </summary>
        private const short BankMessageId = 24158;
        /// <summary>
        /// Tick fades and raises each floater over this many unscaled seconds; at 1.25 seconds a
        /// floater has risen half of FloatRise (14 units) and its alpha is 0.5.
        /// </summary>
        private const float FloatDuration = 2.5f;
        /// <summary>
        /// Total upward travel in canvas reference units, reached when the floater's time runs out.
        /// </summary>
        private const float FloatRise = 28f;
        /// <summary>
        /// Percent chance, passed to Util.CheckRoll with the master's luck, that a boss kill also
        /// grants an extra jump.
        /// </summary>
        private const float BossExtraJumpChance = 25f;

        /// <summary>
        /// Sixteen equally likely first rolls, so each plain stat has a 1 in 16 chance per kill;
        /// landing on OnHit rerolls into OnHitStats.
        /// </summary>
        private static readonly StatKind[] CoreStats =
        {
            StatKind.Health, StatKind.Shield, StatKind.Damage,
            StatKind.MoveSpeed, StatKind.AttackSpeed, StatKind.CritChance,
            StatKind.CritDamage, StatKind.Armor, StatKind.Regen,
            StatKind.Luck, StatKind.Cooldown, StatKind.JumpPower,
            StatKind.CurseReduction, StatKind.FlatReduction,
            StatKind.SprintSpeed, StatKind.OnHit
        };
        /// <summary>
        /// Fifteen entries reached only through the OnHit slot, so each has a 1 in 240 chance per
        /// kill (1/16 × 1/15).
        /// </summary>
        private static readonly StatKind[] OnHitStats =
        {
            StatKind.Bleed, StatKind.Collapse, StatKind.Atg,
            StatKind.PlasmaShrimp, StatKind.Ukulele, StatKind.Polylute,
            StatKind.StickyBomb, StatKind.ChargedPerforator,
            StatKind.MeatHook, StatKind.Chronobauble,
            StatKind.Tentabauble, StatKind.LeechingSeed, StatKind.CritHeal,
            StatKind.Explosion, StatKind.Stun
        };
        /// <summary>
        /// Per-run banks keyed by CharacterMaster.GetInstanceID. Those ids only mean something
        /// inside one process, so network messages carry the master's netId and each side maps it
        /// back to a local master.
        /// </summary>
        private static readonly Dictionary<int, StatBank> Banks =
            new Dictionary<int, StatBank>();
        /// <summary>
        /// Client-side banks that arrived before the matching master object existed locally, held
        /// by netId until ApplyPendingBanks can resolve them.
        /// </summary>
        private static readonly Dictionary<NetworkInstanceId, StatBank> PendingBanks =
            new Dictionary<NetworkInstanceId, StatBank>();
        /// <summary>
        /// Live gain labels that Tick animates and removes.
        /// </summary>
        private static readonly List<Floater> Floaters = new List<Floater>();
        /// <summary>
        /// Scratch buffer for RectTransform.GetWorldCorners, which fills it as bottom-left,
        /// top-left, top-right, bottom-right; reused across calls, so it only holds valid data
        /// right after being filled.
        /// </summary>
        private static readonly Vector3[] BarCorners = new Vector3[4];
        /// <summary>
        /// Tint for gain lines that carry neither a style name nor a color hex.
        /// </summary>
        private static readonly Color UnmappedGainColor =
            new Color(0.96f, 0.90f, 0.62f, 1f);
        /// <summary>
        /// Set after the first registration so repeated Hooks calls do not register the message
        /// handlers twice.
        /// </summary>
        private static bool _bankHandlersRegistered;
        /// <summary>
        /// Each body's sprint multiplier as first seen, keyed by the body's instance id, so the
        /// banked bonus is added to that base instead of stacking on every recalculation.
        /// </summary>
        private static readonly Dictionary<int, float> BaseSprint =
            new Dictionary<int, float>();
        /// <summary>
        /// Delegate over the maxJumpCount property's setter, looked up with GetSetMethod(true) so a
        /// non-public setter is accepted; created once during type initialization and used to add
        /// banked extra jumps.
        /// </summary>
        private static readonly Action<CharacterBody, int> SetMaxJumpCount =
            (Action<CharacterBody, int>)Delegate.CreateDelegate(
                typeof(Action<CharacterBody, int>),
                typeof(CharacterBody).GetProperty("maxJumpCount")
                    .GetSetMethod(true));
        /// <summary>
        /// Creates the six config entries with their allowed ranges; RegisterSettings reads these
        /// entries, so it needs Bind to have run.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // Scales every gain: 100 keeps the base amounts, 50 halves them and 0 makes every gain
            // zero.
            _gainPercent = config.Bind("Amalgamation", "GainPercent", 100f,
                new ConfigDescription("Percent of the base stat gained from a kill.",
                    new AcceptableValueRange<float>(0f, 1000f)));
            // The weights below are the multipliers GetEnemyWeight picks from the victim's elite,
            // champion and boss flags.
            _normalWeight = config.Bind("Amalgamation", "NormalWeight", 1f,
                new ConfigDescription("Gain weight for a normal enemy.",
                    new AcceptableValueRange<float>(0f, 100f)));
            _eliteWeight = config.Bind("Amalgamation", "EliteWeight", 3f,
                new ConfigDescription("Gain weight for an elite.",
                    new AcceptableValueRange<float>(0f, 100f)));
            _championWeight = config.Bind("Amalgamation", "ChampionWeight", 5f,
                new ConfigDescription("Gain weight for a champion.",
                    new AcceptableValueRange<float>(0f, 100f)));
            _bossWeight = config.Bind("Amalgamation", "BossWeight", 8f,
                new ConfigDescription("Gain weight for a boss.",
                    new AcceptableValueRange<float>(0f, 100f)));
            _eliteBossWeight = config.Bind("Amalgamation", "EliteBossWeight", 10f,
                new ConfigDescription("Gain weight for an elite boss.",
                    new AcceptableValueRange<float>(0f, 100f)));
        }
        /// <summary>
        /// Exposes the same config entries as step sliders in the Risk of Options settings under
        /// the Amalgamation category.
        /// </summary>
        public static void RegisterSettings()
        {
            ModSettingsManager.AddOption(new StepSliderOption(_gainPercent,
                Slider(0f, 1000f, 5f, "{0:0}%", "Stat gain",
                    "Percent of the base stat gained from a kill.")));
            ModSettingsManager.AddOption(new StepSliderOption(_normalWeight,
                Slider(0f, 100f, 0.5f, "{0:0.0}", "Normal weight",
                    "Gain weight for a normal enemy.")));
            ModSettingsManager.AddOption(new StepSliderOption(_eliteWeight,
                Slider(0f, 100f, 0.5f, "{0:0.0}", "Elite weight",
                    "Gain weight for an elite.")));
            ModSettingsManager.AddOption(new StepSliderOption(_championWeight,
                Slider(0f, 100f, 0.5f, "{0:0.0}", "Champion weight",
                    "Gain weight for a champion.")));
            ModSettingsManager.AddOption(new StepSliderOption(_bossWeight,
                Slider(0f, 100f, 0.5f, "{0:0.0}", "Boss weight",
                    "Gain weight for a boss.")));
            ModSettingsManager.AddOption(new StepSliderOption(_eliteBossWeight,
                Slider(0f, 100f, 0.5f, "{0:0.0}", "Elite boss weight",
                    "Gain weight for an elite boss.")));
        }

        /// <summary>
        /// Builds a slider config; format is a .NET format string, so a weight of 5.5 shows as 5.5
        /// under {0:0.0} and a gain of 150 shows as 150% under {0:0}%.
        /// </summary>
        private static StepSliderConfig Slider(float min, float max,
            float step, string format, string name, string description)
            => new StepSliderConfig
            {
                min = min,
                max = max,
                increment = step,
                FormatString = format,
                name = name,
                description = description,
                category = "Amalgamation"
            };

        /// <summary>
        /// Null until Bind runs; every read goes through ConfigOr, so a null entry falls back to
        /// the default given there.
        /// </summary>
        private static ConfigEntry<float> _gainPercent;
        private static ConfigEntry<float> _normalWeight;
        private static ConfigEntry<float> _eliteWeight;
        private static ConfigEntry<float> _championWeight;
        private static ConfigEntry<float> _bossWeight;
        private static ConfigEntry<float> _eliteBossWeight;
        /// <summary>
        /// Overlay canvas for floaters, created on demand by EnsureFloatCanvas and destroyed by
        /// ClearFloaters.
        /// </summary>
        private static Canvas _floatCanvas;
        /// <summary>
        /// Font and style sheet copied from existing game text once found; the style sheet is what
        /// resolves the style tags in gain lines.
        /// </summary>
        private static TMPro.TMP_FontAsset _gameFont;
        private static TMPro.TMP_StyleSheet _gameStyleSheet;
        /// <summary>
        /// Detour on the stats text generator, null when the type or method was not found; disposed
        /// in Unhooks.
        /// </summary>
        private static MonoMod.RuntimeDetour.Hook _lookingGlassHook;
        private static Type _lookingGlassType;

        /// <summary>
        /// Returns the entry's value, or the fallback when the entry is null, and never less than
        /// 0; a null entry with fallback 3 yields 3.
        /// </summary>
        private static float ConfigOr(ConfigEntry<float> entry, float fallback)
            => Mathf.Max(0f, entry != null ? entry.Value : fallback);

        /// <summary>
        /// Permanent per-master bonuses. Most fields are added straight onto CharacterBody stats,
        /// and ExtraJumps is the only integer field.
        /// </summary>
        internal sealed class StatBank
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
            public float Luck;
            public float Cooldown;
            public float JumpPower;
            public float CurseReduction;
            public int ExtraJumps;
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
            public float SprintSpeed;

            /// <summary>
            /// Must match Read field for field, including ExtraJumps written as a 32-bit int
            /// between floats; a new field has to go into Write, Read and CopyFrom at the same
            /// position.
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
                writer.Write(Luck);
                writer.Write(Cooldown);
                writer.Write(JumpPower);
                writer.Write(CurseReduction);
                writer.Write(ExtraJumps);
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
                writer.Write(SprintSpeed);
            }

            /// <summary>
            /// Copies every field so the receiver keeps its own instance.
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
                Luck = source.Luck;
                Cooldown = source.Cooldown;
                JumpPower = source.JumpPower;
                CurseReduction = source.CurseReduction;
                ExtraJumps = source.ExtraJumps;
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
                SprintSpeed = source.SprintSpeed;
            }

            /// <summary>
            /// Reads in exactly the order Write wrote; a mismatch would shift every later field.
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
                Luck = reader.ReadSingle();
                Cooldown = reader.ReadSingle();
                JumpPower = reader.ReadSingle();
                CurseReduction = reader.ReadSingle();
                ExtraJumps = reader.ReadInt32();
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
                SprintSpeed = reader.ReadSingle();
            }
        }

        /// <summary>
        /// One floating gain line. Style names a style-sheet entry; ColorHex, without a leading #,
        /// is used only when Style is empty; with neither, ShowGain uses UnmappedGainColor.
        /// </summary>
        private readonly struct GainLine
        {
            public readonly string Text;
            public readonly string Style;
            public readonly string ColorHex;
            public GainLine(string text, string style,
                string colorHex = null)
            { Text = text; Style = style; ColorHex = colorHex; }
        }


        /// <summary>
        /// Holds a floater's transform, label, starting anchored position and creation time in
        /// unscaled seconds, from which Tick computes its progress.
        /// </summary>
        private sealed class Floater
        {
            public RectTransform Rect;
            public RoR2.UI.HGTextMeshProUGUI Label;
            public Vector2 Start;
            public float Born;
        }

        /// <summary>
        /// Network payload made of the master's netId followed by a full StatBank snapshot.
        /// </summary>
        private sealed class BankMessage : MessageBase
        {
            /// <summary>
            /// The message's own snapshot; Load copies into it instead of keeping a reference to
            /// the source bank.
            /// </summary>
            private readonly StatBank _bank = new StatBank();
            public NetworkInstanceId MasterId;
            public StatBank Bank => _bank;
            public void Load(StatBank source) => _bank.CopyFrom(source);

            /// <summary>
            /// The netId goes first so Deserialize can read it before the bank fields.
            /// </summary>
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(MasterId);
                _bank.Write(writer);
            }

            public override void Deserialize(NetworkReader reader)
            {
                MasterId = reader.ReadNetworkId();
                _bank.Read(reader);
            }
        }

        /// <summary>
        /// Subscribes every event and detour; the stats detour and the bank handlers each check
        /// whether they are already installed.
        /// </summary>
        public static void Hooks()
        {
            SceneDirector.onGenerateInteractableCardSelection +=
                OnGenerateInteractableCards;
            On.RoR2.InteractableSpawnCard.Spawn += OnInteractableSpawn;
            On.RoR2.BossGroup.DropRewards += OnDropRewards;
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeathServer;
            On.RoR2.GlobalEventManager.OnHitEnemy += AmalgamationOnHit.OnHitEnemy;
            On.RoR2.HealthComponent.TakeDamage += OnTakeDamage;
            On.RoR2.CharacterBody.RecalculateStats += OnRecalculateStats;
            On.RoR2.Run.OnUserAdded += OnUserAdded;
            // Covers clients created after Hooks ran, which RegisterBankHandlers could not reach.
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient +=
                OnStartClient;
            Run.onRunDestroyGlobal += OnRunDestroy;
            Run.onServerGameOver += OnServerGameOver;
            TryHookLookingGlass();
            RegisterBankHandlers();
        }

        /// <summary>
        /// Reverses each subscription made in Hooks, then drops run state, floaters, the float
        /// canvas and the stats detour.
        /// </summary>
        public static void Unhooks()
        {
            SceneDirector.onGenerateInteractableCardSelection -=
                OnGenerateInteractableCards;
            On.RoR2.InteractableSpawnCard.Spawn -= OnInteractableSpawn;
            On.RoR2.BossGroup.DropRewards -= OnDropRewards;
            GlobalEventManager.onCharacterDeathServer -= OnCharacterDeathServer;
            On.RoR2.GlobalEventManager.OnHitEnemy -= AmalgamationOnHit.OnHitEnemy;
            On.RoR2.HealthComponent.TakeDamage -= OnTakeDamage;
            On.RoR2.CharacterBody.RecalculateStats -= OnRecalculateStats;
            On.RoR2.Run.OnUserAdded -= OnUserAdded;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient -=
                OnStartClient;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            Run.onServerGameOver -= OnServerGameOver;
            Banks.Clear();
            PendingBanks.Clear();
            BaseSprint.Clear();
            ClearFloaters();
            _lookingGlassHook?.Dispose();
            _lookingGlassHook = null;
        }

        /// <summary>
        /// Retries pending client banks, then animates floaters; both advance only when this is
        /// called.
        /// </summary>
        public static void Tick()
        {
            ApplyPendingBanks();
            if (Floaters.Count == 0)
                return;
            var now = Time.unscaledTime;
            // Walks backwards so RemoveAt does not skip the element after a removed one.
            for (var index = Floaters.Count - 1; index >= 0; index--)
            {
                var floater = Floaters[index];
                // A floater whose object was destroyed elsewhere is dropped without further work.
                if (!floater.Rect)
                {
                    Floaters.RemoveAt(index);
                    continue;
                }
                // Progress from 0 to 1 over FloatDuration; unscaled time keeps it moving while the
                // game is paused.
                var t = Mathf.Clamp01((now - floater.Born) / FloatDuration);
                floater.Rect.anchoredPosition = floater.Start + new Vector2(0f, FloatRise * t);
                if (floater.Label)
                { var c = floater.Label.color; c.a = 1f - t; floater.Label.color = c; }
                // Once fully risen and faded, the object is destroyed and its entry removed.
                if (t >= 1f)
                { UnityEngine.Object.Destroy(floater.Rect.gameObject); Floaters.RemoveAt(index); }
            }
        }

        /// <summary>
        /// True while ArtifactRegistry reports an effect level above zero. Spawn filtering, drop
        /// blocking, kill gains and banked stat bonuses all check it, so turning the artifact off
        /// mid-run stops them while the banks stay stored.
        /// </summary>
        private static bool Active
            => ArtifactRegistry.GetEffectLevel(
                ArtifactRegistry.Amalgamation) > 0;

        /// <summary>
        /// Both run-ending events wipe banks, pending banks and cached sprint bases so nothing
        /// carries into the next run.
        /// </summary>
        private static void OnRunDestroy(Run run)
        { Banks.Clear(); PendingBanks.Clear(); BaseSprint.Clear(); }
        private static void OnServerGameOver(Run run, GameEndingDef ending)
        { Banks.Clear(); PendingBanks.Clear(); BaseSprint.Clear(); }

        /// <summary>
        /// Runs while a scene builds its interactable selection: chest categories are emptied and
        /// weighted out, and every other category loses cards that match a removed name or that
        /// Sacrifice would remove.
        /// </summary>
        private static void OnGenerateInteractableCards(SceneDirector director,
            DirectorCardCategorySelection selection)
        {
            if (!Active || selection?.categories == null)
                return;
            for (var index = 0; index < selection.categories.Length; index++)
            {
                var category = selection.categories[index];
                if (IsChestCategory(category.name))
                {
                    // With no cards and zero selection weight, the director cannot pick this
                    // category at all.
                    category.cards = System.Array.Empty<DirectorCard>();
                    category.selectionWeight = 0f;
                    // Assigned back into the array so the edit takes effect when the category is a
                    // value-type copy.
                    selection.categories[index] = category;
                    continue;
                }
                if (category.cards == null || category.cards.Length == 0)
                    continue;
                // Rebuilt rather than edited in place; if every card is filtered out, the category
                // ends with an empty card array.
                var kept = new List<DirectorCard>(category.cards.Length);
                for (var card = 0; card < category.cards.Length; card++)
                {
                    if (!IsChestCard(category.cards[card]) &&
                        !SacrificeWouldRemove(category.cards[card]))
                        kept.Add(category.cards[card]);
                }
                category.cards = kept.ToArray();
                selection.categories[index] = category;
            }
        }

        /// <summary>
        /// Case-insensitive substring test, so a category whose name contains chest in any casing
        /// is dropped whole.
        /// </summary>
        private static bool IsChestCategory(string name)
            => !string.IsNullOrEmpty(name) &&
                name.IndexOf("Chest",
                    StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// A card without a spawn card, or with an unnamed one, returns false and is kept.
        /// </summary>
        private static bool IsChestCard(DirectorCard card)
        {
            var spawnCard = card?.spawnCard;
            if (spawnCard == null)
                return false;
            var name = spawnCard.name;
            if (string.IsNullOrEmpty(name))
                return false;
            return IsRemovedSpawnName(name);
        }

        /// <summary>
        /// Case-insensitive substring match against a fixed list of name fragments; a spawn card
        /// with MultiShop anywhere in its name is removed, and a name containing none of the
        /// fragments is kept.
        /// </summary>
        private static bool IsRemovedSpawnName(string name)
            => !string.IsNullOrEmpty(name) &&
                (name.IndexOf("Chest",
                    StringComparison.OrdinalIgnoreCase) >= 0 ||
                 name.IndexOf("MultiShop",
                    StringComparison.OrdinalIgnoreCase) >= 0 ||
                 name.IndexOf("TripleShop",
                    StringComparison.OrdinalIgnoreCase) >= 0 ||
                 name.IndexOf("FreeChest",
                    StringComparison.OrdinalIgnoreCase) >= 0 ||
                 name.IndexOf("EquipmentBarrel",
                    StringComparison.OrdinalIgnoreCase) >= 0 ||
                 name.IndexOf("LunarPod",
                    StringComparison.OrdinalIgnoreCase) >= 0 ||
                 name.IndexOf("Lockbox",
                    StringComparison.OrdinalIgnoreCase) >= 0);

        // Cards the Sacrifice artifact would skip or weight to zero are
        // removed as well.
        private static bool SacrificeWouldRemove(DirectorCard card)
        {
            // The card's spawnCard field is tried first; if it is not an InteractableSpawnCard,
            // GetSpawnCard is asked instead.
            var spawnCard = card?.spawnCard as
                RoR2.InteractableSpawnCard;
            if (!spawnCard && card != null)
                spawnCard = card.GetSpawnCard() as
                    RoR2.InteractableSpawnCard;
            // Removes the card when it is flagged to skip under Sacrifice or its Sacrifice weight
            // scalar is zero or below.
            return spawnCard &&
                (spawnCard.skipSpawnWhenSacrificeArtifactEnabled ||
                 spawnCard.weightScalarWhenSacrificeArtifactEnabled <= 0f);
        }

        /// <summary>
        /// Catches spawns that reach InteractableSpawnCard.Spawn without going through the filtered
        /// selection, using the same Sacrifice and name tests; a blocked spawn reports failure and
        /// orig is never called, so nothing is spawned.
        /// </summary>
        private static void OnInteractableSpawn(
            On.RoR2.InteractableSpawnCard.orig_Spawn orig,
            RoR2.InteractableSpawnCard self, Vector3 position,
            Quaternion rotation,
            DirectorSpawnRequest directorSpawnRequest,
            ref SpawnCard.SpawnResult result)
        {
            if (Active && self && (self.skipSpawnWhenSacrificeArtifactEnabled ||
                self.weightScalarWhenSacrificeArtifactEnabled <= 0f ||
                IsRemovedSpawnName(self.name)))
                result.success = false;
            else
                orig(self, position, rotation, directorSpawnRequest,
                    ref result);
        }

        /// <summary>
        /// Skipping orig while the artifact is active means a finished boss group drops no items.
        /// </summary>
        private static void OnDropRewards(
            On.RoR2.BossGroup.orig_DropRewards orig, BossGroup self)
        {
            if (Active)
                return;
            orig(self);
        }

        /// <summary>
        /// Server-side kill handler: credits a player, rolls one upgrade, shows it, may add a boss
        /// jump, then refreshes that player's stats and broadcasts the bank.
        /// </summary>
        private static void OnCharacterDeathServer(DamageReport report)
        {
            if (!NetworkServer.active || !Active || report?.victimBody == null)
                return;
            if (!IsEnemy(report.victimBody))
                return;
            // Kills by a player's minions credit the owning player.
            var beneficiary = ResolveBeneficiary(report);
            if (!beneficiary)
                return;
            var master = beneficiary.master;
            if (!master || !master.playerCharacterMasterController)
                return;
            var weight = GetEnemyWeight(report.victimBody);
            var artifactCount = ArtifactRegistry.GetEffectLevel(
                ArtifactRegistry.Amalgamation);
            // At effect level 2 or more the weight is multiplied by the level, so a default boss
            // weight of 8 becomes 24 at level 3; level 1 leaves it at 8.
            if (artifactCount >= 2)
                weight *= artifactCount;
            // The bank is created on the first credited kill, so a player with no kills has no
            // entry in Banks.
            var bank = GetOrCreateBank(master);
            var gain = ApplyRandomUpgrade(bank, master, weight);
            // A floater only appears if a HUD in this process targets the master; slot 0 is the
            // base line and the jump notice uses slot 1, 12 units higher, so the two do not
            // overlap.
            ShowGain(master, gain, 0);
            // A boss kill makes a separate 25 percent roll, modified by the master's luck, for an
            // extra jump.
            if (report.victimBody.isBoss &&
                Util.CheckRoll(BossExtraJumpChance, master.luck, null))
            {
                bank.ExtraJumps++;
                ShowGain(master, new GainLine("+1 Jump", "cIsUtility"), 1);
            }
            // Marks the body dirty so its next RecalculateStats applies the updated bank.
            beneficiary.MarkAllStatsDirty();
            // A null connection id sends the snapshot to every client.
            SendBank(master, null);
        }

        /// <summary>
        /// Picks a stat, adds to the bank and returns the text to show; each amount is a base
        /// constant times weight, and weight has already been scaled by the gain percent.
        /// </summary>
        private static GainLine ApplyRandomUpgrade(StatBank bank,
            CharacterMaster master, float weight)
        {
            // Random.Range with int bounds excludes the upper bound, so every index from 0 to
            // Length-1 can come up.
            var kind = CoreStats[Random.Range(0, CoreStats.Length)];
            if (kind == StatKind.OnHit)
                kind = OnHitStats[Random.Range(0, OnHitStats.Length)];
            // An elite kill with weight 3 and GainPercent 50 gives weight 1.5, so a Health roll
            // adds 7 × 1.5 = 10.5.
            weight *= ConfigOr(_gainPercent, 100f) / 100f;
            switch (kind)
            {
                case StatKind.Health:
                    bank.Health += 7f * weight;
                    return new GainLine(FormatFlat("Health", 7f * weight), LookingGlassStyle(kind));
                case StatKind.Shield:
                    bank.Shield += 3f * weight;
                    return new GainLine(FormatFlat("Shield", 3f * weight), LookingGlassStyle(kind));
                case StatKind.Damage:
                    bank.Damage += .30f * weight;
                    return new GainLine(FormatFlat("Damage", .30f * weight), LookingGlassStyle(kind));
                case StatKind.MoveSpeed:
                    bank.MoveSpeed += .025f * weight;
                    return new GainLine(FormatFlat("Move Speed", .025f * weight), LookingGlassStyle(kind));
                case StatKind.AttackSpeed:
                    bank.AttackSpeed += .02f * weight;
                    // Stored as a fraction and shown times 100: weight 3 stores 0.06 and displays
                    // +6% Attack Speed.
                    return new GainLine(string.Format("+{0:0.#}% Attack Speed", .02f * weight * 100f), LookingGlassStyle(kind));
                case StatKind.CritChance:
                    bank.CritChance += .15f * weight;
                    // Crit chance is kept in percentage points, so weight 1 adds 0.15 and displays
                    // +0.15% Crit Chance.
                    return new GainLine(string.Format("+{0:0.##}% Crit Chance", .15f * weight), LookingGlassStyle(kind));
                case StatKind.CritDamage:
                    bank.CritDamage += 0.03f * weight;
                    return new GainLine(FormatFlat("Crit Damage", .03f * weight), LookingGlassStyle(kind));
                case StatKind.Armor:
                    bank.Armor += 1.25f * weight;
                    return new GainLine(FormatFlat("Armor", 1.25f * weight), LookingGlassStyle(kind));
                case StatKind.Regen:
                    bank.Regen += .25f * weight;
                    return new GainLine(FormatFlat("Regen", .25f * weight), LookingGlassStyle(kind));
                case StatKind.Luck:
                    // Luck is added to the master's luck right away, as well as to the bank.
                    var luck = .015f * weight;
                    bank.Luck += luck;
                    ApplyLuck(master, luck);
                    return new GainLine(FormatFlat("Luck", luck), LookingGlassStyle(kind));
                case StatKind.Cooldown:
                    bank.Cooldown += .008f * weight;
                    // Weight 1 stores 0.008 and displays +0.8% Cooldown Reduction;
                    // OnRecalculateStats turns the banked total into a cooldown scale.
                    return new GainLine(string.Format("+{0:0.#}% Cooldown Reduction", .008f * weight * 100f), LookingGlassStyle(kind));
                case StatKind.JumpPower:
                    bank.JumpPower += .03f * weight;
                    return new GainLine(FormatFlat("Jump Power", .03f * weight), LookingGlassStyle(kind));
                case StatKind.CurseReduction:
                    bank.CurseReduction += .005f * weight;
                    // Uses a catalog color instead of a style name, so ShowGain wraps this line in
                    // a color tag.
                    return new GainLine(FormatFlat("Curse Reduction", .005f * weight), null, HexItemColor());
                case StatKind.Bleed:
                    bank.Bleed += 0.5f * weight;
                    // On-hit entries store and show percent values directly: a Bleed roll at
                    // weight 2 adds 1 and displays +1% Bleed.
                    return PercentGain("Bleed", 0.5f * weight, "cIsDamage");
                case StatKind.Collapse:
                    bank.Collapse += 0.1f * weight;
                    return PercentGain("Collapse", 0.1f * weight, "cIsDamage");
                case StatKind.Atg:
                    bank.Atg += 0.2f * weight;
                    return PercentGain("ATG", 0.2f * weight, "cIsDamage");
                case StatKind.PlasmaShrimp:
                    bank.PlasmaShrimp += weight;
                    return PercentGain("Plasma Shrimp", weight, "cIsDamage");
                case StatKind.Ukulele:
                    bank.Ukulele += 2f * weight;
                    return PercentGain("Ukulele", 2f * weight, "cIsDamage");
                case StatKind.Polylute:
                    bank.Polylute += weight;
                    return PercentGain("Polylute", weight, "cIsDamage");
                case StatKind.StickyBomb:
                    bank.StickyBomb += 0.5f * weight;
                    return PercentGain("Sticky Bomb", 0.5f * weight, "cIsDamage");
                case StatKind.ChargedPerforator:
                    bank.ChargedPerforator += weight;
                    return PercentGain("Charged Perforator", weight, "cIsDamage");
                case StatKind.MeatHook:
                    bank.MeatHook += 0.75f * weight;
                    return PercentGain("Meat Hook", 0.75f * weight, "cIsDamage");
                case StatKind.Chronobauble:
                    bank.Chronobauble += 5f * weight;
                    return PercentGain("Chronobauble", 5f * weight, "cIsUtility");
                case StatKind.Tentabauble:
                    bank.Tentabauble += 0.5f * weight;
                    return PercentGain("Tentabauble", 0.5f * weight, "cIsUtility");
                case StatKind.LeechingSeed:
                    bank.LeechingSeed += 2f * weight;
                    return PercentGain("Leech", 2f * weight, "cIsHealing");
                case StatKind.CritHeal:
                    bank.CritHeal += 0.8f * weight;
                    return new GainLine(FormatFlat("Heal on Crit", .8f * weight), "cIsHealing");
                case StatKind.Explosion:
                    bank.Explosion += weight;
                    return PercentGain("Explosion", weight, "cIsDamage");
                case StatKind.Stun:
                    bank.Stun += 0.5f * weight;
                    return PercentGain("Stun", 0.5f * weight, "cIsUtility");
                case StatKind.FlatReduction:
                    bank.FlatReduction += .5f * weight;
                    return new GainLine(FormatFlat("Damage Reduction", .5f * weight), "cIsHealing");
                case StatKind.SprintSpeed:
                    bank.SprintSpeed += .025f * weight;
                    // Stored as an additive sprint multiplier bonus and shown times 100: weight 1
                    // adds 0.025 and displays +2.5% Sprint Speed.
                    return new GainLine(string.Format("+{0:0.#}% Sprint Speed", .025f * weight * 100f), "cIsUtility");
            }
            // The two arrays only produce kinds that have a case above; an empty GainLine here
            // would make ShowGain show nothing.
            return default;
        }

        /// <summary>
        /// Maps core stats to game style names for their floater lines and returns null for kinds
        /// without a case.
        /// </summary>
        private static string LookingGlassStyle(StatKind kind)
        {
            switch (kind)
            {
                case StatKind.Health:
                case StatKind.Shield:
                case StatKind.Armor:
                case StatKind.Regen:
                case StatKind.LeechingSeed:
                    return "cIsHealing";
                case StatKind.Damage:
                case StatKind.AttackSpeed:
                case StatKind.CritChance:
                case StatKind.CritDamage:
                    return "cIsDamage";
                case StatKind.MoveSpeed:
                case StatKind.Luck:
                case StatKind.Cooldown:
                case StatKind.JumpPower:
                case StatKind.Chronobauble:
                case StatKind.Tentabauble:
                    return "cIsUtility";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Looks up a hex color in the game's color catalog by index, with a literal fallback when
        /// the catalog returns nothing; any leading # is removed because ShowGain adds its own.
        /// </summary>
        private static string HexItemColor()
        {
            var hex = RoR2.ColorCatalog.GetColorHexString(
                (RoR2.ColorCatalog.ColorIndex)35);
            return string.IsNullOrEmpty(hex) ? "D0F820" : hex.TrimStart('#');
        }

        /// <summary>
        /// Formats with up to two decimals: 0.75 shows as +0.75% and 5 as +5%.
        /// </summary>
        private static GainLine PercentGain(string name, float percent,
            string style = "cIsDamage") => new GainLine(
                string.Format("+{0:0.##}% {1}", percent, name), style);

        /// <summary>
        /// Same up-to-two-decimal format without a percent sign: 7 shows as +7 Health and 0.3 as
        /// +0.3 Damage.
        /// </summary>
        private static string FormatFlat(string name, float amount)
            => string.Format("+{0:0.##} {1}", amount, name);

        /// <summary>
        /// Creates one fading label at the master's exp bar, raised 12 units per slot; nothing is
        /// shown for empty text or when no HUD in this process targets the master.
        /// </summary>
        private static void ShowGain(CharacterMaster master, GainLine gain, int slot)
        {
            if (!master || string.IsNullOrEmpty(gain.Text) || !TryGetPointAboveExpBar(master, out var point))
                return;
            point.y += 12f * slot;
            var gameObject = new GameObject("AmalgamationGain");
            gameObject.transform.SetParent(_floatCanvas.transform, false);
            var rect = gameObject.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(460f, 18f);
            rect.anchoredPosition = point;
            var label = gameObject.AddComponent<RoR2.UI.HGTextMeshProUGUI>();
            ApplyGameText(label);
            // Style takes precedence over ColorHex, so a line with both only uses its style.
            if (!string.IsNullOrEmpty(gain.Style))
                label.text = "<style=" + gain.Style + ">" +
                    gain.Text + "</style>";
            else if (!string.IsNullOrEmpty(gain.ColorHex))
                label.text = "<color=#" + gain.ColorHex + ">" +
                    gain.Text + "</color>";
            else
                label.text = gain.Text;
            label.fontSize = 14f;
            label.alignment = TMPro.TextAlignmentOptions.Center;
            // Rotated to match the on-screen slope of the master's health bar.
            ApplyHealthBarSlant(label, master);
            // Lines without a style or color fall back to a gold tint.
            label.color = !string.IsNullOrEmpty(gain.Style) ||
                !string.IsNullOrEmpty(gain.ColorHex)
                    ? Color.white
                    : UnmappedGainColor;
            label.richText = true;
            label.raycastTarget = false;
            label.enableWordWrapping = false;
            // Registered so Tick can animate it and later destroy it.
            Floaters.Add(new Floater { Rect = rect, Label = label, Start = point, Born = Time.unscaledTime });
        }

        /// <summary>
        /// Rotates the label to the screen-space angle of the bottom edge of the first health bar
        /// whose HUD targets this master; with no such HUD, the label stays level.
        /// </summary>
        private static void ApplyHealthBarSlant(RoR2.UI.HGTextMeshProUGUI label,
            CharacterMaster master)
        {
            var huds = RoR2.UI.HUD.readOnlyInstanceList;
            for (var index = 0; index < huds.Count; index++)
            {
                var hud = huds[index];
                if (!hud || hud.targetMaster != master || !hud.healthBar)
                    continue;
                var rect = hud.healthBar.GetComponent<RectTransform>();
                if (!rect)
                    return;
                rect.GetWorldCorners(BarCorners);
                var canvas = rect.GetComponentInParent<Canvas>();
                Camera camera = null;
                // Screen-space overlay canvases convert with a null camera; other render modes use
                // the canvas's world camera.
                if (canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                    camera = canvas.worldCamera;
                var left = RectTransformUtility.WorldToScreenPoint(camera, BarCorners[0]);
                var right = RectTransformUtility.WorldToScreenPoint(camera, BarCorners[3]);
                var direction = right - left;
                // A bottom edge shorter than one pixel gives no usable angle, so the label is left
                // level.
                if (direction.sqrMagnitude < 1f)
                    return;
                // An edge rising 10 pixels over 100 gives about 5.7 degrees.
                var angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
                label.rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
                return;
            }
        }

        /// <summary>
        /// Finds the first HUD targeting the master that has an exp or health bar, prefers the exp
        /// bar, and returns a point on the float canvas just above the middle of that bar's top
        /// edge; false if no HUD qualifies or the conversion fails.
        /// </summary>
        private static bool TryGetPointAboveExpBar(CharacterMaster master,
            out Vector2 point)
        {
            point = default;
            var huds = RoR2.UI.HUD.readOnlyInstanceList;
            RoR2.UI.HUD hud = null;
            for (var index = 0; index < huds.Count; index++)
            {
                var candidate = huds[index];
                if (candidate && candidate.targetMaster == master &&
                    (candidate.expBar || candidate.healthBar))
                {
                    hud = candidate;
                    break;
                }
            }
            if (!hud)
                return false;
            var source = hud.expBar ? hud.expBar.GetComponent<RectTransform>() : null;
            if (!source && hud.healthBar)
                source = hud.healthBar.GetComponent<RectTransform>();
            if (!source)
                return false;
            source.GetWorldCorners(BarCorners);
            // Corners 1 and 2 are top-left and top-right, so this is the midpoint of the top edge.
            var worldPoint = (BarCorners[1] + BarCorners[2]) * 0.5f;
            var canvas = source.GetComponentInParent<Canvas>();
            Camera camera = null;
            if (canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                camera = canvas.worldCamera;
            var screen = RectTransformUtility.WorldToScreenPoint(camera, worldPoint);
            // The canvas must exist before its RectTransform is read here, and ShowGain then
            // parents labels under it.
            EnsureFloatCanvas();
            var floatRect = _floatCanvas.GetComponent<RectTransform>();
            // The float canvas is an overlay, so the conversion also uses a null camera.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                floatRect, screen, null, out point))
                return false;
            // A further 13-unit lift so the text sits clear of the bar.
            point.y += 13f;
            return true;
        }

        /// <summary>
        /// Builds the overlay canvas once and keeps it across scene loads. Sorting order 4500 draws
        /// it above canvases with lower orders, and scaling against a 1920 by 1080 reference,
        /// weighted halfway between width and height, keeps offsets such as FloatRise proportional
        /// at other resolutions.
        /// </summary>
        private static void EnsureFloatCanvas()
        {
            if (_floatCanvas)
                return;
            var gameObject = new GameObject("AmalgamationGainCanvas");
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
            _floatCanvas = gameObject.AddComponent<Canvas>();
            _floatCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _floatCanvas.sortingOrder = 4500;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
        }

        /// <summary>
        /// Both values are cached in statics, so the search only repeats until both are found; if
        /// none exist yet, the label keeps its defaults and the next call searches again. The new
        /// label itself is skipped because it only has defaults.
        /// </summary>
        private static void ApplyGameText(RoR2.UI.HGTextMeshProUGUI label)
        {
            if (!_gameFont || !_gameStyleSheet)
            {
                // Borrow the font and style sheet from existing game text,
                // searching until both have been found.
                var templates = Resources.FindObjectsOfTypeAll<RoR2.UI.HGTextMeshProUGUI>();
                for (var index = 0; index < templates.Length; index++)
                {
                    var template = templates[index];
                    if (!template || template == label)
                        continue;
                    if (!_gameFont && template.font)
                        _gameFont = template.font;
                    if (!_gameStyleSheet && template.styleSheet)
                        _gameStyleSheet = template.styleSheet;
                    if (_gameFont && _gameStyleSheet)
                        break;
                }
            }
            if (_gameFont)
                label.font = _gameFont;
            if (_gameStyleSheet)
                label.styleSheet = _gameStyleSheet;
        }

        /// <summary>
        /// Destroys every live floater and the canvas; the next gain builds a new canvas.
        /// </summary>
        private static void ClearFloaters()
        {
            for (var index = 0; index < Floaters.Count; index++)
                if (Floaters[index].Rect)
                    UnityEngine.Object.Destroy(Floaters[index].Rect.gameObject);
            Floaters.Clear();
            if (_floatCanvas)
            {
                UnityEngine.Object.Destroy(_floatCanvas.gameObject);
                _floatCanvas = null;
            }
        }

        /// <summary>
        /// Installs a runtime detour on a stats generator found by reflection. If the type or
        /// method is absent, nothing is installed; an exception is logged as a warning so the other
        /// hooks still install.
        /// </summary>
        private static void TryHookLookingGlass()
        {
            if (_lookingGlassHook != null)
                return;
            try
            {
                _lookingGlassType = FindLookingGlassType();
                var method = _lookingGlassType?.GetMethod("GenerateStatsText",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static);
                if (method == null)
                    return;
                // The replacement receives orig as a parameterless function, matching a static
                // method with no arguments that returns the stats string.
                _lookingGlassHook = new MonoMod.RuntimeDetour.Hook(method,
                    new Func<Func<string>, string>(OnLookingGlassStats));
            }
            catch (Exception ex)
            {
                Log.Warning("LookingGlass stat tie-in was not installed: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries the assembly-qualified type name first, then scans loaded assemblies by simple
        /// name; returns null if no such assembly is loaded.
        /// </summary>
        private static Type FindLookingGlassType()
        {
            var type = Type.GetType(
                "LookingGlass.StatsDisplay.StatsDisplayClass, LookingGlass");
            if (type != null)
                return type;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (var index = 0; index < assemblies.Length; index++)
            {
                if (assemblies[index].GetName().Name == "LookingGlass")
                    return assemblies[index].GetType(
                        "LookingGlass.StatsDisplay.StatsDisplayClass");
            }
            return null;
        }

        /// <summary>
        /// Calls orig and always adds the Crit Damage line. For a body whose master has a bank, it
        /// then adds banked lines; with the scoreboard open, it also rewrites stat lines to show
        /// current totals and includes the on-hit section.
        /// </summary>
        private static string OnLookingGlassStats(Func<string> orig)
        {
            var body = GetLookingGlassBody();
            var text = InsertCritDamage(orig(), body);
            if (!body || !body.master ||
                !Banks.TryGetValue(body.master.GetInstanceID(), out var bank))
                return text;
            var scoreboardOpen = IsLookingGlassScoreboardOpen();
            if (scoreboardOpen)
            {
                text = ExpandAmalgamationStats(text, body, bank);
                // The existing Bleed Chance line is removed because AppendMissingBonuses always
                // writes one into the On-Hit section when bleed is banked, and it would otherwise
                // appear twice.
                if (bank.Bleed > 0.0001f)
                    text = System.Text.RegularExpressions.Regex.Replace(text,
                        @"(?m)^[^\n]*Bleed Chance\s*:[^\n]*\n?", "");
            }
            return AppendMissingBonuses(text, body, bank, scoreboardOpen);
        }

        /// <summary>
        /// Adds a Crit Damage line right after the Crit Chance line, copying that line's style and
        /// newline convention; does nothing if Crit Damage is already present or no Crit Chance
        /// line exists. A multiplier of 2 with a cIsDamage style inserts Crit Damage:
        /// &lt;style=cIsDamage&gt;×2&lt;/style&gt;.
        /// </summary>
        private static string InsertCritDamage(string text, CharacterBody body)
        {
            if (string.IsNullOrEmpty(text) ||
                text.IndexOf("Crit Damage", StringComparison.OrdinalIgnoreCase) >= 0)
                return text;
            var critLine = System.Text.RegularExpressions.Regex.Match(text,
                "^.*Crit Chance:.*$",
                System.Text.RegularExpressions.RegexOptions.Multiline);
            if (!critLine.Success)
                return text;
            // Without a body, a multiplier of 2 is shown.
            var multiplier = body ? body.critMultiplier : 2f;
            var value = string.Format("×{0:0.##}", multiplier);
            var style = System.Text.RegularExpressions.Regex.Match(
                critLine.Value, @"style=(\w+)");
            var line = style.Success
                ? "Crit Damage: <style=" + style.Groups[1].Value + ">" + value + "</style>"
                : "Crit Damage: " + value;
            var newline = text.Contains("\r\n") ? "\r\n" : "\n";
            return text.Insert(critLine.Index + critLine.Length, newline + line);
        }

        /// <summary>
        /// Splits on \n only, so a carriage return stays at the end of each piece while it is
        /// matched.
        /// </summary>
        private static string ExpandAmalgamationStats(string text,
            CharacterBody body, StatBank bank)
        {
            var lines = text.Split('\n');
            for (var index = 0; index < lines.Length; index++)
            {
                if (TryExpandLine(lines[index], body, bank, out var expanded))
                    lines[index] = expanded;
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Splits a line into leading whitespace and opening tags, the stat name before the colon,
        /// and its value. If the name has a nonzero banked bonus, the value becomes the body's
        /// current total in the value's style; Armor: &lt;style=cIsHealing&gt;x&lt;/style&gt; with
        /// body armor 25 becomes Armor: &lt;style=cIsHealing&gt;25&lt;/style&gt;.
        /// </summary>
        private static bool TryExpandLine(string line, CharacterBody body,
            StatBank bank, out string expanded)
        {
            expanded = line;
            var match = System.Text.RegularExpressions.Regex.Match(line,
                @"^(?<lead>\s*(?:<[^>]+>)*)(?<name>[^:<\r]+):\s*(?<value>.*)$");
            if (!match.Success ||
                !TryGetBonus(match.Groups["name"].Value.Trim(), body, bank,
                    out var total, out var bonus, out var percent) ||
                Mathf.Abs(bonus) < 0.0001f)
                return false;
            var suffix = percent ? "%" : "";
            var value = FormatAmount(total) + suffix;
            var style = System.Text.RegularExpressions.Regex.Match(
                match.Groups["value"].Value, @"style=(\w+)");
            if (style.Success)
                value = "<style=" + style.Groups[1].Value + ">" + value + "</style>";
            expanded = match.Groups["lead"].Value + match.Groups["name"].Value.Trim() +
                ": " + value;
            // Trailing closing tags from the input line are re-added unless the rebuilt line
            // already contains that exact run.
            var closingTags = System.Text.RegularExpressions.Regex.Match(
                line, @"(</[^>]+>\s*)+$");
            if (closingTags.Success && expanded.IndexOf(closingTags.Value,
                StringComparison.Ordinal) < 0)
                expanded += closingTags.Value;
            return true;
        }

        /// <summary>
        /// Maps a displayed stat name to the body's current value and the banked bonus; the total
        /// already includes the bonus because OnRecalculateStats adds the bank. Curse uses the
        /// negated reduction so a reduction still counts as nonzero, and unknown names return
        /// false.
        /// </summary>
        private static bool TryGetBonus(string name, CharacterBody body,
            StatBank bank, out float total, out float bonus,
            out bool percent)
        {
            total = bonus = 0f;
            percent = false;
            switch (name)
            {
                case "Health":
                    total = body.maxHealth;
                    bonus = bank.Health;
                    return true;
                case "Shield":
                    total = body.maxShield;
                    bonus = bank.Shield;
                    return true;
                case "Damage":
                    total = body.damage;
                    bonus = bank.Damage;
                    return true;
                case "Attack Speed":
                    total = body.attackSpeed;
                    bonus = bank.AttackSpeed;
                    return true;
                case "Crit Chance":
                    total = body.crit;
                    bonus = bank.CritChance;
                    percent = true;
                    return true;
                case "Crit Damage":
                    total = body.critMultiplier;
                    bonus = bank.CritDamage;
                    return true;
                case "Bleed Chance":
                    total = body.bleedChance;
                    bonus = bank.Bleed;
                    percent = true;
                    return true;
                case "Armor":
                    total = body.armor;
                    bonus = bank.Armor;
                    return true;
                case "Regen":
                    total = body.regen;
                    bonus = bank.Regen;
                    return true;
                case "Speed":
                case "Move Speed":
                    total = body.moveSpeed;
                    bonus = bank.MoveSpeed;
                    return true;
                case "Jump Power":
                    total = body.jumpPower;
                    bonus = bank.JumpPower;
                    return true;
                case "Jumps":
                    total = body.maxJumpCount;
                    bonus = bank.ExtraJumps;
                    return true;
                case "Luck":
                    total = body.master ? body.master.luck : 0f;
                    bonus = bank.Luck;
                    return true;
                case "Curse":
                    total = body.cursePenalty;
                    bonus = -bank.CurseReduction;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Collects lines for each banked stat with a nonzero bonus and no line in the text yet,
        /// then places them before the last &lt;/margin&gt;, or at the end if there is none.
        /// </summary>
        private static string AppendMissingBonuses(string text,
            CharacterBody body, StatBank bank, bool includeOnHit)
        {
            var extra = new System.Text.StringBuilder();
            AppendBodyBonus(extra, text, "Health", body.maxHealth, bank.Health, false, "cIsHealing");
            AppendBodyBonus(extra, text, "Shield", body.maxShield, bank.Shield, false, "cIsHealing");
            AppendBodyBonus(extra, text, "Damage", body.damage, bank.Damage, false, "cIsDamage");
            AppendBodyBonus(extra, text, "Attack Speed", body.attackSpeed, bank.AttackSpeed, false, "cIsDamage");
            AppendBodyBonus(extra, text, "Crit Chance", body.crit, bank.CritChance, true, "cIsDamage");
            AppendBodyBonus(extra, text, "Crit Damage", body.critMultiplier, bank.CritDamage, false, "cIsDamage");
            AppendBodyBonus(extra, text, "Armor", body.armor, bank.Armor, false, "cIsHealing");
            AppendBodyBonus(extra, text, "Regen", body.regen, bank.Regen, false, "cIsHealing");
            // Both labels are checked so a Move Speed line is not added when a Speed line already
            // exists.
            if (!HasStatLine(text, "Speed") && !HasStatLine(text, "Move Speed"))
                AppendBodyBonus(extra, text, "Move Speed", body.moveSpeed, bank.MoveSpeed, false, "cIsUtility");
            AppendBodyBonus(extra, text, "Jump Power", body.jumpPower, bank.JumpPower, false, "cIsUtility");
            AppendBodyBonus(extra, text, "Jumps", body.maxJumpCount, bank.ExtraJumps, false, "cIsUtility");
            AppendBodyBonus(extra, text, "Luck", body.master ? body.master.luck : 0f, bank.Luck, false, "cIsUtility");
            // Cooldown and sprint are stored as fractions and multiplied by 100 for display: a
            // banked 0.016 shows as 1.6%.
            AppendProcBonus(extra, text, "Cooldown Reduction", bank.Cooldown * 100f, "cIsUtility");
            AppendBodyBonus(extra, text, "Curse", body.cursePenalty, -bank.CurseReduction, false, null);
            AppendProcBonus(extra, text, "Sprint Speed", bank.SprintSpeed * 100f, "cIsUtility");
            if (bank.FlatReduction > 0.0001f && !HasStatLine(text, "Damage Reduction"))
                AppendStyledLine(extra, "Damage Reduction",
                    FormatAmount(bank.FlatReduction), "cIsHealing");
            // Only built with the scoreboard open; these lines are checked against an empty
            // string, so every nonzero on-hit bonus is written.
            if (includeOnHit)
            {
                var onHit = new System.Text.StringBuilder();
                AppendBodyBonus(onHit, "", "Bleed Chance", body.bleedChance, bank.Bleed, true, "cIsDamage");
                AppendProcBonus(onHit, "", "Collapse", bank.Collapse, "cIsDamage");
                AppendProcBonus(onHit, "", "ATG", bank.Atg, "cIsDamage");
                AppendProcBonus(onHit, "", "Plasma Shrimp", bank.PlasmaShrimp, "cIsDamage");
                AppendProcBonus(onHit, "", "Ukulele", bank.Ukulele, "cIsDamage");
                AppendProcBonus(onHit, "", "Polylute", bank.Polylute, "cIsDamage");
                AppendProcBonus(onHit, "", "Sticky Bomb", bank.StickyBomb, "cIsDamage");
                AppendProcBonus(onHit, "", "Charged Perforator", bank.ChargedPerforator, "cIsDamage");
                AppendProcBonus(onHit, "", "Meat Hook", bank.MeatHook, "cIsDamage");
                AppendProcBonus(onHit, "", "Chronobauble", bank.Chronobauble, "cIsUtility");
                AppendProcBonus(onHit, "", "Tentabauble", bank.Tentabauble, "cIsUtility");
                AppendProcBonus(onHit, "", "Leech", bank.LeechingSeed, "cIsHealing");
                if (bank.CritHeal > 0.0001f)
                    AppendStyledLine(onHit, "Heal on Crit",
                        FormatAmount(bank.CritHeal), "cIsHealing");
                AppendProcBonus(onHit, "", "Explosion", bank.Explosion, "cIsDamage");
                AppendProcBonus(onHit, "", "Stun", bank.Stun, "cIsUtility");
                if (onHit.Length > 0)
                {
                    var onHitText = onHit.ToString().TrimStart('\r', '\n');
                    // The header copies the size of the text's Stats header when there is one, and
                    // the lines are indented beneath it.
                    extra.Append("\n\n" + OnHitHeader(text));
                    extra.Append("\n<indent=0.6em>" + onHitText + "</indent>");
                }
            }
            return extra.Length == 0
                ? text
                : InsertInMargin(text, extra.ToString());
        }

        /// <summary>
        /// Adds straight onto the master's luck; a missing master or a zero bonus is skipped.
        /// </summary>
        private static void ApplyLuck(CharacterMaster master, float bonus)
        {
            if (!master || bonus == 0f)
                return;
            master.luck += bonus;
        }

        /// <summary>
        /// Copies the size tag of a Stats header: &lt;size=120%&gt;Stats&lt;/size&gt; gives
        /// &lt;size=120%&gt;On-Hit&lt;/size&gt;; without such a header, 115% is used.
        /// </summary>
        private static string OnHitHeader(string text)
        {
            var match = System.Text.RegularExpressions.Regex.Match(
                text ?? string.Empty,
                @"<size=([^>]+)>\s*Stats\s*</size>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success
                ? "<size=" + match.Groups[1].Value + ">On-Hit</size>"
                : "<size=115%>On-Hit</size>";
        }

        /// <summary>
        /// Inserts before the last &lt;/margin&gt; so added lines share its indentation. If the
        /// text just before it ends in a line break, one leading newline is dropped to avoid a
        /// blank line; without a margin tag the lines are appended.
        /// </summary>
        private static string InsertInMargin(string text, string extra)
        {
            var index = text.LastIndexOf("</margin>",
                StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                return text + extra;
            if (extra.Length > 0 && extra[0] == '\n' && index > 0 &&
                (text[index - 1] == '\n' || text[index - 1] == '\r'))
                extra = extra.Substring(1);
            return text.Insert(index, extra);
        }

        /// <summary>
        /// Shows the body's total, not the bonus, and only when the bonus is at least 0.0001 in
        /// size and the text has no line for that name.
        /// </summary>
        private static void AppendBodyBonus(System.Text.StringBuilder extra,
            string text, string name, float total, float bonus,
            bool percent, string style)
        {
            if (Mathf.Abs(bonus) < 0.0001f || HasStatLine(text, name))
                return;
            var suffix = percent ? "%" : "";
            AppendStyledLine(extra, name, FormatAmount(total) + suffix, style);
        }

        /// <summary>
        /// Shows the chance itself with a percent sign; values below 0.0001, including negatives,
        /// are skipped.
        /// </summary>
        private static void AppendProcBonus(System.Text.StringBuilder extra,
            string text, string name, float chance, string style)
        {
            if (chance < 0.0001f || HasStatLine(text, name))
                return;
            AppendStyledLine(extra, name, FormatAmount(chance) + "%", style);
        }

        /// <summary>
        /// Every line starts with a newline, so the first one added is separated from the text
        /// before it.
        /// </summary>
        private static void AppendStyledLine(System.Text.StringBuilder extra,
            string name, string value, string style)
        {
            if (!string.IsNullOrEmpty(style))
                value = "<style=" + style + ">" + value + "</style>";
            extra.Append('\n').Append(name).Append(": ").Append(value);
        }

        /// <summary>
        /// Case-insensitive, multiline match of the escaped name followed by optional spaces and a
        /// colon anywhere in a line, so Speed also matches a Move Speed line.
        /// </summary>
        private static bool HasStatLine(string text, string name)
            => !string.IsNullOrEmpty(text) &&
                System.Text.RegularExpressions.Regex.IsMatch(text,
                    @"(?im)^.*" + System.Text.RegularExpressions.Regex.Escape(name) + @"\s*:");

        /// <summary>
        /// Reads the static scoreBoardOpen field by reflection on every call; false when the type
        /// or field is absent or the value is not a bool.
        /// </summary>
        private static bool IsLookingGlassScoreboardOpen()
        {
            var field = _lookingGlassType?.GetField("scoreBoardOpen",
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Static);
            return field?.GetValue(null) is bool open && open;
        }

        /// <summary>
        /// Reads the static cachedUserBody field on every call; null when it is absent or not a
        /// CharacterBody.
        /// </summary>
        private static CharacterBody GetLookingGlassBody()
        {
            var field = _lookingGlassType?.GetField("cachedUserBody",
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Static);
            return field?.GetValue(null) as CharacterBody;
        }

        /// <summary>
        /// Up to two decimals with no trailing zeros: 5 gives 5 and 3.14159 gives 3.14.
        /// </summary>
        private static string FormatAmount(float value)
            => value.ToString("0.##");

        /// <summary>
        /// Elite replaces the normal weight, champion and boss can only raise it through Max, and
        /// elite boss replaces it outright. With defaults, an elite champion gets Max(3, 5) = 5, a
        /// boss 8, and an elite boss 10, and an elite boss gets its own setting even if that is
        /// lowered below 8.
        /// </summary>
        private static float GetEnemyWeight(CharacterBody victim)
        {
            var weight = ConfigOr(_normalWeight, 1f);
            if (victim.isElite)
                weight = ConfigOr(_eliteWeight, 3f);
            if (victim.isChampion)
                weight = Mathf.Max(weight, ConfigOr(_championWeight, 5f));
            if (victim.isBoss)
                weight = Mathf.Max(weight, ConfigOr(_bossWeight, 8f));
            if (victim.isBoss && victim.isElite)
                weight = ConfigOr(_eliteBossWeight, 10f);
            return weight;
        }

        /// <summary>
        /// Bank lookup for other code: false when the artifact is off, the body has no master, the
        /// master is not a player, or no kill has been credited yet.
        /// </summary>
        internal static bool TryGetPlayerBank(CharacterBody body, out StatBank bank)
        {
            bank = null;
            if (!Active || !body || !body.master ||
                !body.master.playerCharacterMasterController)
                return false;
            return Banks.TryGetValue(body.master.GetInstanceID(), out bank);
        }

        /// <summary>
        /// Sets the sprint multiplier to the cached base plus the banked bonus before orig runs.
        /// With base 1.45 and bonus 0.05 every recalculation yields 1.5 instead of growing each
        /// time.
        /// </summary>
        private static void ApplySprintMultiplier(CharacterBody self)
        {
            if (!Active || !self || !self.master ||
                !self.master.playerCharacterMasterController)
                return;
            if (!Banks.TryGetValue(self.master.GetInstanceID(), out var bank) ||
                bank.SprintSpeed <= 0f)
                return;
            var id = self.GetInstanceID();
            if (!BaseSprint.TryGetValue(id, out var baseSprint))
            {
                baseSprint = self.sprintingSpeedMultiplier;
                BaseSprint[id] = baseSprint;
            }
            self.sprintingSpeedMultiplier = baseSprint + bank.SprintSpeed;
        }

        /// <summary>
        /// Subtracts the flat reduction from hits above 1 damage without going below 1: 10 damage
        /// with 3.5 reduction becomes 6.5, and 2 damage with 5 becomes 1. A player bank's value
        /// takes precedence over RecuperationArtifact's.
        /// </summary>
        private static void OnTakeDamage(
            On.RoR2.HealthComponent.orig_TakeDamage orig,
            HealthComponent self, DamageInfo damageInfo)
        {
            if (damageInfo != null && damageInfo.damage > 1f && self && self.body)
            {
                var reduction = 0f;
                if (TryGetPlayerBank(self.body, out var bank))
                    reduction = bank.FlatReduction;
                else if (RecuperationArtifact.TryGetFlatReduction(self.body, out var recuperation))
                    reduction = recuperation;
                if (reduction > 0f)
                    damageInfo.damage = Mathf.Max(1f, damageInfo.damage - reduction);
            }
            orig(self, damageInfo);
        }

        /// <summary>
        /// Lets the game compute stats, then adds banked values for player masters that have a
        /// bank; the sprint multiplier is set first so orig uses it.
        /// </summary>
        private static void OnRecalculateStats(
            On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            ApplySprintMultiplier(self);
            orig(self);
            if (!Active || !self || !self.master ||
                !self.master.playerCharacterMasterController)
                return;
            if (!Banks.TryGetValue(self.master.GetInstanceID(), out var bank))
                return;
            self.maxHealth += bank.Health;
            self.maxShield += bank.Shield;
            self.damage += bank.Damage;
            self.moveSpeed += bank.MoveSpeed;
            self.attackSpeed += bank.AttackSpeed;
            self.crit += bank.CritChance;
            self.critMultiplier += bank.CritDamage;
            self.armor += bank.Armor;
            self.regen += bank.Regen;
            self.bleedChance += bank.Bleed;
            self.jumpPower += bank.JumpPower;
            // Extra jumps go through the setter delegate and are added to the count orig computed.
            if (bank.ExtraJumps > 0)
                SetMaxJumpCount(self, self.maxJumpCount + bank.ExtraJumps);
            // Curse penalty is lowered but never below 1, and left as is when it is already 1 or
            // less.
            if (bank.CurseReduction > 0f && self.cursePenalty > 1f)
                self.cursePenalty = Mathf.Max(1f, self.cursePenalty - bank.CurseReduction);
            ApplyLuck(self.master, bank.Luck);
            if (bank.Cooldown > 0f && self.skillLocator)
            {
                // Scale is floored at 0.25: a banked 0.2 gives 0.8, and 0.9 still gives 0.25.
                var scale = Mathf.Max(0.25f, 1f - bank.Cooldown);
                ApplyCooldownScale(self.skillLocator.primary, scale);
                ApplyCooldownScale(self.skillLocator.secondary, scale);
                ApplyCooldownScale(self.skillLocator.utility, scale);
                ApplyCooldownScale(self.skillLocator.special, scale);
            }
            // Keeps current health within the new max through the networked setter.
            if (self.healthComponent && self.healthComponent.health > self.maxHealth)
                self.healthComponent.Networkhealth = self.maxHealth;
        }

        private static void ApplyCooldownScale(GenericSkill skill, float scale)
        {
            if (skill == null)
                return;
            skill.cooldownScale *= scale;
        }

        /// <summary>
        /// Creates and stores an empty bank the first time a master is credited.
        /// </summary>
        private static StatBank GetOrCreateBank(CharacterMaster master)
        {
            var id = master.GetInstanceID();
            if (!Banks.TryGetValue(id, out var bank))
            {
                bank = new StatBank();
                Banks[id] = bank;
            }
            return bank;
        }

        /// <summary>
        /// Registers the server handler and every client that already exists; clients created later
        /// are registered by OnStartClient.
        /// </summary>
        private static void RegisterBankHandlers()
        {
            if (_bankHandlersRegistered)
                return;
            NetworkServer.RegisterHandler(BankMessageId, OnBankMessage);
            if (NetworkClient.allClients != null)
            {
                foreach (var client in NetworkClient.allClients)
                    client.RegisterHandler(BankMessageId, OnBankMessage);
            }
            _bankHandlersRegistered = true;
        }

        private static void OnStartClient(
            On.RoR2.Networking.NetworkManagerSystem.orig_OnStartClient orig,
            RoR2.Networking.NetworkManagerSystem self, NetworkClient client)
        {
            orig(self, client);
            // Registered after orig so the handler is added to the client orig was given.
            client?.RegisterHandler(BankMessageId, OnBankMessage);
        }

        /// <summary>
        /// After orig adds the user, the server sends that one connection every stored bank whose
        /// master still exists, so a late joiner starts with current bonuses.
        /// </summary>
        private static void OnUserAdded(On.RoR2.Run.orig_OnUserAdded orig,
            Run self, NetworkUser user)
        {
            orig(self, user);
            if (!NetworkServer.active || !user || user.connectionToClient == null)
                return;
            foreach (var pair in Banks)
            {
                var master = FindMaster(pair.Key);
                if (master)
                    SendBank(master, user.connectionToClient.connectionId);
            }
        }

        /// <summary>
        /// Linear scan of live masters to map a stored instance id back to a master; null when none
        /// matches.
        /// </summary>
        private static CharacterMaster FindMaster(int instanceId)
        {
            var masters = CharacterMaster.readOnlyInstancesList;
            for (var index = 0; index < masters.Count; index++)
            {
                var master = masters[index];
                if (master && master.GetInstanceID() == instanceId)
                    return master;
            }
            return null;
        }

        /// <summary>
        /// Server-only; skips masters without a spawned netId or without a bank. A connection id
        /// targets one client, and null sends to all.
        /// </summary>
        private static void SendBank(CharacterMaster master, int? connectionId)
        {
            if (!NetworkServer.active || !master || master.netId.IsEmpty() ||
                !Banks.TryGetValue(master.GetInstanceID(), out var bank))
                return;
            var message = new BankMessage { MasterId = master.netId };
            message.Load(bank);
            if (connectionId.HasValue)
                NetworkServer.SendToClient(connectionId.Value, BankMessageId, message);
            else
                NetworkServer.SendToAll(BankMessageId, message);
        }

        /// <summary>
        /// Ignored wherever the server is active, since that process already holds the bank. A
        /// client copies the received snapshot and stores it, or queues it by netId until the
        /// master appears.
        /// </summary>
        private static void OnBankMessage(NetworkMessage message)
        {
            if (message == null || NetworkServer.active)
                return;
            var received = message.ReadMessage<BankMessage>();
            if (received.MasterId.IsEmpty())
                return;
            var bank = new StatBank();
            bank.CopyFrom(received.Bank);
            // A later message for the same netId replaces an earlier queued one.
            if (!TryStoreBank(received.MasterId, bank))
                PendingBanks[received.MasterId] = bank;
        }

        /// <summary>
        /// Client-only retry driven by Tick; stored ids are collected first and removed after the
        /// loop because a dictionary cannot change while it is enumerated.
        /// </summary>
        private static void ApplyPendingBanks()
        {
            if (PendingBanks.Count == 0 || NetworkServer.active)
                return;
            var stored = new List<NetworkInstanceId>();
            foreach (var pair in PendingBanks)
            {
                if (TryStoreBank(pair.Key, pair.Value))
                    stored.Add(pair.Key);
            }
            for (var index = 0; index < stored.Count; index++)
                PendingBanks.Remove(stored[index]);
        }

        /// <summary>
        /// Maps the netId to a local master, replaces its bank as a whole, and recalculates its
        /// body if one exists; false when the object is not on this client yet.
        /// </summary>
        private static bool TryStoreBank(NetworkInstanceId netId, StatBank bank)
        {
            var gameObject = ClientScene.FindLocalObject(netId);
            var master = gameObject ? gameObject.GetComponent<CharacterMaster>() : null;
            if (!master)
                return false;
            Banks[master.GetInstanceID()] = bank;
            var body = master.GetBody();
            if (body)
                body.RecalculateStats();
            return true;
        }

        /// <summary>
        /// Credit goes first to a player body that dealt the kill, then to the report's owner
        /// master if it is a player, then to the player owning the killer's master through minion
        /// ownership; the player's current body is returned, so an owner without a body gets
        /// nothing.
        /// </summary>
        private static CharacterBody ResolveBeneficiary(DamageReport report)
        {
            if (IsPlayerBody(report.attackerBody))
                return report.attackerBody;
            if (report.attackerOwnerMaster &&
                report.attackerOwnerMaster.playerCharacterMasterController)
                return report.attackerOwnerMaster.GetBody();
            var owner = report.attackerBody?.master?.minionOwnership?.ownerMaster;
            if (owner != null && owner.playerCharacterMasterController)
                return owner.GetBody();
            return null;
        }

        private static bool IsPlayerBody(CharacterBody body)
            => body && body.master && body.master.playerCharacterMasterController;

        /// <summary>
        /// An enemy is not player-controlled, has a team component and is on the Monster, Lunar or
        /// Void team; any other team, or no team component, gives no gain.
        /// </summary>
        private static bool IsEnemy(CharacterBody body)
        {
            if (!body || body.isPlayerControlled || !body.teamComponent)
                return false;
            switch (body.teamComponent.teamIndex)
            {
                case TeamIndex.Monster:
                case TeamIndex.Lunar:
                case TeamIndex.Void:
                    return true;
                default:
                    return false;
            }
        }
    }
}
