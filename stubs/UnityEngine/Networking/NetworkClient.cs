// Stand-in for UNet's NetworkClient in a one-process loopback. new NetworkClient() is the host's
// own client (connection id 0); new NetworkClient(conn) is the client of a remote player at the
// other end of the server-side connection conn the host side created. Handlers are per client.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public class NetworkClient
    {
        internal readonly Dictionary<short, NetworkMessageDelegate> Handlers = new Dictionary<short, NetworkMessageDelegate>();
        internal readonly bool remote;

        /// <summary>The host's own client: its server-side connection has id 0.</summary>
        public NetworkClient()
            : this(new NetworkConnection { connectionId = 0 }, false)
        {
        }

        /// <summary>The client of a remote player at the other end of the server-side connection.</summary>
        public NetworkClient(NetworkConnection conn)
            : this(conn, true)
        {
        }

        private NetworkClient(NetworkConnection serverSide, bool remote)
        {
            this.remote = remote;
            serverSide.client = this;
            connection = new NetworkConnection
            {
                connectionId = serverSide.connectionId,
                client = this,
                toServer = true,
                serverSide = serverSide,
            };
            isConnected = true;
            NetworkServer.AddExternalConnection(serverSide);
            allClients.Add(this);
        }

        /// <summary>Set by the host side: true while this process runs a client.</summary>
        public static bool active { get; set; }

        public static List<NetworkClient> allClients { get; } = new List<NetworkClient>();

        /// <summary>This client's connection to the server.</summary>
        public NetworkConnection connection { get; }

        public bool isConnected { get; private set; }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => Handlers[msgType] = handler;

        public bool Send(short msgType, MessageBase msg) => isConnected && connection.Send(msgType, msg);

        public void Shutdown()
        {
            isConnected = false;
            allClients.Remove(this);
            NetworkServer.RemoveConnection(connection.serverSide);
        }

        public static void ShutdownAll()
        {
            foreach (NetworkClient client in allClients.ToArray())
            {
                client.Shutdown();
            }

            active = false;
        }
    }
}
