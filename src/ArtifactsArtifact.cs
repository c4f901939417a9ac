/*
 * Runs the Artifact of Artifacts. On the server, each stage change builds a candidate list from
 * the artifact catalog, filtered by per-artifact config checkboxes, and rolls one or more picks. A
 * pick that was off is switched on; either way it is recorded as a ZonePick with a doubling
 * exponent. ZonePicks is the shared state: ZoneLevel reads it, and VanillaArtifactDoubling is told
 * through OnBonusChanged whenever it changes. The host serializes ZonePicks into a BonusMessage
 * for all clients, or for one joining user, and clients rebuild their own list from it. Bind must
 * run before RefreshPool can create any checkbox; until then the pool is empty and no roll finds
 * candidates.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using MonoMod.RuntimeDetour;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace GalvoLia
{
    // On every stage change this rolls random picks from the configured pool; picks stay enabled
    // for that zone only. Only the artifacts listed below can ever be selected.
    internal static class ArtifactsArtifact
    {
        /// <summary>
        /// Reused by every roll. It holds each catalog artifact whose checkbox is on, and RollOne
        /// draws from it uniformly.
        /// </summary>
        private static readonly List<ArtifactDef> CandidateBuffer = new List<ArtifactDef>(64);
        /// <summary>
        /// Newly found allowed artifacts that have no checkbox yet. They are sorted by display name
        /// before their options are added.
        /// </summary>
        private static readonly List<ArtifactDef> PendingOptions = new List<ArtifactDef>(64);
        /// <summary>
        /// One config entry per artifact cachedName that has been given a checkbox. Its keys stop
        /// RefreshPool from adding the same option twice.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> Pool = new Dictionary<string, ConfigEntry<bool>>(64);
        /// <summary>
        /// Display names already used by checkboxes. A later artifact with the same display name
        /// gets its cachedName appended.
        /// </summary>
        private static readonly HashSet<string> OptionNames = new HashSet<string>();
        /// <summary>
        /// These names get a checkbox that starts unchecked when the config entry is first created.
        /// A value already saved in the config file still wins.
        /// </summary>
        private static readonly HashSet<string> DisabledByDefault = new HashSet<string>
        {
            "EdTransposition", "EdCooperation", "EdOrder", "EdShuffling", "EdSubsistence"
        };
        private static readonly HashSet<string> Allowed = new HashSet<string>
        {
            "EdTransposition", "EdQuestioning", "EdPiracy", "EdSiphoning", "EdTribute",
            "EdIndefinite", "EdCopulation", "EdAmalgamation", "EdRecuperation", "EdHexes", "EdGambling",
            "EdTenure", "EdAngelDevil", "EdProcession", "EdInvestment", "EdVendor", "EdObliterator",
            "EdPatience", "Glass", "Bomb", "Sacrifice", "EliteOnly", "WeakAssKnees", "WispOnDeath",
            "ShadowClone", "Swarms", "Command",
            "MonsterTeamGainsItems", "Delusion", "Prestige"
        };
        /// <summary>
        /// Fallback display names, keyed by cachedName. DisplayName uses them only when
        /// ArtifactRegistry has no token for the artifact.
        /// </summary>
        private static readonly Dictionary<string, string> VanillaNames = new Dictionary<string, string>
        {
            { "Glass", "Artifact of Glass" }, { "Bomb", "Artifact of Spite" }, { "Sacrifice", "Artifact of Sacrifice" },
            { "Enigma", "Artifact of Enigma" }, { "EliteOnly", "Artifact of Honor" },
            { "RandomSurvivorOnRespawn", "Artifact of Metamorphosis" }, { "WeakAssKnees", "Artifact of Frailty" },
            { "WispOnDeath", "Artifact of Soul" }, { "SingleMonsterType", "Artifact of Kin" },
            { "MixEnemy", "Artifact of Dissonance" }, { "ShadowClone", "Artifact of Vengeance" },
            { "TeamDeath", "Artifact of Death" }, { "Swarms", "Artifact of Swarms" },
            { "Command", "Artifact of Command" }, { "MonsterTeamGainsItems", "Artifact of Evolution" },
            { "FriendlyFire", "Artifact of Chaos" }, { "Devotion", "Artifact of Devotion" },
            { "Delusion", "Artifact of Delusion" }, { "Rebirth", "Artifact of Rebirth" },
            { "Prestige", "Artifact of Prestige" }
        };
        /// <summary>
        /// Starts at -1 so the first RefreshPool always scans, even when the catalog count is 0.
        /// </summary>
        private static int _seenCatalogCount = -1;
        private static ConfigFile _config;
        /// <summary>
        /// The same id is used when registering the server and client handlers and for every send.
        /// </summary>
        private const short BonusMessageId = 24157;
        /// <summary>
        /// Picks for the current zone. On the host it also records which artifacts must be switched
        /// off at cleanup; on clients it is only replaced from received messages.
        /// </summary>
        private static readonly List<ZonePick> ZonePicks = new List<ZonePick>(8);
        /// <summary>
        /// The run that _copies belongs to. When Run.instance differs, the copies are reset to 0
        /// before rolling.
        /// </summary>
        private static Run _countedRun;
        /// <summary>
        /// Extra copies earned this run. Each zone rolls 1 + _copies times.
        /// </summary>
        private static int _copies;
        /// <summary>
        /// True only when the last RollAndEnable reached the rolling loop. PrepareNextBonus copies
        /// it into _prepared.
        /// </summary>
        private static bool _didRoll;
        /// <summary>
        /// Handle of the scene that last received a bonus. int.MinValue means none, so the first
        /// scene always qualifies.
        /// </summary>
        private static int _appliedSceneHandle = int.MinValue;
        /// <summary>
        /// Set when AdvanceStage already rolled for the coming scene. Whichever scene-start hook
        /// runs first consumes it.
        /// </summary>
        private static bool _prepared;
        private static bool _handlersRegistered;

        private struct ZonePick
        {
            public ArtifactDef Def;
            /// <summary>
            /// Exponent, not multiplier: the artifact counts as 2^Doubles, so 0 means x1, 1 means
            /// x2 and 3 means x8.
            /// </summary>
            public int Doubles;
            /// <summary>
            /// True when this code switched the artifact on. ClearStageBonus turns off only these,
            /// so artifacts enabled for the whole run stay on.
            /// </summary>
            public bool Temporary;
        }

        public static void Bind(ConfigFile config)
        {
            // RefreshPool does nothing until this is set.
            _config = config;
        }

        // Doubling multiplier of this artifact's zone pick. 0 when no zone pick is live.
        public static int ZoneLevel(ArtifactDef def)
        {
            var level = 0;
            for (var i = 0; i < ZonePicks.Count; i++)
            {
                if (ZonePicks[i].Def != def)
                {
                    continue;
                }

                // The shift is capped at 8, so a synced value up to 255 still yields at most 256.
                // Example: Doubles 2 gives 1 << 2 = 4.
                var zoneLevel = 1 << Math.Min(ZonePicks[i].Doubles, 8);
                // If the same def appears more than once, the highest level wins.
                if (zoneLevel > level)
                {
                    level = zoneLevel;
                }
            }

            return level;
        }

        public static void RefreshPool()
        {
            if (_config == null)
            {
                return;
            }

            var count = ArtifactCatalog.artifactCount;
            // An unchanged catalog count means there is nothing new to offer, so the scan is
            // skipped.
            if (count == _seenCatalogCount)
            {
                return;
            }

            _seenCatalogCount = count;
            PendingOptions.Clear();
            for (ArtifactIndex i = 0; (int)i < count; i++)
            {
                var def = ArtifactCatalog.GetArtifactDef(i);
                // Only allowed, named artifacts without an existing entry become new options.
                if (def && !string.IsNullOrEmpty(def.cachedName) && Allowed.Contains(def.cachedName) &&
                    !Pool.ContainsKey(def.cachedName))
                {
                    PendingOptions.Add(def);
                }
            }

            // Sorting before AddPoolOption puts each batch of checkboxes in alphabetical order in
            // the settings menu.
            PendingOptions.Sort((a, b) =>
                string.Compare(DisplayName(a), DisplayName(b), StringComparison.OrdinalIgnoreCase));
            for (var i = 0; i < PendingOptions.Count; i++)
            {
                AddPoolOption(PendingOptions[i]);
            }

            SettingsOrder.Apply();
        }

        public static void Hooks()
        {
            On.RoR2.Run.AdvanceStage += OnAdvanceStage;
            On.RoR2.Run.OnUserAdded += OnUserAdded;
            On.RoR2.SceneDirector.Start += OnSceneDirectorStart;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient += OnStartClient;
            Stage.onServerStageBegin += OnServerStageBegin;
            Run.onServerGameOver += OnServerGameOver;
            // Registration is guarded by _handlersRegistered, so calling Hooks again does not
            // register the handlers twice.
            RegisterHandlers();
        }

        public static void Unhooks()
        {
            On.RoR2.Run.AdvanceStage -= OnAdvanceStage;
            On.RoR2.Run.OnUserAdded -= OnUserAdded;
            On.RoR2.SceneDirector.Start -= OnSceneDirectorStart;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient -= OnStartClient;
            Stage.onServerStageBegin -= OnServerStageBegin;
            Run.onServerGameOver -= OnServerGameOver;
            // Clearing with notify turns off this zone's temporary artifacts on the host and sends
            // an empty list to clients. The counters are then reset so the next run starts fresh.
            ClearStageBonus();
            _copies = 0;
            _countedRun = null;
            _prepared = false;
            _appliedSceneHandle = int.MinValue;
        }

        // Clear the zone bonus and the extra Artifacts copies at game over.
        private static void OnServerGameOver(Run run, GameEndingDef ending)
        {
            // A normal clear also syncs, so clients drop their zone picks.
            ClearStageBonus();
            _copies = 0;
            _countedRun = null;
            _prepared = false;
            _appliedSceneHandle = int.MinValue;
        }

        // Roll the next zone's bonus during the stage transition, before clients reload the scene.
        private static void OnAdvanceStage(On.RoR2.Run.orig_AdvanceStage orig, Run self, SceneDef nextScene)
        {
            // A null next scene means there is no destination, so nothing is rolled.
            if (nextScene)
            {
                PrepareNextBonus();
            }

            // The roll runs before orig so the picks already exist when the transition proceeds.
            orig(self, nextScene);
        }

        // Applies the bonus for the new scene unless one was already prepared during the transition.
        private static void OnSceneDirectorStart(On.RoR2.SceneDirector.orig_Start orig, SceneDirector self)
        {
            // Accepting a prepared bonus records this scene's handle. That stops the later
            // ApplyZoneBonus call for the same scene from rolling a second time.
            if (!AcceptPreparedBonus())
            {
                ApplyZoneBonus();
            }

            orig(self);
        }

        // Fallback when AdvanceStage isn't the path in use.
        private static void OnServerStageBegin(Stage stage)
        {
            // The second of the two scene-start hooks finds the same handle in ApplyZoneBonus and
            // returns without rolling.
            if (AcceptPreparedBonus())
            {
                return;
            }

            ApplyZoneBonus();
        }

        private static void PrepareNextBonus()
        {
            if (!NetworkServer.active || !RunArtifactManager.instance)
            {
                return;
            }

            RollAndEnable();
            // When no roll happened (the artifact is off or the pool is empty), _prepared stays
            // false, so the scene-start hooks try again.
            _prepared = _didRoll;
        }

        private static bool AcceptPreparedBonus()
        {
            if (!_prepared || !NetworkServer.active)
            {
                return false;
            }

            _prepared = false;
            // Stores the active scene as already served, as ApplyZoneBonus would.
            _appliedSceneHandle = SceneManager.GetActiveScene().handle;
            return true;
        }

        private static void ApplyZoneBonus()
        {
            if (!NetworkServer.active || !RunArtifactManager.instance)
            {
                return;
            }

            var handle = SceneManager.GetActiveScene().handle;
            // Makes ApplyZoneBonus idempotent per scene: at most one roll for each scene handle.
            if (_appliedSceneHandle == handle)
            {
                return;
            }

            _appliedSceneHandle = handle;
            RollAndEnable();
        }

        // One roll per copy, and every roll can be Artifacts itself: each landing earns the player
        // one more permanent copy, so the next zone rolls one more time.
        private static void RollAndEnable()
        {
            // The previous zone's temporary enables are removed without a sync; the final state is
            // sent once at the end.
            ClearStageBonus(false);
            _didRoll = false;
            if (!ReferenceEquals(Run.instance, _countedRun))
            {
                _countedRun = Run.instance;
                _copies = 0;
            }

            // Even with nothing to roll, SyncBonus sends the now-empty list so clients clear
            // theirs.
            if (!ArtifactRegistry.IsEnabled(ArtifactRegistry.Artifacts) || !RunArtifactManager.instance ||
                ArtifactCatalog.artifactCount <= 0)
            {
                SyncBonus();
                return;
            }

            CandidateBuffer.Clear();
            // The Artifact of Artifacts itself becomes a candidate only if its own checkbox is on.
            for (ArtifactIndex i = 0; (int)i < ArtifactCatalog.artifactCount; i++)
            {
                var def = ArtifactCatalog.GetArtifactDef(i);
                if (!def || !PoolAllows(def))
                {
                    continue;
                }

                CandidateBuffer.Add(def);
            }

            if (CandidateBuffer.Count == 0)
            {
                SyncBonus();
                return;
            }

            // The count is fixed before the loop, so copies gained during these rolls only add
            // rolls from the next zone. Example: _copies 2 gives 3 rolls.
            var rolls = 1 + _copies;
            for (var i = 0; i < rolls; i++)
            {
                RollOne();
            }
            _didRoll = true;
            // Notified once, after all rolls, before the state is synced.
            VanillaArtifactDoubling.OnBonusChanged();

            SyncBonus();
        }

        private static void RollOne()
        {
            // Random.Range with int bounds excludes the upper bound, giving an index from 0 to
            // Count - 1. Draws are with replacement, so the same artifact can land twice in one
            // zone.
            var pick = CandidateBuffer[UnityEngine.Random.Range(0, CandidateBuffer.Count)];

            // Landing on Artifacts adds a copy instead of a zone pick.
            if (pick == ArtifactRegistry.Artifacts)
            {
                _copies++;
                Announce("permanently added another Artifact of Artifacts (" + (1 + _copies) +
                    " total). Each copy rolls on its own from the next zone.");
                return;
            }

            var existing = FindZone(pick);
            if (existing >= 0)
            {
                // Selecting the same artifact twice in one zone doubles that artifact again.
                var zone = ZonePicks[existing];
                // Example: a pick that started off is x1 (Doubles 0); the same pick again becomes
                // x2 (Doubles 1). The exponent stops at 8.
                zone.Doubles = Math.Min(zone.Doubles + 1, 8);
                ZonePicks[existing] = zone;
                Announce("doubled <color=#ffffff>" + ChatName(pick) +
                    "</color> again (x" + (1 << zone.Doubles) + ").");
                return;
            }

            // If it is already enabled for the run, this pick doubles it instead.
            var wasOn = RunArtifactManager.instance.IsArtifactEnabled(pick);
            var wasTemporary = false;
            if (!wasOn)
            {
                RunArtifactManager.instance.SetArtifactEnabledServer(pick, true);
                wasTemporary = true;
            }

            ZonePicks.Add(new ZonePick { Def = pick, Doubles = wasOn ? 1 : 0, Temporary = wasTemporary });
            Announce(wasOn
                ? "doubled <color=#ffffff>" + ChatName(pick) + "</color> this zone!"
                : "invoked <color=#ffffff>" + ChatName(pick) + "</color> this zone!");
        }

        private static int FindZone(ArtifactDef def)
        {
            for (var i = 0; i < ZonePicks.Count; i++)
            {
                if (ZonePicks[i].Def == def)
                {
                    return i;
                }
            }

            // -1 signals no existing pick for this def.
            return -1;
        }

        private static void Announce(string message)
        {
            // The message is broadcast in chat to every player with a fixed coloured prefix.
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                { baseToken = "<color=#e6c35c>Artifact of Artifacts</color> " + message });
        }

        private static string ChatName(ArtifactDef pick)
        {
            var localized = Language.GetString(pick.nameToken);
            // When localization returns an empty string or the raw token, the cachedName is shown
            // instead.
            return string.IsNullOrEmpty(localized) || localized == pick.nameToken ? pick.cachedName : localized;
        }

        private static bool PoolAllows(ArtifactDef def)
        {
            // Refreshing here lets artifacts registered after startup get checkboxes. The call is
            // cheap when the catalog count has not changed.
            RefreshPool();
            return def && !string.IsNullOrEmpty(def.cachedName) && Allowed.Contains(def.cachedName) &&
                Pool.TryGetValue(def.cachedName, out var entry) && entry.Value;
        }

        private static void AddPoolOption(ArtifactDef def)
        {
            var desc = def == ArtifactRegistry.Artifacts
                ? "When selected, permanently add another Artifact of Artifacts. Each copy rolls on its own."
                : "Allow Artifact of Artifacts to select this. The host's settings decide the pool.";
            // The entry is stored in the "Artifacts" section under the cachedName. It defaults to
            // true unless the name is in DisabledByDefault.
            var entry = _config.Bind("Artifacts", def.cachedName, !DisabledByDefault.Contains(def.cachedName), desc);
            Pool[def.cachedName] = entry;
            var displayName = DisplayName(def);
            // Example: two artifacts that both display as "Foo" become "Foo" and "Foo
            // (cachedName)".
            if (!OptionNames.Add(displayName))
            {
                displayName = displayName + " (" + def.cachedName + ")";
                OptionNames.Add(displayName);
            }
            ModSettingsManager.AddOption(new CheckBoxOption(entry,
                new CheckBoxConfig { name = displayName, description = desc, category = "Artifacts" }));
        }

        private static string DisplayName(ArtifactDef def)
        {
            // Lookup order: the registry token, the vanilla name table, the localized name token,
            // the cachedName, and finally the literal "Artifact".
            if (ArtifactRegistry.TryGetToken(def.nameToken, out var registered) &&
                !string.IsNullOrEmpty(registered))
            {
                return registered;
            }

            if (!string.IsNullOrEmpty(def.cachedName) && VanillaNames.TryGetValue(def.cachedName, out var vanilla))
            {
                return vanilla;
            }

            var lang = Language.GetString(def.nameToken);
            if (!string.IsNullOrEmpty(lang) && lang != def.nameToken)
            {
                return lang;
            }

            return string.IsNullOrEmpty(def.cachedName) ? "Artifact" : def.cachedName;
        }

        // --- Host-authored zone bonus sync (host sends, clients apply) ---
        private sealed class BonusMessage : MessageBase
        {
            /// <summary>
            /// Wire layout: Count, then for each entry an int artifact index followed by a byte
            /// doubling exponent.
            /// </summary>
            public int Count;
            public int[] Indexes = Array.Empty<int>();
            public byte[] Doubled = Array.Empty<byte>();

            public override void Serialize(NetworkWriter writer)
            {
                // Indexes and Doubled must hold at least Count entries. SyncBonus builds both with
                // exactly Count.
                writer.Write(Count);
                for (var i = 0; i < Count; i++)
                {
                    writer.Write(Indexes[i]);
                    writer.Write(Doubled[i]);
                }
            }

            public override void Deserialize(NetworkReader reader)
            {
                Count = reader.ReadInt32();
                // A received count is clamped to the range 0 to 128 before any arrays are
                // allocated.
                if (Count < 0) Count = 0;
                if (Count > 128) Count = 128;
                Indexes = new int[Count];
                Doubled = new byte[Count];
                for (var i = 0; i < Count; i++)
                {
                    Indexes[i] = reader.ReadInt32();
                    Doubled[i] = reader.ReadByte();
                }
            }
        }

        private static void ClearStageBonus(bool notify = true)
        {
            // Only the host touches run artifact state. Clients just empty their list.
            if (RunArtifactManager.instance && NetworkServer.active)
            {
                for (var i = 0; i < ZonePicks.Count; i++)
                {
                    if (ZonePicks[i].Temporary && ZonePicks[i].Def)
                    {
                        RunArtifactManager.instance.SetArtifactEnabledServer(ZonePicks[i].Def, false);
                    }
                }
            }

            ZonePicks.Clear();
            VanillaArtifactDoubling.OnBonusChanged();
            if (notify)
            {
                SyncBonus();
            }
        }

        /// <summary>
        /// Registers on the server and on clients that already exist. Clients created later are
        /// covered by OnStartClient.
        /// </summary>
        private static void RegisterHandlers()
        {
            if (_handlersRegistered)
            {
                return;
            }

            NetworkServer.RegisterHandler(BonusMessageId, OnBonusMessage);

            if (NetworkClient.allClients != null)
            {
                foreach (var client in NetworkClient.allClients)
                {
                    client.RegisterHandler(BonusMessageId, OnBonusMessage);
                }
            }

            _handlersRegistered = true;
        }

        private static void OnStartClient(On.RoR2.Networking.NetworkManagerSystem.orig_OnStartClient orig,
            RoR2.Networking.NetworkManagerSystem self, NetworkClient client)
        {
            orig(self, client);
            // Every newly started client gets the handler after the original setup runs.
            client?.RegisterHandler(BonusMessageId, OnBonusMessage);
        }

        private static void OnUserAdded(On.RoR2.Run.orig_OnUserAdded orig, Run self, NetworkUser user)
        {
            orig(self, user);
            if (!NetworkServer.active || !user || user.connectionToClient == null)
            {
                return;
            }

            // A joining user receives the current picks on their own connection only.
            SyncBonus(user.connectionToClient.connectionId);
        }

        private static void OnBonusMessage(NetworkMessage message)
        {
            // The host already holds the authoritative list, so it ignores this message.
            if (message == null || NetworkServer.active)
            {
                return;
            }

            var msg = message.ReadMessage<BonusMessage>();
            ZonePicks.Clear();
            var count = msg.Count;
            if (count > 128) count = 128;
            for (var i = 0; i < count; i++)
            {
                // Indexes are resolved against the local catalog, and entries that resolve to no
                // def are skipped.
                var def = ArtifactCatalog.GetArtifactDef((ArtifactIndex)msg.Indexes[i]);
                if (!def)
                {
                    continue;
                }

                // Client picks are never Temporary, because clients do not switch artifacts on or
                // off.
                ZonePicks.Add(new ZonePick { Def = def, Doubles = msg.Doubled[i], Temporary = false });
            }
            VanillaArtifactDoubling.OnBonusChanged();
        }

        private static void SyncBonus(int? connectionId = null)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            var count = ZonePicks.Count;
            var indexes = new int[count];
            var doubled = new byte[count];
            for (var i = 0; i < count; i++)
            {
                // -1 stands in for a pick whose def no longer exists.
                indexes[i] = ZonePicks[i].Def ? (int)ZonePicks[i].Def.artifactIndex : -1;
                // Doubles is clamped to fit the byte field.
                doubled[i] = (byte)Math.Min(ZonePicks[i].Doubles, Byte.MaxValue);
            }

            var msg = new BonusMessage { Count = count, Indexes = indexes, Doubled = doubled };

            // A connection id targets a single joining client; with no id the state goes to every
            // client.
            if (connectionId.HasValue)
            {
                NetworkServer.SendToClient(connectionId.Value, BonusMessageId, msg);
            }
            else
            {
                NetworkServer.SendToAll(BonusMessageId, msg);
            }
        }
    }
}
