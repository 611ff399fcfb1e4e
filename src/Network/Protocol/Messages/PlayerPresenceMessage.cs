/*
 * Sends the map positions of every listed player in one payload. It starts with an 8-byte
 * ServerTick and a 4-byte entry count. Each entry follows with the same eight fields in the same
 * order: id, name, three floats, a flag byte, a clan id string and a 4-byte party id. Deserialize
 * rebuilds the list by reading that many entries in the same order.
 */
using System.Collections.Generic;
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Server -> Client positions of all tracked players.
    /// </summary>
    public class PlayerPresenceMessage
    {
        public long ServerTick { get; set; }
        /// <summary>
        /// Starts as an empty list, so Serialize with no players writes a count of 0 and
        /// Deserialize can Add to it without creating the list.
        /// </summary>
        public List<PlayerPresenceEntry> Players { get; set; } = new List<PlayerPresenceEntry>();

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(ServerTick);
                // The count tells Deserialize how many fixed-order entries follow; every entry
                // must write all eight fields for the offsets to line up.
                writer.Write(Players.Count);
                foreach (var entry in Players)
                {
                    writer.Write(entry.PlayerId);
                    writer.Write(entry.PlayerName ?? string.Empty);
                    writer.Write(entry.PosX);
                    writer.Write(entry.PosY);
                    writer.Write(entry.Bearing);
                    writer.Write(entry.Flags);
                    writer.Write(entry.ClanId ?? string.Empty);
                    writer.Write(entry.AssignedPartyId);
                }
                return ms.ToArray();
            }
        }

        public static PlayerPresenceMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                var msg = new PlayerPresenceMessage
                {
                    ServerTick = reader.ReadInt64()
                };
                // The count read here controls the loop; 0 or a negative value yields an empty
                // Players list.
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    msg.Players.Add(new PlayerPresenceEntry
                    {
                        PlayerId = reader.ReadInt32(),
                        PlayerName = reader.ReadString(),
                        PosX = reader.ReadSingle(),
                        PosY = reader.ReadSingle(),
                        Bearing = reader.ReadSingle(),
                        Flags = reader.ReadByte(),
                        ClanId = reader.ReadString(),
                        AssignedPartyId = reader.ReadUInt32()
                    });
                }
                return msg;
            }
        }
    }

    /// <summary>
    /// One player in a PlayerPresenceMessage.
    /// </summary>
    public class PlayerPresenceEntry
    {
        public int PlayerId { get; set; }
        public string PlayerName { get; set; }
        public float PosX { get; set; }
        public float PosY { get; set; }
        public float Bearing { get; set; }
        public byte Flags { get; set; }
        public string ClanId { get; set; }
        public uint AssignedPartyId { get; set; }

        /// <summary>
        /// Bit 0 of Flags marks visibility and bit 1 marks being inside a settlement; other bits
        /// are ignored, for example Flags 0x03 sets both and 0x02 only IsInSettlement.
        /// </summary>
        public bool IsVisible => (Flags & 0x01) != 0;
        public bool IsInSettlement => (Flags & 0x02) != 0;
    }
}
