// Stand-in for the game's master summon request: Perform instantiates the master prefab, puts it on
// its team, gives it a network id, copies an inventory, lets the caller set it up, then spawns its
// body at the position.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        /// <summary>The body of the summoner: the new master becomes its master's minion and joins its team.</summary>
        public GameObject summonerBodyObject;

        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel;
        public Inventory inventoryToCopy;

        /// <summary>Called with the new master before its body is spawned.</summary>
        public Action<CharacterMaster> preSpawnSetupCallback;

        public CharacterMaster Perform()
        {
            if (!masterPrefab || !masterPrefab.GetComponent<CharacterMaster>())
            {
                return null;
            }

            GameObject masterObject = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            masterObject.SetActive(true);
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();

            CharacterBody summonerBody = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            TeamIndex team = master.teamIndex;
            if (summonerBody && summonerBody.teamComponent)
            {
                team = summonerBody.teamComponent.teamIndex;
            }

            if (teamIndexOverride.HasValue)
            {
                team = teamIndexOverride.Value;
            }

            master.teamIndex = team;
            if (summonerBody && summonerBody.master)
            {
                MinionOwnership ownership = master.minionOwnership ? master.minionOwnership : masterObject.AddComponent<MinionOwnership>();
                ownership.SetOwner(summonerBody.master);
            }

            NetworkServer.Spawn(masterObject);
            if (inventoryToCopy && master.inventory)
            {
                master.inventory.CopyItemsFrom(inventoryToCopy);
                master.inventory.CopyEquipmentFrom(inventoryToCopy);
            }

            preSpawnSetupCallback?.Invoke(master);
            CharacterBody body = master.SpawnBody(position, rotation);
            if (body)
            {
                NetworkServer.Spawn(body.gameObject);
            }

            return master;
        }
    }
}
