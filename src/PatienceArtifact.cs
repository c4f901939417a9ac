/*
 * Runs a red-light/green-light rule in which players who move, jump or use a movement skill while
 * the light is red are hit by lightning. The server alone times the lights in TickLights and
 * Schedule, and SetRed announces each change in chat and by sound, then sends a StateMessage so
 * clients mirror the shared _red flag. Every peer watches only its own local players; Report
 * throttles each body through NextStrike and either strikes directly on the server or sends a
 * FaultMessage that the server checks before Strike launches a lightning orb. OnGUI draws a red
 * vignette and a green flash from the same state. Hooks must run to install the events and network
 * handlers, and Unhooks resets the state and releases the texture and sound banks.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System.Runtime.InteropServices;

namespace GalvoLia
{
    /// <summary>
    /// Patience: red-light/green-light. While the light is red,
    /// moving, jumping, or using a movement skill provokes a lightning strike.
    /// </summary>
    internal static class PatienceArtifact
    {
        /// <summary>
        /// Server and clients must use the same two ids, and each must be distinct from any other
        /// message id registered on the same server or client.
        /// </summary>
        private const short StateMessageId = 24155;
        private const short FaultMessageId = 24156;
        /// <summary>
        /// Seconds after Stage.Start during which InGrace reports true, so nobody is struck while a
        /// stage is loading in.
        /// </summary>
        private const float StageGrace = 7f;

        private const string CapacitorSound = "Play_item_use_lighningArm";
        private const string LightOnEvent = "Play_PellelixPatienceLightOn";
        private const string LightOffEvent = "Play_PellelixPatienceLightOff";
        /// <summary>
        /// Names of embedded resources read by LoadCueBank; the light events are only posted once
        /// both banks have loaded.
        /// </summary>
        private const string LightOnBank = "GalvoLia.Sounds.patience-on.bnk";
        private const string LightOffBank = "GalvoLia.Sounds.patience-off.bnk";
        /// <summary>
        /// The red vignette rises to RedHoldAlpha over RedFadeIn seconds; the green flash lasts
        /// GreenFlash seconds and peaks at GreenPeakAlpha halfway through.
        /// </summary>
        private const float RedFadeIn = 0.18f;
        private const float RedHoldAlpha = 0.25f;
        private const float GreenFlash = 0.34f;
        private const float GreenPeakAlpha = 0.31f;

        /// <summary>
        /// These stay null until Bind runs, so every reader checks for null and falls back to a
        /// hard-coded value equal to the default given in Bind.
        /// </summary>
        private static ConfigEntry<float> _minGap;
        private static ConfigEntry<float> _maxGap;
        private static ConfigEntry<float> _minRed;
        private static ConfigEntry<float> _maxRed;
        private static ConfigEntry<float> _healthPercent;
        private static ConfigEntry<float> _graceSeconds;
        private static ConfigEntry<float> _strikeDelay;

        /// <summary>
        /// Must run before RegisterSettings, which wraps these entries in sliders. The ranges clamp
        /// each value, but nothing stops a min above its max; RandomRange swaps such pairs.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _minGap = config.Bind("Patience", "MinSecondsBetweenLights", 2f,
                new ConfigDescription(
                    "Minimum seconds after a red light before the next one can start. Doubled artifacts halve this wait.",
                    new AcceptableValueRange<float>(0f, 300f)));
            _maxGap = config.Bind("Patience", "MaxSecondsBetweenLights", 25f,
                new ConfigDescription(
                    "Maximum seconds after a red light before the next one starts. Doubled artifacts halve this wait.",
                    new AcceptableValueRange<float>(0f, 300f)));
            _minRed = config.Bind("Patience", "MinRedSeconds", 1f,
                new ConfigDescription("Shortest red light, in seconds.",
                    new AcceptableValueRange<float>(0.5f, 120f)));
            _maxRed = config.Bind("Patience", "MaxRedSeconds", 5f,
                new ConfigDescription("Longest red light, in seconds.",
                    new AcceptableValueRange<float>(0.5f, 120f)));
            _healthPercent = config.Bind("Patience", "HealthPercent", 35f,
                new ConfigDescription(
                    "Percent of max health dealt by a red-light strike. Doubled artifacts double this.",
                    new AcceptableValueRange<float>(1f, 100f)));
            _graceSeconds = config.Bind("Patience", "GraceSeconds", 0.75f,
                new ConfigDescription(
                    "Seconds after a red light starts during which movement is still allowed.",
                    new AcceptableValueRange<float>(0f, 10f)));
            _strikeDelay = config.Bind("Patience", "StrikeDelay", 0.75f,
                new ConfigDescription(
                    "Seconds between lightning strikes while you keep moving during a red light.",
                    new AcceptableValueRange<float>(0.05f, 10f)));
        }

        public static void RegisterSettings()
        {
            // Each template mirrors the acceptable range of the entries it is used for; both wait
            // entries share this one.
            var mins = new RiskOfOptions.OptionConfigs.StepSliderConfig
            {
                min = 0f, max = 300f, increment = 0.5f, FormatString = "{0:0.0}s",
                category = "Patience"
            };
            var secs = new RiskOfOptions.OptionConfigs.StepSliderConfig
            {
                min = 0.5f, max = 120f, increment = 0.5f, FormatString = "{0:0.0}s",
                category = "Patience"
            };
            var pct = new RiskOfOptions.OptionConfigs.StepSliderConfig
            {
                min = 1f, max = 100f, increment = 1f, FormatString = "{0:0}%",
                category = "Patience"
            };
            var grace = new RiskOfOptions.OptionConfigs.StepSliderConfig
            {
                min = 0f, max = 10f, increment = 0.05f, FormatString = "{0:0.00}s",
                category = "Patience"
            };
            var delay = new RiskOfOptions.OptionConfigs.StepSliderConfig
            {
                min = 0.05f, max = 10f, increment = 0.05f, FormatString = "{0:0.00}s",
                category = "Patience"
            };

            Add("Shortest wait", _minGap, mins);
            Add("Longest wait", _maxGap, mins);
            Add("Shortest red light", _minRed, secs);
            Add("Longest red light", _maxRed, secs);
            Add("Health percent", _healthPercent, pct);
            Add("Grace after red light", _graceSeconds, grace);
            Add("Strike delay", _strikeDelay, delay);
        }

        /// <summary>
        /// Builds a fresh slider config from the template so that each option carries its own name;
        /// the shared templates are never handed to an option.
        /// </summary>
        private static void Add(string name, ConfigEntry<float> entry,
            RiskOfOptions.OptionConfigs.StepSliderConfig template)
        {
            var config = new RiskOfOptions.OptionConfigs.StepSliderConfig
            {
                name = name, min = template.min, max = template.max,
                increment = template.increment, FormatString = template.FormatString,
                category = "Patience"
            };
            RiskOfOptions.ModSettingsManager.AddOption(
                new RiskOfOptions.Options.StepSliderOption(entry, config));
        }

        // ------------------------------------------------------- hooks

        public static void Hooks()
        {
            // RegisterHandlers covers clients that already exist, and the OnStartClient hook
            // registers the state handler on clients created later.
            Stage.onServerStageBegin += OnServerStageBegin;
            On.RoR2.Stage.Start += OnStageStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient += OnStartClient;
            RegisterHandlers();
        }

        public static void Unhooks()
        {
            Stage.onServerStageBegin -= OnServerStageBegin;
            On.RoR2.Stage.Start -= OnStageStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient -= OnStartClient;
            // ClearVignette also destroys the cached texture and unloads both sound banks.
            _red = false;
            _scheduled = false;
            _stageGraceUntil = -1f;
            ClearVignette();
            NextStrike.Clear();
        }

        private static System.Collections.IEnumerator OnStageStart(
            On.RoR2.Stage.orig_Start orig, Stage self)
        {
            // Uses Time.time because InGrace compares this deadline against the same clock.
            _stageGraceUntil = Time.time + StageGrace;
            return orig(self);
        }

        // ---------------------------------------------- light logic

        public static void FixedUpdateTick()
        {
            // A level of zero or a non-stage scene turns the light green without chat or sound; on
            // the server SetRed still sends that change to clients.
            var level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Patience);
            if (level <= 0 || !StageScene())
            {
                if (_red) SetRed(false, false);
                return;
            }

            // Only the server advances the light timer, but every peer watches its own local
            // players while red.
            if (NetworkServer.active) TickLights(level);
            if (_red) WatchLocalPlayers();
        }

        /// <summary>
        /// Clears all strike cooldowns, turns the light green quietly and schedules the first red
        /// one random gap into the stage.
        /// </summary>
        private static void OnServerStageBegin(Stage stage)
        {
            NextStrike.Clear();
            _scheduled = false;
            SetRed(false, false);
            if (NetworkServer.active &&
                ArtifactRegistry.IsEffectivelyEnabled(ArtifactRegistry.Patience))
                Schedule(false, ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Patience));
        }

        private static void OnRunDestroy(Run run)
        {
            NextStrike.Clear();
            _scheduled = false;
            _stageGraceUntil = -1f;
            SetRed(false, false);
        }

        /// <summary>
        /// OnSkill is attached to every body that starts, and it checks authority itself before
        /// reporting.
        /// </summary>
        private static void OnBodyStart(CharacterBody body)
        {
            if (body) body.onSkillActivatedAuthority += OnSkill;
        }

        /// <summary>
        /// Advances the light: once _nextChange passes, a red light turns green and a new gap is
        /// drawn, and a green light turns red for a drawn duration. For example, at level 2 with a
        /// gap drawn as 10 seconds, green lasts 5 seconds; the red duration that follows is not
        /// divided by the level.
        /// </summary>
        private static void TickLights(int level)
        {
            if (!_scheduled) Schedule(false, level);
            if (Time.fixedTime < _nextChange) return;
            if (_red)
            {
                SetRed(false, true);
                Schedule(false, level);
            }
            else
            {
                SetRed(true, true);
                var dur = RandomRange(_minRed, _maxRed, 1f, 5f);
                _nextChange = Time.fixedTime + dur;
                _scheduled = true;
            }
        }

        /// <summary>
        /// Sets _red directly, without announcing or broadcasting, so callers that change the light
        /// call SetRed first. Example: a drawn gap of 24 seconds at level 3 gives 8 seconds until
        /// the next red.
        /// </summary>
        private static void Schedule(bool red, int level)
        {
            _red = red;
            // Doubled artifacts halve the wait: it is divided by the level.
            var gap = RandomRange(_minGap, _maxGap, 2f, 25f) / level;
            _nextChange = Time.fixedTime + gap;
            _scheduled = true;
        }

        private static void SetRed(bool red, bool announce)
        {
            // The whole method does nothing when the state is unchanged, so repeated calls neither
            // repeat the announcement nor send the state again.
            var changed = _red != red;
            _red = red;
            // Time.time is used because InGrace measures the grace period on that clock.
            if (changed && red) _redStarted = Time.time;
            if (!changed) return;
            if (!red && announce) QueueGreenFlash();
            // The chat line goes out only from the server during a run, while the sound cue plays
            // on whichever peer calls with announce set.
            if (announce && NetworkServer.active && Run.instance)
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = red ? "Red light." : "Green light."
                });
            if (announce) PlayLightCue(red);
            BroadcastState(announce);
        }

        /// <summary>
        /// Substrings matched case-insensitively against the type name of a skill's activation
        /// state; any state name containing "Dash", for example, counts as movement.
        /// </summary>
        private static readonly string[] MoveNames =
        {
            "Dash", "Roll", "Blink", "Leap", "Slide", "Warp", "Grapple", "Pounce",
            "Whirlwind", "Eviscerate", "Assault", "IonSurge", "Transport", "Backflip",
            "ChargeFist", "Smoke", "Lunge", "Backstep", "GroundPound", "Zip", "FlyUp"
        };

        /// <summary>Earliest time each body may be struck again, keyed by instance id.</summary>
        private static readonly Dictionary<int, float> NextStrike =
            new Dictionary<int, float>();

        /// <summary>
        /// Checks each alive local player's body that this peer controls. Held input calls Report
        /// on every tick, and Report throttles it to one strike per StrikeDelay.
        /// </summary>
        private static void WatchLocalPlayers()
        {
            if (InGrace()) return;
            var locals = NetworkUser.readOnlyLocalPlayersList;
            if (locals == null) return;
            for (int i = 0; i < locals.Count; i++)
            {
                var user = locals[i];
                var master = user ? user.master : null;
                var body = master ? master.GetBody() : null;
                if (!body || !body.hasEffectiveAuthority
                    || !body.healthComponent || !body.healthComponent.alive) continue;
                if (MovingByInput(body)) Report(body);
            }
        }

        private static void OnSkill(GenericSkill skill)
        {
            // Movement skills are reported even when no direction key is held.
            if (!_red || InGrace()) return;
            if (!skill || !skill.characterBody || !skill.characterBody.hasEffectiveAuthority) return;
            if (!IsMovementSkill(skill)) return;
            Report(skill.characterBody);
        }

        /// <summary>
        /// Detects held jump or movement input.
        /// </summary>
        private static bool MovingByInput(CharacterBody body)
        {
            var input = body.inputBank;
            if (!input) return false;
            if (input.jump.down) return true;
            // A squared magnitude above 0.01 means a stick or key vector longer than 0.1; the raw
            // key checks catch presses even when moveVector is still zero.
            if (input.moveVector.sqrMagnitude > 0.01f) return true;
            return input.rawMoveLeft.down || input.rawMoveRight.down
                || input.rawMoveUp.down || input.rawMoveDown.down;
        }

        /// <summary>
        /// A skill counts as movement when its state name matches MoveNames; otherwise it counts
        /// when the body's horizontal speed is at least 14 at the moment of activation.
        /// </summary>
        private static bool IsMovementSkill(GenericSkill skill)
        {
            var stateName = skill.activationState.stateType != null
                ? skill.activationState.stateType.Name : "";
            for (int i = 0; i < MoveNames.Length; i++)
                if (stateName.IndexOf(MoveNames[i], System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var motor = skill.characterBody.characterMotor;
            if (!motor) return false;
            Vector3 velocity = motor.velocity;
            // Dropping the vertical part keeps falling or jumping speed from counting. Example:
            // velocity (10, -30, 10) gives 200, which is at least 196, so it counts.
            velocity.y = 0f;
            const float UnitMinimumSpeed = 14f;
            return velocity.sqrMagnitude >= UnitMinimumSpeed * UnitMinimumSpeed;
        }

        /// <summary>
        /// Sets the body's cooldown before acting, so held input produces at most one strike or one
        /// fault message per StrikeDelay. A client sends the body's net id, and the server decides
        /// whether to strike.
        /// </summary>
        private static void Report(CharacterBody body)
        {
            if (!body) return;
            var key = body.GetInstanceID();
            float cooldown;
            if (NextStrike.TryGetValue(key, out cooldown) && Time.fixedTime < cooldown) return;
            NextStrike[key] = Time.fixedTime + StrikeDelay();

            if (NetworkServer.active) Strike(body);
            else
            {
                NetworkIdentity identity = body.GetComponent<NetworkIdentity>();
                if (!identity) return;
                var message = new FaultMessage { BodyId = identity.netId };
                if (ClientScene.readyConnection != null)
                    ClientScene.readyConnection.Send(FaultMessageId, message);
            }
        }

        private static void Strike(CharacterBody body)
        {
            // The server checks again for red and grace on its own clocks, so a fault message that
            // arrives after the light has turned green is dropped.
            if (!NetworkServer.active || !_red || InGrace() || !body
                || !body.healthComponent || !body.healthComponent.alive
                || !body.mainHurtBox) return;
            var key = body.GetInstanceID();
            float cooldown;
            // On a host, Report has already set this cooldown for the host's own bodies, so the
            // cooldown check is skipped for bodies with effective authority. For bodies owned by
            // clients it throttles the incoming fault messages.
            if (NextStrike.TryGetValue(key, out cooldown) && Time.fixedTime < cooldown
                && !body.hasEffectiveAuthority) return;
            NextStrike[key] = Time.fixedTime + StrikeDelay();
            PlayCapacitor(body);

            var level = Mathf.Max(1, ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Patience));
            var percent = _healthPercent != null
                ? _healthPercent.Value : 35f;
            // Example: 35 percent at level 2 gives a scale of 0.7, so a body with 200 max health
            // takes 140 damage; the result never drops below 1.
            var scale = Mathf.Max(0f, percent) / 100f * level;
            var damage = Mathf.Max(1f, body.maxHealth * scale);

            if (RoR2.Orbs.OrbManager.instance == null) return;
            var orbManager = RoR2.Orbs.OrbManager.instance;
            // The orb starts 30 units above the body and has no attacker, no bounces and a zero
            // proc coefficient, so the strike only deals the computed damage.
            var orb = new RoR2.Orbs.LightningOrb
            {
                origin = body.corePosition + Vector3.up * 30f,
                target = body.mainHurtBox,
                damageValue = damage,
                attacker = null,
                inflictor = body.gameObject,
                teamIndex = TeamIndex.Monster,
                bouncesRemaining = 0,
                lightningType = RoR2.Orbs.LightningOrb.LightningType.MageLightning,
                damageColorIndex = DamageColorIndex.Item,
                procCoefficient = 0f,
                isCrit = false,
                speed = 80f,
                canBounceOnSameTarget = false
            };
            orbManager.AddOrb(orb);
        }

        /// <summary>
        /// Draws a float between the two entries, using the fallbacks when an entry is null. A
        /// reversed pair such as min 10 and max 3 is swapped and drawn from 3 to 10.
        /// </summary>
        private static float RandomRange(ConfigEntry<float> minEntry, ConfigEntry<float> maxEntry,
            float fallbackMin, float fallbackMax)
        {
            var min = minEntry != null ? minEntry.Value : fallbackMin;
            var max = maxEntry != null ? maxEntry.Value : fallbackMax;
            if (max < min)
            {
                var swap = min;
                min = max;
                max = swap;
            }
            return Random.Range(min, max);
        }

        // ============================================================ sync

        /// <summary>Time at which the current red light started.</summary>
        private static float _redStarted = -1f;
        /// <summary>
        /// A value of -1 means no stage grace is running.
        /// </summary>
        private static float _stageGraceUntil = -1f;

        /// <summary>
        /// Red holds the light state as 1 or 0, and Cue is 1 when clients should play the light
        /// sound; Deserialize must read the fields in the order that Serialize writes them.
        /// </summary>
        private sealed class StateMessage : MessageBase
        {
            public byte Red;
            public byte Cue;
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(Red);
                writer.Write(Cue);
            }
            public override void Deserialize(NetworkReader reader)
            {
                Red = reader.ReadByte();
                Cue = reader.ReadByte();
            }
        }

        /// <summary>
        /// Sent by a client whose body moved during a red light, so the server strikes it.
        /// </summary>
        private sealed class FaultMessage : MessageBase
        {
            /// <summary>
            /// Net id of the reporting client's body, which the server resolves with
            /// FindLocalObject.
            /// </summary>
            public NetworkInstanceId BodyId;
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(BodyId);
            }
            public override void Deserialize(NetworkReader reader)
            {
                BodyId = reader.ReadNetworkId();
            }
        }

        /// <summary>
        /// _red is written by the server's light logic and on clients by OnStateMessage;
        /// _nextChange is measured in fixedTime, and _scheduled is false until the first gap has
        /// been drawn.
        /// </summary>
        private static bool _handlersRegistered;
        private static bool _red;
        private static float _nextChange;
        private static bool _scheduled;

        /// <summary>
        /// Sends the state to each NetworkUser's client connection; a host ignores its own copy
        /// because OnStateMessage returns early while the server is active.
        /// </summary>
        private static void BroadcastState(bool cue)
        {
            if (!NetworkServer.active) return;
            var message = new StateMessage
            {
                Red = (byte)(_red ? 1 : 0),
                Cue = (byte)(cue ? 1 : 0)
            };
            var users = NetworkUser.readOnlyInstancesList;
            for (int i = 0; i < users.Count; i++)
            {
                var user = users[i];
                if (!user || user.connectionToClient == null) continue;
                NetworkServer.SendToClient(user.connectionToClient.connectionId, StateMessageId, message);
            }
        }

        private static void RegisterHandlers()
        {
            // The flag keeps repeated Hooks calls from registering the handlers a second time.
            if (_handlersRegistered) return;
            NetworkServer.RegisterHandler(FaultMessageId, OnFaultMessage);
            if (NetworkClient.allClients != null)
                foreach (var client in NetworkClient.allClients)
                    client.RegisterHandler(StateMessageId, OnStateMessage);
            _handlersRegistered = true;
        }

        private static void OnStartClient(On.RoR2.Networking.NetworkManagerSystem.orig_OnStartClient orig,
            RoR2.Networking.NetworkManagerSystem self, NetworkClient client)
        {
            orig(self, client);
            // Registered after the original setup runs, on each client as it starts.
            client?.RegisterHandler(StateMessageId, OnStateMessage);
        }

        /// <summary>
        /// Mirrors light changes on clients. A change to red starts the local grace clock when the
        /// message arrives, and a change to green queues the flash whether or not Cue is set.
        /// </summary>
        private static void OnStateMessage(NetworkMessage message)
        {
            if (message == null || NetworkServer.active) return;
            var state = message.ReadMessage<StateMessage>();
            var red = state.Red != 0;
            if (_red && !red) QueueGreenFlash();
            if (!_red && red) _redStarted = Time.time;
            _red = red;
            if (state.Cue != 0) PlayLightCue(red);
        }

        /// <summary>
        /// Strikes a body only when the connection that sent the message is that body's client
        /// authority owner, so a client can report only bodies it controls.
        /// </summary>
        private static void OnFaultMessage(NetworkMessage message)
        {
            if (!NetworkServer.active || message == null) return;
            var fault = message.ReadMessage<FaultMessage>();
            var body = NetworkServer.FindLocalObject(fault.BodyId);
            if (!body) return;
            var identity = body.GetComponent<NetworkIdentity>();
            if (!identity || identity.clientAuthorityOwner == null
                || identity.clientAuthorityOwner != message.conn) return;
            var character = body.GetComponent<CharacterBody>();
            Strike(character);
        }

        private static float StrikeDelay()
        {
            // Defaults to 0.75 seconds, with a floor of 0.05 so the cooldown never drops to zero.
            return _strikeDelay != null ? Mathf.Max(0.05f, _strikeDelay.Value) : 0.75f;
        }

        /// <summary>
        /// True during the stage grace or early in a red light. Example: a red light starting at
        /// 100 with 0.75 grace ignores movement until 100.75. A grace of 0 turns this part off, and
        /// before any red light _redStarted is -1, so it stays false.
        /// </summary>
        private static bool InGrace()
        {
            if (Time.time < _stageGraceUntil) return true;
            var grace = _graceSeconds != null ? Mathf.Max(0f, _graceSeconds.Value) : 0.75f;
            return grace > 0f && Time.time < _redStarted + grace;
        }

        // ============================================================ sound

        private static uint _onBankId;
        private static uint _offBankId;

        /// <summary>
        /// Loads the banks the first time a cue plays. The event is posted on the local body when
        /// there is one, and otherwise through the ulong overload. A playing id of 0 means Wwise
        /// did not start the event.
        /// </summary>
        private static void PlayLightCue(bool red)
        {
            if (!EnsureCueBanks()) return;

            var evt = red ? LightOnEvent : LightOffEvent;
            var listener = LocalBodyObject();
            uint result = listener
                ? AkSoundEngine.PostEvent(evt, listener)
                : AkSoundEngine.PostEvent(evt, ulong.MaxValue);
            if (result == 0)
                Log.Warning(red ? "Patience red-light click did not play." : "Patience green-light click did not play.");
        }

        /// <summary>
        /// Returns the first local player who currently has a body, or null.
        /// </summary>
        private static GameObject LocalBodyObject()
        {
            var locals = NetworkUser.readOnlyLocalPlayersList;
            if (locals == null) return null;
            for (int i = 0; i < locals.Count; i++)
            {
                var user = locals[i];
                var master = user ? user.master : null;
                var body = master ? master.GetBody() : null;
                if (body) return body.gameObject;
            }
            return null;
        }

        /// <summary>
        /// A failed load leaves its id at 0, so the next call tries again; nothing loads until the
        /// sound engine is initialized.
        /// </summary>
        private static bool EnsureCueBanks()
        {
            if (_onBankId != 0 && _offBankId != 0) return true;
            if (!AkSoundEngine.IsInitialized()) return false;
            if (_onBankId == 0) _onBankId = LoadCueBank(LightOnBank);
            if (_offBankId == 0) _offBankId = LoadCueBank(LightOffBank);
            return _onBankId != 0 && _offBankId != 0;
        }

        /// <summary>
        /// Reads the whole embedded resource into memory and returns the Wwise bank id, or 0 on any
        /// failure.
        /// </summary>
        private static uint LoadCueBank(string resource)
        {
            var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(resource);
            if (stream == null) { Log.Warning("Missing Patience sound bank " + resource); return 0; }
            byte[] data;
            using (stream)
            {
                data = new byte[stream.Length];
                int read = 0;
                // Read may return fewer bytes than asked, so it loops until the array is full; a
                // stream that ends early makes the load fail.
                while (read < data.Length)
                {
                    int n = stream.Read(data, read, data.Length - read);
                    if (n <= 0) return 0;
                    read += n;
                }
            }
            // Pinning keeps the garbage collector from moving the array during the native call.
            // LoadBankMemoryCopy copies the data, so the pin is freed in finally on every path.
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                uint bankId;
                var result = AkSoundEngine.LoadBankMemoryCopy(
                    handle.AddrOfPinnedObject(), (uint)data.Length, out bankId);
                if (result != AKRESULT.AK_Success)
                {
                    Log.Warning("Patience sound bank failed to load: " + result);
                    return 0;
                }
                return bankId;
            }
            finally { handle.Free(); }
        }

        /// <summary>
        /// Prefers the networked sound event, which SimpleSoundEffect sends out to other players;
        /// when no event is found under that name, it plays the event by name on the body object.
        /// </summary>
        private static void PlayCapacitor(CharacterBody body)
        {
            if (!body) return;
            var sound = RoR2.Audio.NetworkSoundEventCatalog.FindNetworkSoundEventIndex(CapacitorSound);
            if (sound != RoR2.Audio.NetworkSoundEventIndex.Invalid)
                EffectManager.SimpleSoundEffect(sound, body.corePosition, true);
            else RoR2.Util.PlaySound(CapacitorSound, body.gameObject);
        }

        // ===================================================== screen flash

        private static Texture2D _vignette;
        private static float _redAlpha;          // current strength of the red vignette
        /// <summary>
        /// A value of -1 means no green flash is running; _vignetteFrame records the last frame in
        /// which the alphas were stepped.
        /// </summary>
        private static float _greenTime = -1f;   // seconds into the green flash
        private static float _greenAlpha;
        private static int _vignetteFrame = -1;

        /// <summary>
        /// Starts the flash from zero and clears the red tint at once, so the two never overlap.
        /// </summary>
        private static void QueueGreenFlash()
        {
            _greenTime = 0f;
            _greenAlpha = 0f;
            _redAlpha = 0f;
        }

        /// <summary>
        /// Red rises at RedHoldAlpha/RedFadeIn per second and reaches 0.25 in 0.18 seconds. Green
        /// follows a half sine over 0.34 seconds: at 0.17 seconds t is 0.5, giving the peak of
        /// 0.31.
        /// </summary>
        private static void StepVignette(float dt)
        {
            // Red ramps up while the light is red and clears once it changes.
            if (_red) _redAlpha = Mathf.MoveTowards(_redAlpha, RedHoldAlpha, dt * (RedHoldAlpha / RedFadeIn));
            else _redAlpha = 0f;

            // Green flash: bright and short, so you see it plainly.
            if (_greenTime < 0f) { _greenAlpha = 0f; return; }
            _greenTime += dt;
            if (_greenTime >= GreenFlash) { _greenTime = -1f; _greenAlpha = 0f; return; }
            float t = _greenTime / GreenFlash;
            _greenAlpha = Mathf.Sin(t * Mathf.PI) * GreenPeakAlpha;
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, so the frameCount check steps the fade
        /// only once per frame. Activity here depends on the artifact being enabled, not on its
        /// level.
        /// </summary>
        public static void OnGUI()
        {
            bool active = ArtifactRegistry.IsEffectivelyEnabled(ArtifactRegistry.Patience)
                && StageScene();
            if (Time.frameCount != _vignetteFrame)
            {
                _vignetteFrame = Time.frameCount;
                if (!active) { _redAlpha = 0f; _greenAlpha = 0f; _greenTime = -1f; }
                else StepVignette(Time.deltaTime);
            }
            if (!active) return;

            int depth = GUI.depth;
            // A higher GUI.depth is drawn behind GUI with a lower depth, so the vignette sits
            // under other OnGUI drawing.
            GUI.depth = depth + 8;
            // Alphas below 0.004 are not drawn at all.
            if (_redAlpha > 0.004f) DrawVignette(new Color(0.9f, 0.07f, 0.05f, _redAlpha));
            if (_greenAlpha > 0.004f) DrawVignette(new Color(0.30f, 1f, 0.42f, _greenAlpha));
            GUI.depth = depth;

            if (_red)
            {
                var style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 32,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.UpperCenter
                };
                style.normal.textColor = new Color(1f, 0.22f, 0.18f);
                GUI.Label(new Rect(0f, 36f, Screen.width, 48f), "RED LIGHT", style);
            }
        }

        /// <summary>
        /// Tints the white texture through GUI.color and then restores the previous color so that
        /// later GUI drawing is not tinted.
        /// </summary>
        private static void DrawVignette(Color color)
        {
            var previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height),
                VignetteTexture(), ScaleMode.StretchToFill, true);
            GUI.color = previous;
        }

        /// <summary>
        /// Builds a 256-pixel texture once and caches it. Alpha is 0 within 0.28 of the center in
        /// normalized distance and rises smoothly to 1 at 1.05, so the middle stays clear and the
        /// edges darken.
        /// </summary>
        private static Texture2D VignetteTexture()
        {
            if (_vignette) return _vignette;
            const int size = 256;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            _vignette = texture;
            var pixels = new Color[size * size];
            float half = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - half) / half;
                    float dy = (y - half) / half;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    // Example: at the middle of an edge the distance is 1, InverseLerp gives about
                    // 0.935 and SmoothStep gives about 0.99, nearly opaque; the corners, at about
                    // 1.41, are fully opaque.
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.28f, 1.05f, distance));
                    pixels[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            _vignette.SetPixels(pixels);
            // Passing true as the second argument uploads the pixels and drops the CPU copy, so
            // the texture can no longer be read back. HideAndDontSave keeps it alive across scenes
            // until ClearVignette destroys it.
            _vignette.Apply(false, true);
            return _vignette;
        }

        private static void ClearVignette()
        {
            _redAlpha = 0f;
            _greenAlpha = 0f;
            _greenTime = -1f;
            _vignetteFrame = -1;
            if (_vignette) { Object.Destroy(_vignette); _vignette = null; }
            // Banks can only be unloaded while the sound engine is running; the ids are reset so
            // EnsureCueBanks loads the banks again later.
            if (AkSoundEngine.IsInitialized())
            {
                if (_onBankId != 0) { AkSoundEngine.UnloadBank(_onBankId, System.IntPtr.Zero); _onBankId = 0; }
                if (_offBankId != 0) { AkSoundEngine.UnloadBank(_offBankId, System.IntPtr.Zero); _offBankId = 0; }
            }
        }

        private static bool StageScene()
        {
            var info = SceneInfo.instance;
            if (!info || !info.sceneDef) return false;
            var type = info.sceneDef.sceneType;
            // UI scenes count as well as regular stages.
            return type == SceneType.Stage || type == SceneType.UI;
        }
    }
}
