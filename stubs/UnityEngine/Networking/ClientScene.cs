// Stand-in for UNet's ClientScene: the client's ready connection and lookup of spawned objects.
namespace UnityEngine.Networking
{
    public static class ClientScene
    {
        /// <summary>Set by the host side on a simulated remote client; also set while a remote client's handler runs.</summary>
        public static NetworkConnection readyConnection { get; set; }

        public static bool ready => readyConnection != null;

        public static GameObject FindLocalObject(NetworkInstanceId netId) => Loopback.FindObject(netId);
    }
}
