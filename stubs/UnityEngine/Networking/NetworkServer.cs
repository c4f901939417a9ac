// Stand-in for UNet's NetworkServer in a one-process loopback: handlers by message id, the
// connections of the players, sending to them, spawning (netIds) and finding spawned objects.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        internal static readonly Dictionary<short, NetworkMessageDelegate> Handlers = new Dictionary<short, NetworkMessageDelegate>();
        private static readonly List<NetworkConnection> Connections = new List<NetworkConnection>();

        /// <summary>Set by the host side: true while this process is the server.</summary>
        public static bool active { get; set; }

        public static ReadOnlyCollection<NetworkConnection> connections => Connections.AsReadOnly();

        /// <summary>A later registration for the same id replaces the earlier one.</summary>
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => Handlers[msgType] = handler;

        /// <summary>Adds a connection made by the host side for a player (a NetworkClient made for it adds it too).</summary>
        public static bool AddExternalConnection(NetworkConnection conn)
        {
            if (conn == null || Connections.Contains(conn))
            {
                return false;
            }

            Connections.Add(conn);
            return true;
        }

        internal static void RemoveConnection(NetworkConnection conn) => Connections.Remove(conn);

        /// <summary>Sends to every connection; true when each one's client had a handler for it.</summary>
        public static bool SendToAll(short msgType, MessageBase msg)
        {
            bool all = true;
            foreach (NetworkConnection conn in Connections.ToArray())
            {
                all &= conn.Send(msgType, msg);
            }

            return all;
        }

        public static void SendToClient(int connectionId, short msgType, MessageBase msg)
        {
            foreach (NetworkConnection conn in Connections.ToArray())
            {
                if (conn.connectionId == connectionId)
                {
                    conn.Send(msgType, msg);
                    return;
                }
            }
        }

        /// <summary>Gives the object's NetworkIdentity a netId if it has none yet.</summary>
        public static void Spawn(GameObject obj)
        {
            NetworkIdentity identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity)
            {
                identity.EnsureNetId();
            }
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) => Loopback.FindObject(netId);

        /// <summary>
        /// Host side, between games: forgets the connections and goes inactive. The handlers stay, as
        /// the process that registered them does.
        /// </summary>
        public static void Reset()
        {
            Connections.Clear();
            active = false;
        }
    }
}
