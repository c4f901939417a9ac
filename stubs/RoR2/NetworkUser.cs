// Stand-in for the game's NetworkUser: one per player in the session, linking the player's name,
// master, connection (the NetworkConnection the host side gives its NetworkIdentity) and, for a
// player on this machine, the LocalUser and its camera. Also NetworkPlayerName.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> InstancesList = new List<NetworkUser>();
        private static readonly List<NetworkUser> LocalPlayersList = new List<NetworkUser>();

        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = new ReadOnlyCollection<NetworkUser>(InstancesList);

        private static readonly ReadOnlyCollection<NetworkUser> ReadOnlyLocalPlayers = new ReadOnlyCollection<NetworkUser>(LocalPlayersList);

        /// <summary>The users played on this machine: those with a LocalUser.</summary>
        public static ReadOnlyCollection<NetworkUser> readOnlyLocalPlayersList
        {
            get
            {
                LocalPlayersList.Clear();
                foreach (NetworkUser user in InstancesList)
                {
                    if (user && user.localUser != null)
                    {
                        LocalPlayersList.Add(user);
                    }
                }

                return ReadOnlyLocalPlayers;
            }
        }

        /// <summary>The player's name (set by the host side).</summary>
        public string userName = "";

        /// <summary>The master object of this player (set by the host side or the run).</summary>
        public GameObject masterObject;

        private LocalUser _localUser;

        /// <summary>
        /// The local player on this machine for this user; null for a remote player. The host side sets
        /// it on the machine the player sits at. In the one-process loopback that machine is the host's,
        /// except while a remote player's client runs (NetworkServer inactive, ClientScene.readyConnection
        /// that client's): there only the user of that connection is local. On the host, a user whose
        /// connection leads to a remote client (any id but the host's own 0) is not local.
        /// </summary>
        public LocalUser localUser
        {
            get
            {
                NetworkConnection connection = connectionToClient;
                NetworkConnection ready = ClientScene.readyConnection;
                if (!NetworkServer.active && ready != null)
                {
                    return connection != null && connection.connectionId == ready.connectionId ? _localUser : null;
                }

                return connection == null || connection.connectionId == 0 ? _localUser : null;
            }
            set => _localUser = value;
        }

        public CharacterMaster master
        {
            get => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
            set => masterObject = value ? value.gameObject : null;
        }

        public CameraRigController cameraRigController => localUser?.cameraRigController;

        /// <summary>True once the current run has taken this user in (Run.OnUserAdded).</summary>
        public bool isParticipating
        {
            get
            {
                Run run = Run.instance;
                if (!run)
                {
                    return false;
                }

                foreach (NetworkUser user in run.users)
                {
                    if (user == this)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public NetworkPlayerName GetNetworkPlayerName() => new NetworkPlayerName { nameOverride = userName };

        public CharacterBody GetCurrentBody()
        {
            CharacterMaster m = master;
            return m ? m.GetBody() : null;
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

    public struct NetworkPlayerName
    {
        public string nameOverride;

        public string GetResolvedName() => nameOverride ?? "";
    }
}
