// Stand-in for UNet's ready-made messages in UnityEngine.Networking.NetworkSystem (the namespace
// is imported by the plug-in; no message of it is sent).
namespace UnityEngine.Networking.NetworkSystem
{
    public class EmptyMessage : MessageBase
    {
    }
}
