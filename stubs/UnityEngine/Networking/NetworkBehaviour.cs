// Stand-in for UNet's NetworkBehaviour: a MonoBehaviour whose network state is read from the
// NetworkIdentity on its object (added with it, as the real one requires).
namespace UnityEngine.Networking
{
    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();

        public NetworkInstanceId netId => netIdentity ? netIdentity.netId : new NetworkInstanceId(0);

        public bool isServer => NetworkServer.active;

        public bool hasAuthority => netIdentity && netIdentity.hasAuthority;

        public bool isLocalPlayer => netIdentity && netIdentity.isLocalPlayer;

        public NetworkConnection connectionToClient => netIdentity ? netIdentity.connectionToClient : null;
    }
}
