// Stand-in for the networking library's deserializer (Mirror.NetworkReader), written from this project's calls.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Reads what NetworkWriter wrote, in the same encoding. Reading past the end throws
    /// EndOfStreamException; a malformed varint or string throws InvalidDataException.
    /// </summary>
    public class NetworkReader
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly byte[] buffer;
        private int position;

        public NetworkReader(byte[] bytes)
        {
            buffer = bytes ?? Array.Empty<byte>();
        }

        public int Position => position;

        public int Remaining => buffer.Length - position;

        public byte ReadByte()
        {
            Require(1);
            return buffer[position++];
        }

        public bool ReadBool()
        {
            return ReadByte() != 0;
        }

        public float ReadFloat()
        {
            Require(4);
            float value = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(position, 4));
            position += 4;
            return value;
        }

        /// <summary>
        /// LEB128 is this stub's own varint format; Mirror's Compression varints use a scheme keyed
        /// on the first byte's value, so the bytes differ from the library's.
        /// </summary>
        public ulong ReadVarULong()
        {
            ulong value = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte next = ReadByte();
                if (shift == 63 && next > 1)
                {
                    throw new InvalidDataException("VarULong overflows 64 bits.");
                }
                value |= (ulong)(next & 0x7F) << shift;
                if ((next & 0x80) == 0)
                {
                    return value;
                }
            }
            throw new InvalidDataException("VarULong longer than 10 bytes.");
        }

        public uint ReadVarUInt()
        {
            ulong value = ReadVarULong();
            if (value > uint.MaxValue)
            {
                throw new InvalidDataException("VarUInt overflows 32 bits.");
            }
            return (uint)value;
        }

        public int ReadVarInt()
        {
            uint zigzag = ReadVarUInt();
            return (int)(zigzag >> 1) ^ -(int)(zigzag & 1);
        }

        public string ReadString()
        {
            // The length + 1 prefix comes as a VarUInt here; Mirror writes it as a fixed two-byte
            // ushort, which also caps a string's size.
            uint lengthPlusOne = ReadVarUInt();
            if (lengthPlusOne == 0)
            {
                return null;
            }
            uint length = lengthPlusOne - 1;
            if (length > Remaining)
            {
                throw new EndOfStreamException($"String of {length} bytes with {Remaining} left.");
            }
            string value;
            try
            {
                value = Utf8.GetString(buffer, position, (int)length);
            }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException("String is not valid UTF-8.", exception);
            }
            position += (int)length;
            return value;
        }

        public Vector2 ReadVector2()
        {
            return new Vector2(ReadFloat(), ReadFloat());
        }

        public Vector3 ReadVector3()
        {
            return new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
        }

        public Quaternion ReadQuaternion()
        {
            return new Quaternion(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
        }

        private void Require(int count)
        {
            if (Remaining < count)
            {
                throw new EndOfStreamException($"Read of {count} bytes with {Remaining} left.");
            }
        }
    }
}
