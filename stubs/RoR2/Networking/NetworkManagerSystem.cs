// Stand-in for the game's network manager: one per process (singleton); starting the client makes
// a NetworkClient and hands it to the hooked OnStartClient, where handlers get registered.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Networking
{
    public class NetworkManagerSystem : MonoBehaviour
    {
        public static NetworkManagerSystem singleton { get; private set; }

        public NetworkClient client { get; private set; }

        private void OnEnable()
        {
            singleton = this;
        }

        private void OnDisable()
        {
            if (singleton == this)
            {
                singleton = null;
            }
        }

        public void OnStartClient(NetworkClient newClient) =>
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient_Chain(OnStartClientOrig)(this, newClient);

        /// <summary>
        /// In this stub the end of the chain only stores the client; the game's class is a UNet
        /// NetworkManager whose client start does further setup.
        /// </summary>
        private static void OnStartClientOrig(NetworkManagerSystem self, NetworkClient newClient)
        {
            self.client = newClient;
        }
    }
}

namespace On.RoR2.Networking
{
    public static class NetworkManagerSystem
    {
        public delegate void orig_OnStartClient(global::RoR2.Networking.NetworkManagerSystem self, global::UnityEngine.Networking.NetworkClient newClient);

        public delegate void hook_OnStartClient(orig_OnStartClient orig, global::RoR2.Networking.NetworkManagerSystem self, global::UnityEngine.Networking.NetworkClient newClient);

        public static event hook_OnStartClient OnStartClient;

        internal static orig_OnStartClient OnStartClient_Chain(orig_OnStartClient orig) => HookChain.Build(OnStartClient, orig);
    }
}
