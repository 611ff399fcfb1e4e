/*
 * Asks for a full snapshot. The payload is an 8-byte LastKnownTick and a length-prefixed Reason
 * string, read back in that order.
 */
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Client -> Server request for a full snapshot.
    /// </summary>
    public class RequestSyncMessage
    {
        public long LastKnownTick { get; set; }
        public string Reason { get; set; }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(LastKnownTick);
                // A null Reason is sent as an empty string, so the receiver never sees null.
                writer.Write(Reason ?? string.Empty);
                return ms.ToArray();
            }
        }

        public static RequestSyncMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                return new RequestSyncMessage
                {
                    LastKnownTick = reader.ReadInt64(),
                    Reason = reader.ReadString()
                };
            }
        }
    }
}
