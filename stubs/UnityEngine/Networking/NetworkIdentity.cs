// Stand-in for UNet's NetworkIdentity: the netId of a networked object (a fresh one when it wakes
// or is spawned) and who owns it; ownership fields are set by the host side.
namespace UnityEngine.Networking
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        private static uint _nextNetId = 1;

        public NetworkInstanceId netId { get; private set; }

        /// <summary>On the server: the connection of the player this object belongs to (host side sets it).</summary>
        public NetworkConnection connectionToClient { get; set; }

        /// <summary>The connection that has authority over this object (host side sets it).</summary>
        public NetworkConnection clientAuthorityOwner { get; set; }

        public bool hasAuthority { get; set; }

        public bool isLocalPlayer { get; set; }

        public bool isServer => NetworkServer.active && !netId.IsEmpty();

        private void Awake()
        {
            netId = new NetworkInstanceId(_nextNetId++);
        }

        internal void EnsureNetId()
        {
            if (netId.IsEmpty())
            {
                netId = new NetworkInstanceId(_nextNetId++);
            }
        }
    }
}
