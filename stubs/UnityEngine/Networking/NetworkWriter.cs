// Stand-in for UNet's NetworkWriter: writes each value as little-endian bytes into a growing buffer.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public NetworkWriter()
        {
            _writer = new BinaryWriter(_stream, new UTF8Encoding(false));
        }

        public short Position => (short)_stream.Position;

        public byte[] ToArray()
        {
            _writer.Flush();
            return _stream.ToArray();
        }

        public void Write(byte value) => _writer.Write(value);

        public void Write(sbyte value) => _writer.Write(value);

        /// <summary>
        /// A char goes out as two bytes here, whereas UNet's NetworkWriter writes a char as a
        /// single byte.
        /// </summary>
        public void Write(char value) => _writer.Write((ushort)value);

        public void Write(bool value) => _writer.Write((byte)(value ? 1 : 0));

        public void Write(short value) => _writer.Write(value);

        public void Write(ushort value) => _writer.Write(value);

        public void Write(int value) => _writer.Write(value);

        public void Write(uint value) => _writer.Write(value);

        public void Write(long value) => _writer.Write(value);

        public void Write(ulong value) => _writer.Write(value);

        public void Write(float value) => _writer.Write(value);

        public void Write(double value) => _writer.Write(value);

        /// <summary>A ushort byte count, then the UTF-8 bytes; null is written as "".</summary>
        public void Write(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            // Only strings over 65535 UTF-8 bytes are rejected here, while UNet rejects strings of
            // 32 KB or more.
            if (bytes.Length > ushort.MaxValue)
            {
                throw new IndexOutOfRangeException("NetworkWriter.Write(string) too long: " + bytes.Length);
            }

            _writer.Write((ushort)bytes.Length);
            _writer.Write(bytes);
        }

        public void Write(byte[] buffer, int count) => _writer.Write(buffer, 0, count);

        /// <summary>7 bits a byte, low bits first, the high bit set while more follow.</summary>
        public void WritePackedUInt32(uint value) => WritePackedUInt64(value);

        /// <summary>
        /// UNet writes values up to 240 as one byte and larger ones with a leading marker byte, so
        /// this 7-bit layout does not match UNet byte for byte.
        /// </summary>
        public void WritePackedUInt64(ulong value)
        {
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                if (value != 0)
                {
                    b |= 0x80;
                }

                _writer.Write(b);
            }
            while (value != 0);
        }

        public void Write(Vector2 value)
        {
            Write(value.x);
            Write(value.y);
        }

        public void Write(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void Write(Quaternion value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
            Write(value.w);
        }

        public void Write(Color value)
        {
            Write(value.r);
            Write(value.g);
            Write(value.b);
            Write(value.a);
        }

        public void Write(Color32 value)
        {
            Write(value.r);
            Write(value.g);
            Write(value.b);
            Write(value.a);
        }

        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);

        /// <summary>The object's NetworkIdentity netId; 0 for null or an object without one.</summary>
        public void Write(GameObject value)
        {
            NetworkIdentity identity = value ? value.GetComponent<NetworkIdentity>() : null;
            Write(identity ? identity.netId : new NetworkInstanceId(0));
        }

        public void Write(MessageBase msg) => msg.Serialize(this);
    }
}
