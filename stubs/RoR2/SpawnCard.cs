// Stand-in for the game's spawn cards: a prefab the directors place, with a server-wide event for
// every successful spawn. InteractableSpawnCard.Spawn is hooked; CharacterSpawnCard summons a master.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public int directorCreditCost;
        public bool sendOverNetwork = true;

        /// <summary>Raised on the server after every successful spawn from a card.</summary>
        public static event Action<SpawnResult> onSpawnedServerGlobal;

        /// <summary>Spawns this card at a point and reports the result.</summary>
        public SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            var result = new SpawnResult
            {
                spawnRequest = spawnRequest,
                position = position,
                rotation = rotation,
            };
            Spawn(position, rotation, spawnRequest, ref result);
            if (NetworkServer.active && result.success)
            {
                onSpawnedServerGlobal?.Invoke(result);
            }

            spawnRequest?.onSpawnedServer?.Invoke(result);
            return result;
        }

        protected virtual void Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest, ref SpawnResult result)
        {
            SpawnPrefab(position, rotation, ref result);
        }

        /// <summary>The plain part of every card's spawn: a copy of the prefab at the point.</summary>
        protected void SpawnPrefab(Vector3 position, Quaternion rotation, ref SpawnResult result)
        {
            if (!prefab)
            {
                result.success = false;
                return;
            }

            GameObject instance = Instantiate(prefab, position, rotation);
            if (sendOverNetwork && NetworkServer.active)
            {
                NetworkServer.Spawn(instance);
            }

            result.spawnedInstance = instance;
            result.success = true;
        }

        public struct SpawnResult
        {
            public GameObject spawnedInstance;
            public DirectorSpawnRequest spawnRequest;
            public Vector3 position;
            public Quaternion rotation;
            public bool success;
        }
    }

    public class InteractableSpawnCard : SpawnCard
    {
        public bool skipSpawnWhenSacrificeArtifactEnabled;
        public float weightScalarWhenSacrificeArtifactEnabled = 1f;

        protected override void Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest, ref SpawnResult result) =>
            On.RoR2.InteractableSpawnCard.Spawn_Chain(SpawnOrig)(this, position, rotation, directorSpawnRequest, ref result);

        private static void SpawnOrig(InteractableSpawnCard self, Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest, ref SpawnResult result)
        {
            // Sacrifice takes these interactables out of the stage.
            if (self.skipSpawnWhenSacrificeArtifactEnabled && RunArtifactManager.instance &&
                RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.Sacrifice))
            {
                result.success = false;
                return;
            }

            // The game's interactable card can also tilt the object to the ground and jitter its
            // turn; here the prefab keeps the given rotation as is.
            self.SpawnPrefab(position, rotation, ref result);
        }
    }

    public class CharacterSpawnCard : SpawnCard
    {
        /// <summary>Summons the card's master prefab; the spawned instance is the master's object.</summary>
        protected override void Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest, ref SpawnResult result)
        {
            if (!prefab)
            {
                result.success = false;
                return;
            }

            var summon = new MasterSummon
            {
                masterPrefab = prefab,
                position = position,
                rotation = rotation,
                ignoreTeamMemberLimit = directorSpawnRequest != null && directorSpawnRequest.ignoreTeamMemberLimit,
                summonerBodyObject = directorSpawnRequest?.summonerBodyObject,
                teamIndexOverride = directorSpawnRequest?.teamIndexOverride,
            };

            // The game's character card also grants its items and equipment and applies its
            // loadout to the summoned master; this stub only summons it.
            CharacterMaster master = summon.Perform();
            result.spawnedInstance = master ? master.gameObject : null;
            result.success = master;
        }
    }
}

namespace On.RoR2
{
    public static class InteractableSpawnCard
    {
        public delegate void orig_Spawn(global::RoR2.InteractableSpawnCard self, global::UnityEngine.Vector3 position, global::UnityEngine.Quaternion rotation, global::RoR2.DirectorSpawnRequest directorSpawnRequest, ref global::RoR2.SpawnCard.SpawnResult result);

        public delegate void hook_Spawn(orig_Spawn orig, global::RoR2.InteractableSpawnCard self, global::UnityEngine.Vector3 position, global::UnityEngine.Quaternion rotation, global::RoR2.DirectorSpawnRequest directorSpawnRequest, ref global::RoR2.SpawnCard.SpawnResult result);

        public static event hook_Spawn Spawn;

        internal static orig_Spawn Spawn_Chain(orig_Spawn orig) => HookChain.Build(Spawn, orig);
    }
}
