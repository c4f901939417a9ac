/*
 * Stops natural cooldown recovery for a player's non-primary skills while the Cadence artifact is
 * active, and refunds cooldown when qualifying hits land on enemies instead. OnRunRecharge drops
 * recharge ticks unless the _paying counter is raised, so only Pay can advance those skills. On
 * the server, OnHitEnemy checks the attacker, the victim's team and whether the hit came from the
 * primary. It decides that from the body's current state or from a PrimaryMark that
 * OnProjectileStart tags onto projectiles. NotifyOwner then either pays a body it has authority
 * over directly, or sends a PayMessage that the owning client's handler turns into a Pay call.
 * Bind must run before RegisterSettings, which wraps the entries Bind creates.
 */
using System;
using BepInEx.Configuration;
using EntityStates;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia
{
    internal static class CadenceArtifact
    {
        /// <summary>
        /// Custom network message id shared by the server sender and every client handler; both
        /// ends must use the same value.
        /// </summary>
        private const short PayMessageId = 24149;
        
        /// <summary>
        /// Null until Bind runs, in which case OnHitEnemy falls back to 0.2 seconds.
        /// </summary>
        private static ConfigEntry<float> _secondsPerCoefficient;
        /// <summary>
        /// Null until Bind runs, in which case OtherAbilities reports false.
        /// </summary>
        private static ConfigEntry<bool> _otherAbilities;

        /// <summary>
        /// Nesting depth of Pay's own RunRecharge calls; while it is above zero OnRunRecharge lets
        /// the recharge through instead of freezing it.
        /// </summary>
        private static int _paying;    
        /// <summary>
        /// Guards RegisterHandlers so the server and the clients already present get the handler
        /// once; clients started later are covered by OnStartClient.
        /// </summary>
        private static bool _handlersRegistered;
        
        /// <summary>
        /// Creates both config entries; must run before RegisterSettings, which hands these same
        /// entries to the options menu.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _secondsPerCoefficient = config.Bind(
                "Cadence",
                "SecondsPerCoefficient",
                0.2f,
                new ConfigDescription(
                    "Seconds of cooldown restored per point of the hit's attack coefficient. Doubled artifacts double this.",
                    new AcceptableValueRange<float>(0.01f, 2f)));
            _otherAbilities = config.Bind(
                "Cadence",
                "OtherAbilities",
                false,
                "When on, hits from abilities other than the primary also restore cooldown. Off by default.");
        }

        public static void RegisterSettings()
        {
            // The slider bounds repeat the AcceptableValueRange from Bind, so the menu cannot
            // produce a value the config would reject.
            ModSettingsManager.AddOption(new StepSliderOption(_secondsPerCoefficient, new StepSliderConfig
            {
                min = 0.01f,
                max = 2f,
                increment = 0.01f,
                FormatString = "{0:0.00}s",
                name = "Cooldown per hit",
                description = "Seconds of cooldown restored per point of the hit's attack coefficient. Doubled artifacts double this.",
                category = "Cadence"
            }));
            ModSettingsManager.AddOption(new CheckBoxOption(_otherAbilities, new CheckBoxConfig
            {
                name = "Other abilities reduce cooldowns",
                description = "When on, hits from abilities other than the primary also restore cooldown.",
                category = "Cadence"
            }));
        }

        public static void Hooks()
        {
            On.RoR2.GenericSkill.RunRecharge_float_bool += OnRunRecharge;
            On.RoR2.GlobalEventManager.OnHitEnemy += OnHitEnemy;
            On.RoR2.Projectile.ProjectileController.Start += OnProjectileStart;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient += OnStartClient;
            // Called here as well as from OnStartClient, so clients already running when the hooks
            // are added still receive PayMessage.
            RegisterHandlers();
        }
        
        public static void Unhooks()
        {
            On.RoR2.GenericSkill.RunRecharge_float_bool -= OnRunRecharge;
            On.RoR2.GlobalEventManager.OnHitEnemy -= OnHitEnemy;
            On.RoR2.Projectile.ProjectileController.Start -= OnProjectileStart;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient -= OnStartClient;
        }
        
        private static void OnRunRecharge(On.RoR2.GenericSkill.orig_RunRecharge_float_bool orig, GenericSkill self, float dt, bool isStale)
        {
            // Skipping orig drops the whole recharge tick for a frozen skill; when Pay raises
            // _paying, the same call goes through so a refund actually advances the cooldown.
            if (_paying == 0 && ShouldFreeze(self))
                return;

            orig(self, dt, isStale);
        }
        
        private static void OnHitEnemy(On.RoR2.GlobalEventManager.orig_OnHitEnemy orig, GlobalEventManager self, DamageInfo damageInfo, GameObject victim)
        {
            // The damage info fields are copied before orig runs, so the checks after it see the
            // hit as it arrived even if processing changes damageInfo. An empty proc chain marks a
            // direct hit rather than one triggered by another proc.
            float coefficient = 0f;
            bool cleanChain = false;
            GameObject attacker = null;
            GameObject inflictor = null;
            if (damageInfo != null)
            {
                coefficient = damageInfo.procCoefficient;
                cleanChain = damageInfo.procChainMask.mask == 0;
                attacker = damageInfo.attacker;
                inflictor = damageInfo.inflictor;
            }

            orig(self, damageInfo, victim);

            // Null damage info leaves the coefficient at 0, so it is rejected here along with
            // zero-coefficient hits.
            if (coefficient <= 0f || !attacker)
                return;

            CharacterBody body = attacker.GetComponent<CharacterBody>();
            // LevelFor returns 0 for bodies that are not player-controlled, so monsters never
            // refund anything.
            int level = LevelFor(body);
            if (level <= 0 || !IsEnemy(body, victim))
                return;

            // Hits from abilities other than the primary only restore cooldown if Options allows it.
            if (!CountsAsHit(body, inflictor, cleanChain))
                return;

            // Server-authoritative: the server tallies the hit and pays the owning client.
            if (NetworkServer.active)
            {
                // Worked example: the default 0.2 s at level 2 with proc coefficient 0.5 gives 0.2
                // × 2 × 0.5 = 0.2 seconds for each non-primary skill.
                float secondsPer = _secondsPerCoefficient != null ? _secondsPerCoefficient.Value : 0.2f;
                NotifyOwner(body, secondsPer * level * coefficient);
            }
        }

        private static void OnProjectileStart(On.RoR2.Projectile.ProjectileController.orig_Start orig, ProjectileController self)
        {
            orig(self);

            // Mark only the roots of a primary cast's own chain.
            if (!self || !self.owner || self.procChainMask.mask != 0 || self.GetComponent<PrimaryMark>() != null)
                return;

            CharacterBody body = self.owner.GetComponent<CharacterBody>();
            if (LevelFor(body) <= 0)
                return;
            // With the option off, only projectiles spawned while the owner is in its primary's
            // state get marked; with it on, every root projectile of a player with the artifact
            // active does.
            if (!OtherAbilities() && !IsPrimaryState(body))
                return;

            // The mark travels with the projectile, so its later hits count as primary even after
            // the owner has moved on to another state.
            self.gameObject.AddComponent<PrimaryMark>();
        }

        /// <summary>
        /// Routes the refund to the side that has authority over the body: the server pays directly
        /// when it holds that authority and otherwise messages the owning client.
        /// </summary>
        private static void NotifyOwner(CharacterBody body, float seconds)
        {
            if (!body)
                return;

            // listen-server host: apply directly, no network round-trip
            if (body.hasEffectiveAuthority)
            {
                Pay(body, seconds);
                return;
            }

            PlayerCharacterMasterController pcmc = body.master ? body.master.playerCharacterMasterController : null;
            NetworkUser user = pcmc ? pcmc.networkUser : null;
            // Falls back to the networkUserObject when the cached networkUser is not set.
            if (!user && pcmc && pcmc.networkUserObject)
                user = pcmc.networkUserObject.GetComponent<NetworkUser>();

            NetworkIdentity identity = body.GetComponent<NetworkIdentity>();
            // Without a client connection or a net id, the refund is dropped.
            if (user == null || user.connectionToClient == null || !identity)
                return;

            NetworkServer.SendToClient(user.connectionToClient.connectionId, PayMessageId, new PayMessage
            {
                BodyId = identity.netId,
                Seconds = seconds
            });
        }
        
        private static void RegisterHandlers()
        {
            if (_handlersRegistered)
                return;

            // Registered on the server too, but OnPayMessage ignores every message while the
            // server is active.
            NetworkServer.RegisterHandler(PayMessageId, OnPayMessage);

            if (NetworkClient.allClients != null)
            {
                foreach (NetworkClient client in NetworkClient.allClients)
                    client.RegisterHandler(PayMessageId, OnPayMessage);
            }

            _handlersRegistered = true;
        }

        private static void OnStartClient(On.RoR2.Networking.NetworkManagerSystem.orig_OnStartClient orig, NetworkManagerSystem self, NetworkClient client)
        {
            orig(self, client);
            // Each client that starts after hooking gets the handler; the null-conditional covers
            // a null client.
            client?.RegisterHandler(PayMessageId, OnPayMessage);
        }

        private static void OnPayMessage(NetworkMessage message)
        {
            // On a host, NotifyOwner already paid directly, so messages are ignored whenever the
            // server is active.
            if (message == null || NetworkServer.active)
                return;

            PayMessage pay = message.ReadMessage<PayMessage>();
            // Resolves the body from its net id; if no matching local object exists, nothing is
            // paid.
            GameObject bodyObject = ClientScene.FindLocalObject(pay.BodyId);
            CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            if (body)
                Pay(body, pay.Seconds);
        }

        /// <summary>
        /// Freezes only skills that have a positive recharge interval, belong to a body with the
        /// artifact active, and are not the primary slot; the primary always recharges normally.
        /// </summary>
        private static bool ShouldFreeze(GenericSkill skill)
        {
            if (!skill || skill.finalRechargeInterval <= 0f)
                return false;
            CharacterBody body = skill.characterBody;
            if (LevelFor(body) <= 0)
                return false;
            GenericSkill primary = body.skillLocator ? body.skillLocator.primary : null;
            return skill != primary;
        }

        /// <summary>
        /// Advances every non-primary skill that has a positive recharge interval by the same
        /// number of seconds; zero or negative seconds pay nothing. The finally keeps _paying from
        /// staying above zero if a recharge throws.
        /// </summary>
        private static void Pay(CharacterBody body, float seconds)
        {
            GenericSkill[] all = body.skillLocator ? body.skillLocator.AllSkills : null;
            if (all == null || seconds <= 0f)
                return;
            GenericSkill primary = body.skillLocator.primary;
            for (int i = 0; i < all.Length; i++)
            {
                GenericSkill skill = all[i];
                if (!skill || skill == primary || skill.finalRechargeInterval <= 0f)
                    continue;
                _paying++;
                try { skill.RunRecharge(seconds); }
                finally { _paying--; }
            }
        }

        private static bool OtherAbilities() => _otherAbilities != null && _otherAbilities.Value;

        // With the option on, any clean-chain hit or marked projectile counts; otherwise only
        // primary hits do.
        private static bool CountsAsHit(CharacterBody body, GameObject inflictor, bool cleanChain)
        {
            return OtherAbilities()
                ? cleanChain || (inflictor && inflictor.GetComponent<PrimaryMark>() != null)
                : IsPrimaryHit(body, inflictor, cleanChain);
        }

        // Primary = a marked projectile, or a clean-chain hit while the body is in the primary's
        // activation state.
        private static bool IsPrimaryHit(CharacterBody body, GameObject inflictor, bool cleanChain)
        {
            if (inflictor && inflictor.GetComponent<PrimaryMark>() != null)
                return true;
            return cleanChain && IsPrimaryState(body);
        }

        /// <summary>
        /// Returns false when there is no primary, no state machine or no current state.
        /// </summary>
        private static bool IsPrimaryState(CharacterBody body)
        {
            GenericSkill primary = body && body.skillLocator ? body.skillLocator.primary : null;
            EntityState state = primary && primary.stateMachine ? primary.stateMachine.state : null;
            if (state == null)
                return false;
            // Skill states know which slot activated them.
            if (state is BaseSkillState skillState)
                return skillState.activatorSkillSlot == primary;
            // Otherwise: the skill's own activation state.
            Type stateType = primary.activationState.stateType;
            return stateType != null && state.GetType() == stateType;
        }

        /// <summary>
        /// A hit object without its own CharacterBody is resolved through its parents. A missing
        /// team component on either side counts as not an enemy, and same-team hits never count.
        /// </summary>
        private static bool IsEnemy(CharacterBody attacker, GameObject victim)
        {
            CharacterBody victimBody = victim ? victim.GetComponent<CharacterBody>() : null;
            if (!victimBody && victim)
                victimBody = victim.GetComponentInParent<CharacterBody>();
            if (!victimBody || !victimBody.teamComponent || !attacker.teamComponent)
                return false;
            return victimBody.teamComponent.teamIndex != attacker.teamComponent.teamIndex;
        }
        
        /// <summary>
        /// Returns 0 for null or non-player-controlled bodies, so the artifact's level only ever
        /// applies to players.
        /// </summary>
        private static int LevelFor(CharacterBody body)
        {
            if (!body || !body.isPlayerControlled)
                return 0;
            return ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Cadence);
        }
        
        /// <summary>
        /// Serialize and Deserialize must handle the fields in the same order: net id first, then
        /// seconds.
        /// </summary>
        private sealed class PayMessage : MessageBase
        {
            public NetworkInstanceId BodyId;
            public float Seconds;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(BodyId);
                writer.Write(Seconds);
            }

            public override void Deserialize(NetworkReader reader)
            {
                BodyId = reader.ReadNetworkId();
                Seconds = reader.ReadSingle();
            }
        }

        // Rides on a primary's own projectiles.
        private sealed class PrimaryMark : MonoBehaviour { }
    }
}
