/*
 * Reports the client's own party position: three 4-byte floats (PosX, PosY, Bearing), a flag byte
 * and a length-prefixed ClanId. The payload carries no player id.
 */
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Client -> Server position of the player's party.
    /// </summary>
    public class PositionUpdateMessage
    {
        public float PosX { get; set; }
        public float PosY { get; set; }
        public float Bearing { get; set; }
        public byte Flags { get; set; }
        public string ClanId { get; set; }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(PosX);
                writer.Write(PosY);
                writer.Write(Bearing);
                // Flags is one raw byte here; the same value can be copied into a presence entry.
                writer.Write(Flags);
                writer.Write(ClanId ?? string.Empty);
                return ms.ToArray();
            }
        }

        public static PositionUpdateMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                return new PositionUpdateMessage
                {
                    PosX = reader.ReadSingle(),
                    PosY = reader.ReadSingle(),
                    Bearing = reader.ReadSingle(),
                    Flags = reader.ReadByte(),
                    ClanId = reader.ReadString()
                };
            }
        }
    }
}
