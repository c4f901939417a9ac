/*
 * Scales the physics gravity vector by a random multiplier each stage while the Gravity artifact
 * effect is active, and writes the scene's own gravity back when it is not. On the server, the
 * stage-begin hook records the scene gravity as a baseline, rolls a multiplier between the
 * configured percents, writes baseline times multiplier to Physics.gravity, sends the roll to
 * clients and announces it in chat. Clients apply the same multiplier when the sync message
 * arrives, and players who join later are sent it from the user-added hook. FixedUpdateTick
 * rewrites the scaled value on each call once both a baseline and a roll exist. All state is
 * static and shared by these paths, and run start and run destroy reset it.
 */
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia
{
    internal static class GravityArtifact
    {
        /// <summary>
        /// Used both when registering handlers and when sending, so server and clients must agree
        /// on this id.
        /// </summary>
        private const short GravityMessageId = 24148;

        private static ConfigEntry<float> _minPercent;
        private static ConfigEntry<float> _maxPercent;

        /// <summary>
        /// _baseline is the gravity the scene set itself, before scaling; _lastWritten is the last
        /// value written here, which CaptureBaseline uses to tell its own write apart from a new
        /// scene value.
        /// </summary>
        private static Vector3 _baseline;
        private static Vector3 _lastWritten;
        private static bool _hasBaseline;
        private static bool _applied;
        private static bool _hasRoll;
        private static bool _handlersRegistered;
        private static float _rollStart;
        /// <summary>
        /// Sentinel that a real stage count will not match, so the first TrackStageGravity call
        /// recaptures the baseline.
        /// </summary>
        private static int _stage = int.MinValue;
        /// <summary>
        /// Multipliers of the baseline, where 1 means unchanged; _current is what gets applied,
        /// while _from and _to feed the chat wording and the sync message.
        /// </summary>
        private static float _from = 1f;
        private static float _to = 1f;
        private static float _current = 1f;

        public static void Bind(ConfigFile config)
        {
            // Each end accepts 1 to 500 percent on its own, so min can exceed max; PickTarget
            // swaps them in that case.
            _minPercent = config.Bind("Gravity", "MinPercent", 5f, new ConfigDescription(
                "Lowest gravity, as a percent of normal.", new AcceptableValueRange<float>(1f, 500f)));
            _maxPercent = config.Bind("Gravity", "MaxPercent", 200f, new ConfigDescription(
                "Highest gravity, as a percent of normal.", new AcceptableValueRange<float>(1f, 500f)));
        }

        /// <summary>
        /// Must run after Bind, because the sliders wrap the entries Bind creates.
        /// </summary>
        public static void RegisterSettings()
        {
            ModSettingsManager.AddOption(new StepSliderOption(_minPercent, new StepSliderConfig
            {
                min = 1f,
                max = 500f,
                increment = 1f,
                FormatString = "{0:0}%",
                category = "Gravity",
                name = "Minimum gravity",
                description = "Lowest gravity, as a percent of normal."
            }));
            ModSettingsManager.AddOption(new StepSliderOption(_maxPercent, new StepSliderConfig
            {
                min = 1f,
                max = 500f,
                increment = 1f,
                FormatString = "{0:0}%",
                category = "Gravity",
                name = "Maximum gravity",
                description = "Highest gravity, as a percent of normal."
            }));
        }

        public static void Hooks()
        {
            On.RoR2.Run.OnUserAdded += OnUserAdded;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient += OnStartClient;
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            Stage.onServerStageBegin += OnServerStageBegin;
            // Registering here as well means the server handler exists before the first run
            // starts.
            RegisterHandlers();
        }

        public static void Unhooks()
        {
            On.RoR2.Run.OnUserAdded -= OnUserAdded;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient -= OnStartClient;
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            Stage.onServerStageBegin -= OnServerStageBegin;
            // Restore runs before the baseline flag is cleared, because Restore needs the baseline
            // to write it back; handlers stay registered.
            Restore();
            _hasBaseline = false;
        }

        public static void FixedUpdateTick()
        {
            if (!Run.instance)
            {
                return;
            }

            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Gravity);
            // A level of zero or below counts as off, and the scene gravity is put back.
            if (level <= 0)
            {
                Restore();
                return;
            }

            // A change in stage count recaptures the baseline, so a new scene's gravity becomes
            // the base to scale.
            TrackStageGravity();

            if (!_hasBaseline)
            {
                CaptureBaseline();
            }

            // Wait for the server roll before touching the engine value. Clients get it in a sync message.
            if (!_hasBaseline || !_hasRoll)
            {
                return;
            }

            // Example: baseline (0,-30,0) with _current 0.5 writes (0,-15,0); rewriting it each
            // call puts the scaled value back if anything else changed Physics.gravity during the
            // stage.
            _lastWritten = _baseline * _current;
            Physics.gravity = _lastWritten;
            _applied = true;
        }

        private static void OnRunStart(Run run)
        {
            // Restore goes first while the baseline is still valid; then every multiplier returns
            // to 1 and the stage sentinel is reset, so the first tick of the new run recaptures.
            Restore();
            _hasBaseline = false;
            _hasRoll = false;
            _stage = int.MinValue;
            _from = 1f;
            _to = 1f;
            _current = 1f;
            RegisterHandlers();
        }

        private static void OnRunDestroy(Run run)
        {
            // The stage key is kept here; the multipliers go back to 1 only if Restore actually
            // wrote gravity.
            Restore();
            _hasBaseline = false;
            _hasRoll = false;
        }

        private static void OnServerStageBegin(Stage stage)
        {
            // Rolls only on the server; clients learn the result through OnGravityMessage.
            if (!NetworkServer.active || !Run.instance || ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Gravity) <= 0)
            {
                return;
            }

            TrackStageGravity();
            // Called even when a baseline exists, but it is replaced only if gravity no longer
            // matches the last scaled write.
            CaptureBaseline();
            if (!_hasBaseline)
            {
                // A scene whose gravity is near zero yields no baseline, so no roll is made.
                return;
            }

            Roll();
        }

        private static void TrackStageGravity()
        {
            int stage = Run.instance.stageClearCount;
            if (stage == _stage)
            {
                return;
            }

            _stage = stage;
            CaptureBaseline();
        }

        private static void CaptureBaseline()
        {
            Vector3 current = Physics.gravity;
            // sqrMagnitude 0.01 means a distance of 0.1; if gravity still equals the last write,
            // the baseline is kept, so a scaled value is never taken as the new base (0.5 on top
            // of 0.5 would compound to 0.25).
            if (!_hasBaseline || (current - _lastWritten).sqrMagnitude > 0.01f)
            {
                _baseline = current;
                // Gravity of length 0.1 or less counts as no baseline, which blocks scaling.
                _hasBaseline = _baseline.sqrMagnitude > 0.01f;
            }
        }

        private static void Roll()
        {
            // Each roll is absolute against the baseline rather than compounding; _from keeps the
            // previous multiplier for the announcement and the message.
            _from = _current;
            _to = PickTarget();
            _current = _to;
            // The run stopwatch time travels to clients in the message but does not affect the
            // applied value.
            _rollStart = Run.instance.GetRunStopwatch();
            _hasRoll = true;
            _lastWritten = _baseline * _current;
            Physics.gravity = _lastWritten;
            _applied = true;
            SendGravity();
            Announce();
        }

        private static float PickTarget()
        {
            // Example: the defaults 5 and 200 become 0.05 and 2.0, and Random.value 0.5 gives
            // 1.025.
            float min = (_minPercent != null ? _minPercent.Value : 5f) / 100f;
            float max = (_maxPercent != null ? _maxPercent.Value : 200f) / 100f;
            if (max < min)
            {
                float swap = min;
                min = max;
                max = swap;
            }

            return Mathf.Lerp(min, max, Random.value);
        }

        private static void Announce()
        {
            string word = "stable";
            // Only a change larger than 20% of the previous multiplier counts: from 1.0 to 1.15 is
            // stable, to 1.3 is rising, to 0.7 is falling.
            if (Mathf.Abs(_to - _from) > _from * 0.2f)
            {
                word = _to > _from ? "rising" : "falling";
            }

            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "Gravity is " + word + "." });
        }

        private static void Restore()
        {
            // With nothing written or no baseline, only the flag is cleared; the multipliers and
            // _hasRoll are left as they are.
            if (!_applied || !_hasBaseline)
            {
                _applied = false;
                return;
            }

            Physics.gravity = _baseline;
            _lastWritten = _baseline;
            _applied = false;
            _hasRoll = false;
            _current = 1f;
            _from = 1f;
            _to = 1f;
        }

        private static void RegisterHandlers()
        {
            // The flag allows only one pass; clients created afterwards get the handler from
            // OnStartClient.
            if (_handlersRegistered)
            {
                return;
            }

            // The server side also gets the handler, but OnGravityMessage ignores messages while
            // the server is active.
            NetworkServer.RegisterHandler(GravityMessageId, OnGravityMessage);
            if (NetworkClient.allClients != null)
            {
                foreach (NetworkClient client in NetworkClient.allClients)
                {
                    client.RegisterHandler(GravityMessageId, OnGravityMessage);
                }
            }

            _handlersRegistered = true;
        }

        private static void OnStartClient(On.RoR2.Networking.NetworkManagerSystem.orig_OnStartClient orig,
            NetworkManagerSystem self, NetworkClient client)
        {
            orig(self, client);
            // Registers after the original start-up so each new client can receive the roll.
            client?.RegisterHandler(GravityMessageId, OnGravityMessage);
        }

        private static void OnUserAdded(On.RoR2.Run.orig_OnUserAdded orig, Run self, NetworkUser user)
        {
            orig(self, user);
            // A player who joins later is sent the current roll on their connection only, and only
            // after a roll exists.
            if (!NetworkServer.active || !_hasRoll || !user || user.connectionToClient == null)
            {
                return;
            }

            SendGravity(user.connectionToClient.connectionId);
        }

        private static void OnGravityMessage(NetworkMessage message)
        {
            // The server already applied the value in Roll, so a host skips its own message.
            if (message == null || NetworkServer.active)
            {
                return;
            }

            GravityMessage gravity = message.ReadMessage<GravityMessage>();
            _from = gravity.From;
            _to = gravity.To;
            _rollStart = gravity.Start;
            // A client takes the target as its current multiplier; the Interval field is not used
            // here.
            _current = gravity.To;
            _hasRoll = true;

            if (!_hasBaseline)
            {
                CaptureBaseline();
            }

            // With no baseline yet, the roll is kept, and FixedUpdateTick applies it once gravity
            // can be captured.
            if (!_hasBaseline)
            {
                return;
            }

            _lastWritten = _baseline * _current;
            Physics.gravity = _lastWritten;
            _applied = true;
        }

        /// <summary>
        /// With no id the message goes to all clients; with an id it goes to that connection alone.
        /// </summary>
        private static void SendGravity(int? connectionId = null)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            GravityMessage message = new GravityMessage
            {
                From = _from,
                To = _to,
                Start = _rollStart,
                Interval = 0f
            };

            if (connectionId.HasValue)
            {
                NetworkServer.SendToClient(connectionId.Value, GravityMessageId, message);
            }
            else
            {
                NetworkServer.SendToAll(GravityMessageId, message);
            }
        }

        /// <summary>
        /// Serialize and Deserialize must keep the same four floats in the same order, or clients
        /// read shifted values.
        /// </summary>
        private sealed class GravityMessage : MessageBase
        {
            public float From;
            public float To;
            public float Start;
            public float Interval;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(From);
                writer.Write(To);
                writer.Write(Start);
                writer.Write(Interval);
            }

            public override void Deserialize(NetworkReader reader)
            {
                From = reader.ReadSingle();
                To = reader.ReadSingle();
                Start = reader.ReadSingle();
                Interval = reader.ReadSingle();
            }
        }
    }
}
