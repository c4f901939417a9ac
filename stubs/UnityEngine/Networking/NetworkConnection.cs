// Stand-in for UNet's NetworkConnection, as a loopback inside one process: a connection on the
// server side leads to the NetworkClient made for it, and that client's own connection leads back
// to the server. Send writes the message with a NetworkWriter and hands the bytes to the handlers
// registered for its id on the other end, at once.

namespace UnityEngine.Networking
{
    public class NetworkConnection
    {
        /// <summary>Set by the host side when it creates the connection for a player.</summary>
        public int connectionId = -1;

        public string address = "localhost";

        public bool isReady = true;

        /// <summary>The client at the other end of a server-side connection, or the client owning a client-side one.</summary>
        internal NetworkClient client;

        /// <summary>True for a client's own connection to the server.</summary>
        internal bool toServer;

        /// <summary>For a client's own connection: the server-side connection of that client.</summary>
        internal NetworkConnection serverSide;

        public bool isConnected => client != null && client.isConnected;

        public virtual bool Send(short msgType, MessageBase msg)
        {
            byte[] bytes = Write(msg);
            if (toServer)
            {
                return client != null && client.isConnected && Loopback.ToServer(msgType, bytes, serverSide ?? this);
            }

            return client != null && client.isConnected && Loopback.ToClient(client, msgType, bytes, this);
        }

        internal static byte[] Write(MessageBase msg)
        {
            var writer = new NetworkWriter();
            msg?.Serialize(writer);
            return writer.ToArray();
        }

        public override string ToString() => $"connectionId: {connectionId} isReady: {isReady}";
    }

    /// <summary>
    /// Hands message bytes to a handler. The receiving side of this one process is simulated for the
    /// call: a server handler runs with NetworkServer.active true; a handler of a remote player's client
    /// runs with NetworkServer.active false, NetworkClient.active true and ClientScene.readyConnection
    /// set to that client's connection. The host's own client runs as the host. All is restored after.
    /// </summary>
    internal static class Loopback
    {
        internal static bool ToServer(short msgType, byte[] bytes, NetworkConnection from)
        {
            if (!NetworkServer.Handlers.TryGetValue(msgType, out NetworkMessageDelegate handler) || handler == null)
            {
                return false;
            }

            bool serverWas = NetworkServer.active;
            try
            {
                NetworkServer.active = true;
                handler(new NetworkMessage { msgType = msgType, conn = from, reader = new NetworkReader(bytes) });
            }
            finally
            {
                NetworkServer.active = serverWas;
            }

            return true;
        }

        internal static bool ToClient(NetworkClient client, short msgType, byte[] bytes, NetworkConnection from)
        {
            if (!client.Handlers.TryGetValue(msgType, out NetworkMessageDelegate handler) || handler == null)
            {
                return false;
            }

            var message = new NetworkMessage { msgType = msgType, conn = client.connection, reader = new NetworkReader(bytes) };
            if (!client.remote)
            {
                handler(message);
                return true;
            }

            bool serverWas = NetworkServer.active;
            bool clientWas = NetworkClient.active;
            NetworkConnection readyWas = ClientScene.readyConnection;
            try
            {
                NetworkServer.active = false;
                NetworkClient.active = true;
                ClientScene.readyConnection = client.connection;
                handler(message);
            }
            finally
            {
                NetworkServer.active = serverWas;
                NetworkClient.active = clientWas;
                ClientScene.readyConnection = readyWas;
            }

            return true;
        }

        internal static GameObject FindObject(NetworkInstanceId netId)
        {
            if (netId.IsEmpty())
            {
                return null;
            }

            foreach (GameObject go in GameObject.All)
            {
                NetworkIdentity identity = go ? go.GetComponent<NetworkIdentity>() : null;
                if (identity && identity.netId == netId)
                {
                    return go;
                }
            }

            return null;
        }
    }
}
