// Stand-in for UNet's message types: MessageBase, NetworkMessage and the handler delegate.
namespace UnityEngine.Networking
{
    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer)
        {
        }

        public virtual void Deserialize(NetworkReader reader)
        {
        }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    /// <summary>One received message: its id, the connection it came over and a reader on its bytes.</summary>
    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var msg = new TMsg();
            msg.Deserialize(reader);
            return msg;
        }

        public void ReadMessage<TMsg>(TMsg msg) where TMsg : MessageBase => msg.Deserialize(reader);
    }
}
