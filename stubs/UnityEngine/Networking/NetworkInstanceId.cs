// Stand-in for UNet's NetworkInstanceId: the id a NetworkIdentity gets when it is spawned.
namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        private readonly uint _value;

        public NetworkInstanceId(uint value)
        {
            _value = value;
        }

        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);

        public uint Value => _value;

        public bool IsEmpty() => _value == 0;

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a._value == b._value;

        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a._value != b._value;

        public override bool Equals(object obj) => obj is NetworkInstanceId other && other._value == _value;

        public override int GetHashCode() => (int)_value;

        public override string ToString() => _value.ToString();
    }
}
