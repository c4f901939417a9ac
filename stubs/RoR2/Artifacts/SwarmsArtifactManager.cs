// Stand-in for the game's Artifact of Swarms manager: while on, every monster a character card
// spawns on the server is spawned swarmSpawnCount times in all (hooked OnSpawnCardOnSpawnedServerGlobal).
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Artifacts
{
    public static class SwarmsArtifactManager
    {
        private static int swarmSpawnCount = 2;

        private static bool _inSpawn;

        private static bool _listening;

        internal static void Init()
        {
            RunArtifactManager.onArtifactEnabledGlobal += OnArtifactEnabled;
            RunArtifactManager.onArtifactDisabledGlobal += OnArtifactDisabled;
        }

        private static void OnArtifactEnabled(RunArtifactManager manager, ArtifactDef artifactDef)
        {
            if (NetworkServer.active && artifactDef == RoR2Content.Artifacts.Swarms && !_listening)
            {
                _listening = true;
                SpawnCard.onSpawnedServerGlobal += OnSpawnCardOnSpawnedServerGlobal;
            }
        }

        private static void OnArtifactDisabled(RunArtifactManager manager, ArtifactDef artifactDef)
        {
            if (artifactDef == RoR2Content.Artifacts.Swarms && _listening)
            {
                _listening = false;
                SpawnCard.onSpawnedServerGlobal -= OnSpawnCardOnSpawnedServerGlobal;
            }
        }

        private static void OnSpawnCardOnSpawnedServerGlobal(SpawnCard.SpawnResult result) =>
            On.RoR2.Artifacts.SwarmsArtifactManager.OnSpawnCardOnSpawnedServerGlobal_Chain(OnSpawnCardOnSpawnedServerGlobalOrig)(result);

        private static void OnSpawnCardOnSpawnedServerGlobalOrig(SpawnCard.SpawnResult result)
        {
            DirectorSpawnRequest request = result.spawnRequest;
            if (_inSpawn || !result.success || request == null || !(request.spawnCard is CharacterSpawnCard) ||
                (request.teamIndexOverride ?? TeamIndex.Monster) != TeamIndex.Monster)
            {
                return;
            }

            _inSpawn = true;
            try
            {
                for (int i = 1; i < swarmSpawnCount; i++)
                {
                    Vector2 offset = UnityEngine.Random.insideUnitCircle * 3f;
                    // Each extra copy spawns from the same request and nothing else is done to it
                    // or to the first spawn. In the game, monsters under the Artifact of Swarms
                    // also have their maximum health halved, and this stub never applies that.
                    request.spawnCard.DoSpawn(result.position + new Vector3(offset.x, 0f, offset.y), result.rotation, request);
                }
            }
            finally
            {
                _inSpawn = false;
            }
        }
    }
}

namespace On.RoR2.Artifacts
{
    public static class SwarmsArtifactManager
    {
        public delegate void orig_OnSpawnCardOnSpawnedServerGlobal(global::RoR2.SpawnCard.SpawnResult result);

        public delegate void hook_OnSpawnCardOnSpawnedServerGlobal(orig_OnSpawnCardOnSpawnedServerGlobal orig, global::RoR2.SpawnCard.SpawnResult result);

        public static event hook_OnSpawnCardOnSpawnedServerGlobal OnSpawnCardOnSpawnedServerGlobal;

        internal static orig_OnSpawnCardOnSpawnedServerGlobal OnSpawnCardOnSpawnedServerGlobal_Chain(orig_OnSpawnCardOnSpawnedServerGlobal orig) =>
            HookChain.Build(OnSpawnCardOnSpawnedServerGlobal, orig);
    }
}
