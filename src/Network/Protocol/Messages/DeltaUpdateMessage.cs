/*
 * Frames the state changes between BaseTick and ServerTick. Layout: two 8-byte ticks, a 4-byte
 * length, then that many raw bytes, all little-endian as written by BinaryWriter. Deserialize
 * reads the fields back in the same order.
 */
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Server -> Client state changes since BaseTick.
    /// </summary>
    public class DeltaUpdateMessage
    {
        public long ServerTick { get; set; }
        public long BaseTick { get; set; }
        public byte[] DeltaData { get; set; }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(ServerTick);
                writer.Write(BaseTick);
                // The length prefix is the only way Deserialize knows where DeltaData ends.
                // DeltaData must be set before Serialize is called.
                writer.Write(DeltaData.Length);
                writer.Write(DeltaData);
                return ms.ToArray();
            }
        }

        public static DeltaUpdateMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                return new DeltaUpdateMessage
                {
                    ServerTick = reader.ReadInt64(),
                    BaseTick = reader.ReadInt64(),
                    DeltaData = reader.ReadBytes(reader.ReadInt32())
                };
            }
        }
    }
}
