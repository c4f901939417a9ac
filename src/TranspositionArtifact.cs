/*
 * On the server, at a fixed interval, moves every living player to the next living player's
 * position in a rotation and announces it in chat. The interval comes from config and is divided
 * by the artifact's effect level. The timer restarts whenever the server is inactive or the effect
 * is off.
 */
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia
{
    internal static class TranspositionArtifact
    {
        static ConfigEntry<float> _interval;
        static float _timer;

        public static void Bind(ConfigFile config)
        {
            _interval = config.Bind(
                "Transposition",
                "SwapInterval",
                30f,
                new ConfigDescription(
                    "Seconds between swaps. Doubled artifacts wait half as long.",
                    new AcceptableValueRange<float>(1f, 300f)));
        }

        public static void RegisterSettings()
        {
            ModSettingsManager.AddOption(new StepSliderOption(_interval, new StepSliderConfig
            {
                min = 1f,
                max = 300f,
                increment = 0.5f,
                FormatString = "{0:0.0}s",
                name = "Swap interval",
                description = "Seconds between swaps. Doubled artifacts wait half as long.",
                category = "Transposition"
            }));
        }

        public static void Hooks()
        {
        }

        public static void FixedUpdateTick()
        {
            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Transposition);
            // Clients and inactive states reset the timer, so a re-enabled artifact waits a full
            // interval before the next swap.
            if (!NetworkServer.active || level <= 0)
            {
                _timer = 0f;
                return;
            }

            Run run = Run.instance;
            // A missing run or a finished game pauses the timer without resetting it.
            if (!run || run.isGameOverServer)
            {
                return;
            }

            // For example, 30 seconds at level 2 gives a swap every 15 seconds.
            float interval = (_interval != null ? _interval.Value : 30f) / level;
            _timer += Time.fixedDeltaTime;
            if (_timer < interval)
            {
                return;
            }
            _timer = 0f;
            SwapAllPlayers();
        }

        /// <summary>
        /// Player i goes to player i+1's spot, and the last goes to the first. With players A, B
        /// and C, A moves to B, B moves to C, and C moves to A. All destinations are read before
        /// anyone moves, so no one is sent to a spot that has already changed.
        /// </summary>
        static void SwapAllPlayers()
        {
            var players = new List<CharacterBody>();
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterBody body = player?.master?.GetBody();
                if (!body || !body.healthComponent || !body.healthComponent.alive)
                {
                    continue;
                }
                players.Add(body);
            }
            // With fewer than two living players there is nothing to swap, and no chat message is
            // sent.
            if (players.Count < 2)
            {
                return;
            }

            Vector3[] destinations = new Vector3[players.Count];
            for (int i = 0; i < players.Count; i++)
            {
                int source = (i + 1) % players.Count;
                destinations[i] = players[source].footPosition;
            }
            for (int i = 0; i < players.Count; i++)
            {
                Move(players[i], destinations[i]);
            }

            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = "<color=#59d9ff>Artifact of Transposition</color> swapped everyone's positions!"
            });
        }

        /// <summary>
        /// A body this instance has authority over is teleported directly; otherwise the owning
        /// client is asked to teleport it by RPC. Both ways force the body out of any vehicle.
        /// </summary>
        static void Move(CharacterBody body, Vector3 footPosition)
        {
            if (!body)
            {
                return;
            }
            if (body.hasEffectiveAuthority)
            {
                TeleportHelper.TeleportBody(body, footPosition, true);
            }
            else
            {
                body.CallRpcTeleportWithLocalAuthority(new TeleportHelper.TeleportBodyArgs
                {
                    targetPosition = footPosition,
                    forceOutOfVehicle = true
                });
            }
        }
    }
}
