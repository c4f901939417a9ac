// Stand-in for the game's Artifact of Spite manager: while the artifact is on, each monster death
// on the server queues bombs that fall around the corpse (kept as requests: no projectile here).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Artifacts
{
    public static class BombArtifactManager
    {
        public const int maxBombCount = 30;
        public const float bombDamageCoefficient = 1.5f;
        public const float extraBombPerRadius = 4f;

        /// <summary>Bombs waiting to fall: the game spawns one per request over the next fixed steps.</summary>
        public static readonly Queue<BombRequest> bombRequestQueue = new Queue<BombRequest>();

        private static bool _listening;

        internal static void Init()
        {
            RunArtifactManager.onArtifactEnabledGlobal += OnArtifactEnabled;
            RunArtifactManager.onArtifactDisabledGlobal += OnArtifactDisabled;
        }

        private static void OnArtifactEnabled(RunArtifactManager manager, ArtifactDef artifactDef)
        {
            if (NetworkServer.active && artifactDef == RoR2Content.Artifacts.Bomb && !_listening)
            {
                _listening = true;
                GlobalEventManager.onCharacterDeathGlobal += OnServerCharacterDeath;
            }
        }

        private static void OnArtifactDisabled(RunArtifactManager manager, ArtifactDef artifactDef)
        {
            if (artifactDef == RoR2Content.Artifacts.Bomb && _listening)
            {
                _listening = false;
                GlobalEventManager.onCharacterDeathGlobal -= OnServerCharacterDeath;
                bombRequestQueue.Clear();
            }
        }

        private static void OnServerCharacterDeath(DamageReport damageReport) =>
            On.RoR2.Artifacts.BombArtifactManager.OnServerCharacterDeath_Chain(OnServerCharacterDeathOrig)(damageReport);

        private static void OnServerCharacterDeathOrig(DamageReport damageReport)
        {
            CharacterBody victim = damageReport?.victimBody;
            if (!NetworkServer.active || !victim || damageReport.victimTeamIndex != TeamIndex.Monster)
            {
                return;
            }

            Vector3 center = victim.transform.position;
            int count = Mathf.Clamp(Mathf.CeilToInt(victim.radius * extraBombPerRadius), 1, maxBombCount);
            for (int i = 0; i < count; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * (victim.radius + 4f);
                bombRequestQueue.Enqueue(new BombRequest
                {
                    spawnPosition = center + new Vector3(offset.x, 0f, offset.y),
                    bombBaseDamage = victim.damage * bombDamageCoefficient,
                    attacker = victim.gameObject,
                    teamIndex = damageReport.victimTeamIndex,
                });
            }
        }

        public struct BombRequest
        {
            public Vector3 spawnPosition;
            public float bombBaseDamage;
            public GameObject attacker;
            public TeamIndex teamIndex;
        }
    }
}

namespace On.RoR2.Artifacts
{
    public static class BombArtifactManager
    {
        public delegate void orig_OnServerCharacterDeath(global::RoR2.DamageReport damageReport);

        public delegate void hook_OnServerCharacterDeath(orig_OnServerCharacterDeath orig, global::RoR2.DamageReport damageReport);

        public static event hook_OnServerCharacterDeath OnServerCharacterDeath;

        internal static orig_OnServerCharacterDeath OnServerCharacterDeath_Chain(orig_OnServerCharacterDeath orig) => HookChain.Build(OnServerCharacterDeath, orig);
    }
}
