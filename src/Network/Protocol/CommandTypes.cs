/*
 * Defines the fixed 13-byte frame header used on the wire and a table-driven CRC-32 routine that
 * can produce the header's Checksum value. A sender builds a header with Create from the payload
 * size and a checksum, then writes it with Write. A receiver reads it back with Read, checks
 * IsValid, and uses PayloadSize to know how many bytes follow. Apart from the CRC lookup table,
 * which is built once when Crc32 is first used, both types hold no shared state.
 */
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol
{
    /// <summary>
    /// Message header structure for wire protocol.
    /// All messages have this 13-byte header.
    /// </summary>
    public struct MessageHeader
    {
        /// <summary>
        /// Sum of the written field sizes: 4 (Magic) + 4 (Length) + 1 (Type written as a byte) + 4
        /// (Checksum).
        /// </summary>
        public const int HeaderSize = 13;

        public uint Magic;       // 0x48435321
        public int Length;       // Total message length including header (13 bytes min)
        public MessageType Type; // Message type enum
        public uint Checksum;

        public bool IsValid => Magic == 0x48435321u;
        /// <summary>
        /// Derived from Length; Create(type, 8, crc) gives Length 21, so this yields 8. A Length
        /// below 13 read from the wire gives a negative value.
        /// </summary>
        public int PayloadSize => Length - HeaderSize;

        /// <summary>
        /// Field order here must match Read exactly; BinaryWriter writes each integer
        /// little-endian.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(Magic);
            writer.Write(Length);
            writer.Write((byte)Type);
            writer.Write(Checksum);
        }

        public static MessageHeader Read(BinaryReader reader)
        {
            return new MessageHeader
            {
                Magic = reader.ReadUInt32(),
                Length = reader.ReadInt32(),
                Type = (MessageType)reader.ReadByte(),
                Checksum = reader.ReadUInt32()
            };
        }

        public static MessageHeader Create(MessageType type, int payloadSize, uint checksum)
        {
            return new MessageHeader
            {
                Magic = 0x48435321u,
                Length = HeaderSize + payloadSize,
                Type = type,
                Checksum = checksum
            };
        }
    }

    /// <summary>
    /// CRC32 checksum calculator for message integrity.
    /// </summary>
    public static class Crc32
    {
        private static readonly uint[] Table = CreateTable();

        private static uint[] CreateTable()
        {
            uint[] table = new uint[256];
            // Each entry is the CRC of a single byte value. The value is shifted right eight
            // times, and the reflected CRC-32 polynomial is XOR-ed in whenever the low bit is 1,
            // so entry 0 stays 0.
            for (uint i = 0; i < 256; i++)
            {
                uint crc = i;
                for (int j = 0; j < 8; j++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
                table[i] = crc;
            }
            return table;
        }

        public static uint Compute(byte[] data)
        {
            return Compute(data, 0, data.Length);
        }

        /// <summary>
        /// Starts from all ones and inverts at the end, so an empty range returns 0. Each byte is
        /// folded into the low 8 bits of the running value to pick a table entry; an offset plus
        /// length beyond the array throws IndexOutOfRangeException.
        /// </summary>
        public static uint Compute(byte[] data, int offset, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc = (crc >> 8) ^ Table[(crc ^ data[i]) & 0xFF];
            }
            return crc ^ 0xFFFFFFFF;
        }
    }
}
