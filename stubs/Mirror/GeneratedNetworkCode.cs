// Stand-in for the networking library's weaver-generated serializers (Mirror.GeneratedNetworkCode), written from this project's calls.
using System.IO;

namespace Mirror
{
    /// <summary>
    /// Array readers that PlayerNet's hand-written weaver output calls by this name, with the
    /// matching writers. An array is VarUInt (length + 1, 0 for null), then its elements: strings
    /// as NetworkWriter.WriteString, ints as VarInt.
    /// </summary>
    public static class GeneratedNetworkCode
    {
        public static string[] ReadStringArray(NetworkReader reader)
        {
            int length = ReadLength(reader);
            if (length < 0)
            {
                return null;
            }
            string[] array = new string[length];
            for (int i = 0; i < length; i++)
            {
                array[i] = reader.ReadString();
            }
            return array;
        }

        public static int[] ReadIntArray(NetworkReader reader)
        {
            int length = ReadLength(reader);
            if (length < 0)
            {
                return null;
            }
            int[] array = new int[length];
            for (int i = 0; i < length; i++)
            {
                array[i] = reader.ReadVarInt();
            }
            return array;
        }

        public static void WriteStringArray(NetworkWriter writer, string[] value)
        {
            writer.WriteVarUInt(value == null ? 0u : (uint)value.Length + 1);
            if (value == null)
            {
                return;
            }
            foreach (string item in value)
            {
                writer.WriteString(item);
            }
        }

        public static void WriteIntArray(NetworkWriter writer, int[] value)
        {
            writer.WriteVarUInt(value == null ? 0u : (uint)value.Length + 1);
            if (value == null)
            {
                return;
            }
            foreach (int item in value)
            {
                writer.WriteVarInt(item);
            }
        }

        /// <summary>
        /// -1 for null. Every element takes at least one byte, so a length above the bytes left
        /// is malformed and is refused before anything is allocated.
        /// </summary>
        private static int ReadLength(NetworkReader reader)
        {
            uint lengthPlusOne = reader.ReadVarUInt();
            if (lengthPlusOne == 0)
            {
                return -1;
            }
            uint length = lengthPlusOne - 1;
            if (length > reader.Remaining)
            {
                throw new EndOfStreamException($"Array of {length} elements with {reader.Remaining} bytes left.");
            }
            return (int)length;
        }
    }
}
