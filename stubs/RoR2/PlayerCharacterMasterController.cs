// Stand-in for the game's player master controller: marks a master as a player's and links it to
// that player's NetworkUser; every live one is listed in instances.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> InstancesList = new List<PlayerCharacterMasterController>();

        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = new ReadOnlyCollection<PlayerCharacterMasterController>(InstancesList);

        /// <summary>The object of the player's NetworkUser (set by the host side).</summary>
        public GameObject networkUserObject;

        public NetworkUser networkUser
        {
            get => networkUserObject ? networkUserObject.GetComponent<NetworkUser>() : null;
            set => networkUserObject = value ? value.gameObject : null;
        }

        public CharacterMaster master => GetComponent<CharacterMaster>();

        public CharacterBody body => master ? master.GetBody() : null;

        /// <summary>The player's name, or "" without a NetworkUser.</summary>
        public string GetDisplayName()
        {
            NetworkUser user = networkUser;
            return user ? user.userName : "";
        }

        private void OnEnable()
        {
            if (!InstancesList.Contains(this))
            {
                InstancesList.Add(this);
            }
        }

        private void OnDisable()
        {
            InstancesList.Remove(this);
        }
    }
}
