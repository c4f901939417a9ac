// Stand-in for the game's director core: places a spawn request by its placement rule and spawns
// the card there (no navigation graph: the rule's point, or a random point in its ring).
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }

        private void OnEnable()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>Spawns the request's card on the server; null when nothing was spawned.</summary>
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            if (!NetworkServer.active || directorSpawnRequest?.spawnCard == null)
            {
                return null;
            }

            Vector3 position = (directorSpawnRequest.placementRule ?? new DirectorPlacementRule()).ChoosePosition(transform.position);
            SpawnCard.SpawnResult result = directorSpawnRequest.spawnCard.DoSpawn(position, Quaternion.identity, directorSpawnRequest);
            return result.success ? result.spawnedInstance : null;
        }
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public GameObject summonerBodyObject;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
        }
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode
        {
            Direct,
            Approximate,
            NearestNode,
            Random,
        }

        public PlacementMode placementMode = PlacementMode.Direct;
        public Transform spawnOnTarget;
        public Vector3? position;
        public float minDistance;
        public float maxDistance;

        /// <summary>The rule's point (its target, its position, else the fallback); Approximate and Random add an offset in the min..max ring.</summary>
        public Vector3 ChoosePosition(Vector3 fallback)
        {
            Vector3 center = spawnOnTarget ? spawnOnTarget.position : position ?? fallback;
            if (placementMode == PlacementMode.Direct || placementMode == PlacementMode.NearestNode || maxDistance <= 0f)
            {
                return center;
            }

            float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
            float distance = UnityEngine.Random.Range(minDistance, Mathf.Max(minDistance, maxDistance));
            return center + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
        }
    }
}
