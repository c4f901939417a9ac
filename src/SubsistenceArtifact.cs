/*
 * Turns each tracked player's health, shield and barrier into a shrinking pool: their maxima are
 * enlarged by a configured multiplier, and enemy hits lower them for good by what each pool
 * actually lost. The TakeDamage hook pushes a snapshot of the victim's pools onto a stack. The
 * server damage-dealt handler splits the hit across barrier, shield and health using that snapshot
 * and adds the result to the master's Wound. The RecalculateStats hook then rebuilds each body's
 * maxima as tracked maxima minus those losses. Wounds sit in a static dictionary keyed by master
 * network ID, and the server sends them to clients through a custom message, including late
 * joiners.
 */
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2.Networking;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia
{
    internal static class SubsistenceArtifact
    {
        /// <summary>
        /// Health, Shield and Barrier hold losses summed from enemy hits. The Tracked fields hold
        /// the maxima before those losses and are rewritten on every multiplied stat recalculation.
        /// A TrackedHealth of 0 marks a wound whose maxima have not been recorded yet.
        /// </summary>
        sealed class Wound
        {
            public float Health;
            public float Shield;
            public float Barrier;
            public float TrackedHealth;
            public float TrackedShield;
            public float TrackedBarrier;
        }

        /// <summary>
        /// Pool values of one HealthComponent taken just before TakeDamage runs, clamped to be
        /// non-negative. Consumed lets only one damage report charge a wound from this snapshot.
        /// </summary>
        sealed class PoolSnapshot
        {
            public HealthComponent Component;
            public float Health;
            public float Shield;
            public float Barrier;
            public bool Consumed;
        }

        /// <summary>
        /// Carries only the three losses, and each receiver rebuilds tracked maxima on its next
        /// stat recalculation. Deserialize must read the fields in the same order Serialize writes
        /// them.
        /// </summary>
        sealed class WoundMessage : MessageBase
        {
            public NetworkInstanceId NetId;
            public float Health;
            public float Shield;
            public float Barrier;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(NetId);
                writer.Write(Health);
                writer.Write(Shield);
                writer.Write(Barrier);
            }

            public override void Deserialize(NetworkReader reader)
            {
                NetId = reader.ReadNetworkId();
                Health = reader.ReadSingle();
                Shield = reader.ReadSingle();
                Barrier = reader.ReadSingle();
            }
        }

        /// <summary>
        /// Server and client handlers are registered under this ID, so both ends must use the same
        /// value.
        /// </summary>
        const short WoundMessageId = 24145;
        /// <summary>
        /// Keyed by the master's netId rather than by the body, so a wound outlives any single body
        /// of that master.
        /// </summary>
        static readonly Dictionary<NetworkInstanceId, Wound> Wounds = new Dictionary<NetworkInstanceId, Wound>();
        /// <summary>
        /// A stack, so a TakeDamage nested inside another keeps its own snapshot; the damage
        /// handler only reads the top entry and checks that it belongs to the victim.
        /// </summary>
        static readonly Stack<PoolSnapshot> Snapshots = new Stack<PoolSnapshot>();
        /// <summary>
        /// When this is null, barrier reads fall back to the caller's value and barrier writes do
        /// nothing.
        /// </summary>
        static readonly PropertyInfo MaxBarrierProperty = typeof(CharacterBody).GetProperty("maxBarrier", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        static ConfigEntry<float> _poolPercent;
        static bool _handlersRegistered;

        /// <summary>
        /// The accepted range of 100 to 10000 percent gives a pool factor of 1 to 100 in
        /// GetMultiplier.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _poolPercent = config.Bind(
                "Subsistence",
                "PoolPercent",
                1000f,
                new ConfigDescription(
                    "Percent of base health, shield, and barrier at the start of the run. Each double adds this percent again.",
                    new AcceptableValueRange<float>(100f, 10000f)));
        }

        public static void RegisterSettings()
        {
            ModSettingsManager.AddOption(new StepSliderOption(_poolPercent, new StepSliderConfig
            {
                min = 100f,
                max = 10000f,
                increment = 50f,
                FormatString = "{0:0}%",
                name = "Pool multiplier",
                description = "Percent of base health, shield, and barrier. Doubled artifacts square this multiplier.",
                category = "Subsistence"
            }));
        }

        public static void Hooks()
        {
            On.RoR2.CharacterBody.RecalculateStats += OnRecalculateStats;
            On.RoR2.HealthComponent.TakeDamage += OnTakeDamage;
            On.RoR2.CharacterMaster.Respawn_refRespawnArgs += OnRespawn;
            On.RoR2.Run.OnUserAdded += OnUserAdded;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient += OnStartClient;
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            RegisterHandlers();
        }

        public static void Unhooks()
        {
            On.RoR2.CharacterBody.RecalculateStats -= OnRecalculateStats;
            On.RoR2.HealthComponent.TakeDamage -= OnTakeDamage;
            On.RoR2.CharacterMaster.Respawn_refRespawnArgs -= OnRespawn;
            On.RoR2.Run.OnUserAdded -= OnUserAdded;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient -= OnStartClient;
            GlobalEventManager.onServerDamageDealt -= OnServerDamageDealt;
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            Wounds.Clear();
            Snapshots.Clear();
        }

        static void OnRunStart(Run run)
        {
            Wounds.Clear();
            RegisterHandlers();
        }

        static void OnRunDestroy(Run run)
        {
            Wounds.Clear();
            Snapshots.Clear();
        }

        /// <summary>
        /// The flag makes repeat calls, from Hooks and from each run start, do nothing. Clients
        /// that already exist get the handler here.
        /// </summary>
        static void RegisterHandlers()
        {
            if (_handlersRegistered)
            {
                return;
            }

            NetworkServer.RegisterHandler(WoundMessageId, OnWoundMessage);
            if (NetworkClient.allClients != null)
            {
                foreach (NetworkClient client in NetworkClient.allClients)
                {
                    client.RegisterHandler(WoundMessageId, OnWoundMessage);
                }
            }
            _handlersRegistered = true;
        }

        /// <summary>
        /// Clients started after the first registration get the handler here, because
        /// RegisterHandlers returns early once its flag is set.
        /// </summary>
        static void OnStartClient(
            On.RoR2.Networking.NetworkManagerSystem.orig_OnStartClient orig,
            NetworkManagerSystem self,
            NetworkClient client)
        {
            orig(self, client);
            client?.RegisterHandler(WoundMessageId, OnWoundMessage);
        }

        /// <summary>
        /// Scales base and per-level max health before the original recalculation, then swaps the
        /// resulting maxima for tracked maxima minus wound losses, and takes back any refill the
        /// recalculation added beyond the growth of the maximum.
        /// </summary>
        static void OnRecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            float mult = GetMultiplier(self);
            // A multiplier of 1 or less leaves the body entirely to the original method, so no
            // tracked maxima are stored and no losses are applied on this path.
            if (mult <= 1f)
            {
                orig(self);
                return;
            }

            float origBaseMax = self.baseMaxHealth;
            float origLevelMax = self.levelMaxHealth;
            // Both fields are restored in finally, so the scaling applies only inside this call
            // and never compounds across recalculations.
            self.baseMaxHealth *= mult;
            self.levelMaxHealth *= mult;
            try
            {
                HealthComponent health = self.healthComponent;
                // Captured before orig: these maxima are the ones the previous pass applied, after
                // losses, and they let RemoveFill measure how far the maximum really moved.
                float healthBeforeNormal = health ? health.health : 0f;
                float shieldBeforeNormal = health ? health.shield : 0f;
                float healthMaxBeforeNormal = self.maxHealth;
                float shieldMaxBeforeNormal = self.maxShield;
                orig(self);

                Wound wound = FindWound(self.master);
                if (wound == null)
                {
                    wound = new Wound();
                }
                // Overwritten on every pass, so item changes move the tracked maxima while the
                // recorded losses stay the same.
                wound.TrackedHealth = Mathf.Max(1f, self.maxHealth);
                wound.TrackedShield = Mathf.Max(0f, self.maxShield);
                // If maxBarrier cannot be read, the tracked barrier falls back to tracked health
                // plus shield.
                wound.TrackedBarrier = Mathf.Max(0f, ReadMaxBarrier(self, wound.TrackedHealth + wound.TrackedShield));
                // A wound is stored only when the master has a netId; otherwise it is a throwaway
                // used for this pass alone.
                if (self.master && !self.master.netId.IsEmpty())
                {
                    Wounds[self.master.netId] = wound;
                }

                float healthMax = MaxHealthAfterLoss(wound);
                float shieldMax = MaxShieldAfterLoss(wound);
                float barrierMax = MaxBarrierAfterLoss(wound);
                self.maxHealth = healthMax;
                OverwriteShieldAndBarrier(self, shieldMax, barrierMax);

                if (!health)
                {
                    return;
                }
                // Health and shield are clamped to the new maxima, and barrier only needs capping.
                RemoveFill(health, healthBeforeNormal, health.health, healthMaxBeforeNormal, healthMax, true);
                RemoveFill(health, shieldBeforeNormal, health.shield, shieldMaxBeforeNormal, shieldMax, false);
                if (health.barrier > barrierMax)
                {
                    health.Networkbarrier = barrierMax;
                }
            }
            finally
            {
                self.baseMaxHealth = origBaseMax;
                self.levelMaxHealth = origLevelMax;
            }
        }

        /// <summary>
        /// A mid-stage revive wipes the master's wound before the body is built, so the new body
        /// recalculates from full pools. Clients are then sent an empty wound to reset their copy.
        /// </summary>
        static CharacterBody OnRespawn(
            On.RoR2.CharacterMaster.orig_Respawn_refRespawnArgs orig,
            CharacterMaster self,
            ref CharacterMaster.RespawnArgs args)
        {
            bool clearedForFreshSpawn = args.wasRevivedMidStage && self && !self.netId.IsEmpty();
            if (clearedForFreshSpawn)
            {
                Wounds.Remove(self.netId);
            }

            CharacterBody body = orig(self, ref args);
            if (clearedForFreshSpawn)
            {
                SendWound(self.netId, new Wound(), null);
            }
            return body;
        }

        // Capture the health/shield/barrier pools before vanilla consumes them.
        static void OnTakeDamage(
            On.RoR2.HealthComponent.orig_TakeDamage orig,
            HealthComponent self,
            DamageInfo damageInfo)
        {
            // Only the server tracks pools, and only for player-controlled bodies on the Player
            // team while the artifact is active; everything else passes straight through.
            if (!NetworkServer.active || !IsActive || !IsTrackedPlayer(self != null ? self.body : null))
            {
                orig(self, damageInfo);
                return;
            }

            Snapshots.Push(new PoolSnapshot
            {
                Component = self,
                Health = Mathf.Max(0f, self.health),
                Shield = Mathf.Max(0f, self.shield),
                Barrier = Mathf.Max(0f, self.barrier)
            });
            // finally pops the snapshot even if orig throws, so the stack cannot grow past the
            // calls still in progress.
            try
            {
                orig(self, damageInfo);
            }
            finally
            {
                // The stack may already be empty if run teardown or Unhooks cleared it during
                // orig.
                if (Snapshots.Count > 0)
                {
                    Snapshots.Pop();
                }
            }
        }

        /// <summary>
        /// Charges the hit to the victim's wound using the snapshot pushed by the TakeDamage hook;
        /// with no snapshot on the stack, the hit is ignored.
        /// </summary>
        static void OnServerDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || !IsActive || report == null || report.damageDealt <= 0f ||
                Snapshots.Count == 0)
            {
                return;
            }
            PoolSnapshot snapshot = Snapshots.Peek();
            // The top snapshot must belong to this victim and must not have been used yet, and
            // only enemy attacks count.
            if (snapshot.Consumed || snapshot.Component != report.victim || !IsEnemyAttack(report))
            {
                return;
            }
            snapshot.Consumed = true;

            CharacterBody body = report.victimBody;
            if (!body || !body.master)
            {
                return;
            }

            // Damage drains barrier first, then shield, then health, each capped by the pre-hit
            // amount. For example, with barrier 20, shield 30, health 100 and a hit of 70, losses
            // are 20, 30 and 20; damage beyond the total of all three is dropped.
            float remaining = report.damageDealt;
            float barrierDamage = Mathf.Min(snapshot.Barrier, remaining);
            remaining -= barrierDamage;
            float shieldDamage = Mathf.Min(snapshot.Shield, remaining);
            remaining -= shieldDamage;
            float healthDamage = Mathf.Min(snapshot.Health, Mathf.Max(0f, remaining));
            if (healthDamage <= 0f && shieldDamage <= 0f && barrierDamage <= 0f)
            {
                return;
            }

            Wound wound = GetOrCreateWound(body.master);
            // Must run before this hit is added, so a fresh wound records maxima without this
            // damage.
            RememberTrackedPools(body, wound);
            wound.Health += healthDamage;
            wound.Shield += shieldDamage;
            wound.Barrier += barrierDamage;

            // Maxima and current values change right away instead of waiting for the next
            // recalculation, and every client gets the new totals.
            body.maxHealth = MaxHealthAfterLoss(wound);
            OverwriteShieldAndBarrier(body, MaxShieldAfterLoss(wound), MaxBarrierAfterLoss(wound));
            ClampToMax(body);
            SendWound(body.master.netId, wound, null);
        }

        /// <summary>
        /// After the original handling, replays every stored wound to the new user's connection
        /// only.
        /// </summary>
        static void OnUserAdded(On.RoR2.Run.orig_OnUserAdded orig, Run self, NetworkUser user)
        {
            orig(self, user);
            if (!NetworkServer.active || !user || user.connectionToClient == null)
            {
                return;
            }

            foreach (KeyValuePair<NetworkInstanceId, Wound> pair in Wounds)
            {
                SendWound(pair.Key, pair.Value, user.connectionToClient.connectionId);
            }
        }

        static void OnWoundMessage(NetworkMessage message)
        {
            // On a host the server already holds the real wounds, so incoming messages are ignored
            // there.
            if (message == null || NetworkServer.active)
            {
                return;
            }
            WoundMessage wound = message.ReadMessage<WoundMessage>();
            if (wound.NetId.IsEmpty())
            {
                return;
            }
            // The wound is replaced, with tracked maxima at 0; the recalculation below fills them
            // in from the body's current stats.
            Wounds[wound.NetId] = new Wound
            {
                Health = wound.Health,
                Shield = wound.Shield,
                Barrier = wound.Barrier
            };

            // Recalculate so the synchronized wound is applied to the body.
            GameObject masterObject = NetworkClient.active ? ClientScene.FindLocalObject(wound.NetId) : null;
            CharacterMaster master = masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
            CharacterBody body = master ? master.GetBody() : null;
            if (body)
            {
                body.RecalculateStats();
            }
        }

        /// <summary>
        /// A null connectionId sends to all clients, and a value sends to that connection only.
        /// Does nothing off the server.
        /// </summary>
        static void SendWound(NetworkInstanceId netId, Wound wound, int? connectionId)
        {
            if (!NetworkServer.active || netId.IsEmpty() || wound == null)
            {
                return;
            }

            WoundMessage message = new WoundMessage
            {
                NetId = netId,
                Health = wound.Health,
                Shield = wound.Shield,
                Barrier = wound.Barrier
            };
            if (connectionId.HasValue)
            {
                NetworkServer.SendToClient(connectionId.Value, WoundMessageId, message);
            }
            else
            {
                NetworkServer.SendToAll(WoundMessageId, message);
            }
        }

        static bool IsActive => ArtifactRegistry.IsEffectivelyEnabled(ArtifactRegistry.Subsistence);

        /// <summary>
        /// Returns 1 for bodies that are not tracked players or when the effect level is 0 or less.
        /// Otherwise it returns the pool factor times the bit length of the effect level.
        /// </summary>
        static float GetMultiplier(CharacterBody body)
        {
            if (!IsTrackedPlayer(body))
            {
                return 1f;
            }

            int effectLevel = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Subsistence);
            // With the default 1000 percent the pool factor is 10; the 0.01 floor keeps it
            // positive.
            float pool = Mathf.Max(0.01f, (_poolPercent != null ? _poolPercent.Value : 1000f) / 100f);
            if (effectLevel <= 0)
            {
                return 1f;
            }

            // Counts how many times the level can be halved before reaching 1, plus one: level 1
            // gives 1, level 2 or 3 gives 2, and level 4 gives 3. At the default pool, level 2
            // gives 20.
            int powerOfTwo = 1;
            for (int value = effectLevel; value > 1; value >>= 1)
            {
                powerOfTwo++;
            }
            return pool * powerOfTwo;
        }

        static bool IsTrackedPlayer(CharacterBody body)
        {
            return body && body.isPlayerControlled && body.teamComponent &&
                   body.teamComponent.teamIndex == TeamIndex.Player;
        }

        /// <summary>
        /// Rejects fall damage, hits with no attacker body, self-damage, attackers on the None or
        /// Player team, and attackers on the victim's own team.
        /// </summary>
        static bool IsEnemyAttack(DamageReport report)
        {
            if (report.isFallDamage || !report.attackerBody || report.attackerBody == report.victimBody)
            {
                return false;
            }
            if (report.attackerTeamIndex == TeamIndex.None || report.attackerTeamIndex == TeamIndex.Player)
            {
                return false;
            }

            return report.attackerTeamIndex != report.victimTeamIndex;
        }

        static Wound FindWound(CharacterMaster master)
        {
            Wound wound;
            if (!master || master.netId.IsEmpty())
            {
                return null;
            }
            Wounds.TryGetValue(master.netId, out wound);
            return wound;
        }

        static Wound GetOrCreateWound(CharacterMaster master)
        {
            Wound wound = FindWound(master);
            if (wound != null)
            {
                return wound;
            }
            wound = new Wound();
            Wounds[master.netId] = wound;
            return wound;
        }

        /// <summary>
        /// The barrier cap is read with the current barrier as fallback, so a failed read never
        /// lowers barrier.
        /// </summary>
        static void ClampToMax(CharacterBody body)
        {
            HealthComponent health = body.healthComponent;
            if (!health)
            {
                return;
            }
            if (health.health > body.maxHealth)
            {
                health.Networkhealth = body.maxHealth;
            }
            if (health.shield > body.maxShield)
            {
                health.Networkshield = body.maxShield;
            }
            if (MaxBarrierProperty != null)
            {
                float barrierMax = ReadMaxBarrier(body, health.barrier);
                if (health.barrier > barrierMax)
                {
                    health.Networkbarrier = barrierMax;
                }
            }
        }

        /// <summary>
        /// Runs only for a wound with no maxima yet, and rebuilds the unwounded maxima by adding
        /// existing losses back onto the body's current maxima.
        /// </summary>
        static void RememberTrackedPools(CharacterBody body, Wound wound)
        {
            if (wound.TrackedHealth > 0f)
            {
                return;
            }
            wound.TrackedHealth = Mathf.Max(1f, body.maxHealth + wound.Health);
            wound.TrackedShield = Mathf.Max(0f, body.maxShield + wound.Shield);
            float tracked = wound.TrackedHealth + wound.TrackedShield;
            wound.TrackedBarrier = Mathf.Max(0f, ReadMaxBarrier(body, tracked) + wound.Barrier);
        }

        /// <summary>
        /// Floored at 1, so even a fully wounded player keeps one point of max health; shield and
        /// barrier can reach 0.
        /// </summary>
        static float MaxHealthAfterLoss(Wound wound)
        {
            return Mathf.Max(1f, wound.TrackedHealth - wound.Health);
        }

        static float MaxShieldAfterLoss(Wound wound)
        {
            return Mathf.Max(0f, wound.TrackedShield - wound.Shield);
        }

        static float MaxBarrierAfterLoss(Wound wound)
        {
            return Mathf.Max(0f, wound.TrackedBarrier - wound.Barrier);
        }

        static void OverwriteShieldAndBarrier(CharacterBody body, float maxShield, float maxBarrier)
        {
            body.maxShield = maxShield;
            WriteMaxBarrier(body, maxBarrier);
        }

        /// <summary>
        /// Keeps only as much of the refill from the recalculation as the maximum grew. For
        /// example, with before 50, after 80, old max 100 and new max 110, the refill is 30 against
        /// a growth of 10, so health becomes 60. The result is then clamped to between 0 and
        /// newMax.
        /// </summary>
        static void RemoveFill(HealthComponent healthComponent, float before, float after,
            float oldMax, float newMax, bool health)
        {
            float fillDelta = after - before;
            float maxDelta = Mathf.Max(0f, newMax - oldMax);
            float current = after;
            if (fillDelta > maxDelta)
            {
                current -= fillDelta - maxDelta;
            }
            current = Mathf.Min(Mathf.Max(0f, current), newMax);
            if (health)
            {
                healthComponent.Networkhealth = current;
            }
            else
            {
                healthComponent.Networkshield = current;
            }
        }

        static float ReadMaxBarrier(CharacterBody body, float fallback)
        {
            if (MaxBarrierProperty == null || !body)
            {
                return fallback;
            }
            // Also falls back when the property returns something other than a float.
            return MaxBarrierProperty.GetValue(body) is float value ? value : fallback;
        }

        static void WriteMaxBarrier(CharacterBody body, float value)
        {
            if (MaxBarrierProperty == null || !body)
            {
                return;
            }
            MaxBarrierProperty.SetValue(body, value);
        }
    }
}
