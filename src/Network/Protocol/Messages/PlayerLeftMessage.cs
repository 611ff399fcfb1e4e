/*
 * Announces a departing player: a 4-byte PlayerId followed by a length-prefixed reason string,
 * read back in the same order.
 */
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Server -> Client notice that a player left.
    /// </summary>
    public class PlayerLeftMessage
    {
        public int PlayerId { get; set; }
        public string Reason { get; set; }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(PlayerId);
                // A null Reason is written as an empty string, so the receiver always gets a
                // string.
                writer.Write(Reason ?? string.Empty);
                return ms.ToArray();
            }
        }

        public static PlayerLeftMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                return new PlayerLeftMessage
                {
                    PlayerId = reader.ReadInt32(),
                    Reason = reader.ReadString()
                };
            }
        }
    }
}
