// Stand-in for the networking library's serializer (Mirror.NetworkWriter), written from this project's calls.
using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Binary writer. Encoding: byte and bool as one byte; float as 4 bytes little-endian;
    /// VarUInt/VarULong as LEB128 (7 bits a byte, low bits first, high bit = more follows);
    /// VarInt zigzag-mapped then as VarUInt; string as VarUInt (UTF-8 length + 1, 0 for null) then
    /// the bytes; vectors and quaternions as their floats in x, y, z, w order.
    /// </summary>
    public class NetworkWriter
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private byte[] buffer = new byte[64];
        private int position;

        public int Position => position;

        public byte[] ToArray()
        {
            byte[] bytes = new byte[position];
            Array.Copy(buffer, bytes, position);
            return bytes;
        }

        public void WriteByte(byte value)
        {
            Ensure(1);
            buffer[position++] = value;
        }

        public void WriteBool(bool value)
        {
            WriteByte(value ? (byte)1 : (byte)0);
        }

        public void WriteFloat(float value)
        {
            Ensure(4);
            BinaryPrimitives.WriteSingleLittleEndian(buffer.AsSpan(position, 4), value);
            position += 4;
        }

        public void WriteVarULong(ulong value)
        {
            while (value >= 0x80)
            {
                WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            WriteByte((byte)value);
        }

        public void WriteVarUInt(uint value)
        {
            WriteVarULong(value);
        }

        public void WriteVarInt(int value)
        {
            WriteVarUInt((uint)((value << 1) ^ (value >> 31)));
        }

        public void WriteString(string value)
        {
            if (value == null)
            {
                WriteVarUInt(0);
                return;
            }
            byte[] bytes = Utf8.GetBytes(value);
            WriteVarUInt((uint)bytes.Length + 1);
            Ensure(bytes.Length);
            Array.Copy(bytes, 0, buffer, position, bytes.Length);
            position += bytes.Length;
        }

        public void WriteVector2(Vector2 value)
        {
            WriteFloat(value.x);
            WriteFloat(value.y);
        }

        public void WriteVector3(Vector3 value)
        {
            WriteFloat(value.x);
            WriteFloat(value.y);
            WriteFloat(value.z);
        }

        public void WriteQuaternion(Quaternion value)
        {
            WriteFloat(value.x);
            WriteFloat(value.y);
            WriteFloat(value.z);
            WriteFloat(value.w);
        }

        private void Ensure(int count)
        {
            if (position + count > buffer.Length)
            {
                Array.Resize(ref buffer, Math.Max(buffer.Length * 2, position + count));
            }
        }
    }
}
