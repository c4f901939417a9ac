// Stand-in for UNet's NetworkReader: reads back, in order, what a NetworkWriter wrote.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkReader
    {
        private readonly byte[] _buffer;
        private int _position;

        public NetworkReader()
            : this(new byte[0])
        {
        }

        public NetworkReader(byte[] buffer)
        {
            _buffer = buffer ?? new byte[0];
        }

        public NetworkReader(NetworkWriter writer)
            : this(writer.ToArray())
        {
        }

        public uint Position => (uint)_position;

        public int Length => _buffer.Length;

        private byte[] Take(int count)
        {
            if (count < 0 || _position + count > _buffer.Length)
            {
                throw new IndexOutOfRangeException($"NetworkReader: reading {count} bytes at {_position} of {_buffer.Length}");
            }

            var bytes = new byte[count];
            Array.Copy(_buffer, _position, bytes, 0, count);
            _position += count;
            return bytes;
        }

        public byte ReadByte() => Take(1)[0];

        public ushort ReadUInt16() => BitConverter.ToUInt16(Little(2), 0);

        public int ReadInt32() => BitConverter.ToInt32(Little(4), 0);

        public float ReadSingle() => BitConverter.ToSingle(Little(4), 0);

        private byte[] Little(int count)
        {
            byte[] bytes = Take(count);
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return bytes;
        }

        public string ReadString()
        {
            ushort length = ReadUInt16();
            return Encoding.UTF8.GetString(Take(length));
        }

        public uint ReadPackedUInt32()
        {
            ulong value = ReadPackedUInt64();
            if (value > uint.MaxValue)
            {
                throw new IndexOutOfRangeException("NetworkReader: packed value does not fit a uint");
            }

            return (uint)value;
        }

        /// <summary>
        /// Decodes the 7-bit groups written by this stub's NetworkWriter; UNet uses a different
        /// packed layout, so bytes from UNet would not decode the same way.
        /// </summary>
        public ulong ReadPackedUInt64()
        {
            ulong value = 0;
            int shift = 0;
            byte b;
            do
            {
                b = ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                shift += 7;
            }
            while ((b & 0x80) != 0);
            return value;
        }

        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());

        public T ReadMessage<T>() where T : MessageBase, new()
        {
            var msg = new T();
            msg.Deserialize(this);
            return msg;
        }
    }
}
