/*
 * Carries only an 8-byte ServerTick, so one echoed heartbeat has the same 8-byte shape in both
 * directions.
 */
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Server -> Client heartbeat, echoed back by the client.
    /// </summary>
    public class HeartbeatMessage
    {
        public long ServerTick { get; set; }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                // The payload is exactly 8 bytes, little-endian.
                writer.Write(ServerTick);
                return ms.ToArray();
            }
        }

        public static HeartbeatMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                return new HeartbeatMessage
                {
                    ServerTick = reader.ReadInt64()
                };
            }
        }
    }
}
