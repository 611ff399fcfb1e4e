/*
 * Announces a joining player: a 4-byte PlayerId followed by a length-prefixed name, read back in
 * the same order.
 */
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Server -> Client notice that a player joined.
    /// </summary>
    public class PlayerJoinedMessage
    {
        public int PlayerId { get; set; }
        public string PlayerName { get; set; }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(PlayerId);
                // A null name goes out as an empty string, so receivers can test for "" instead of
                // null.
                writer.Write(PlayerName ?? string.Empty);
                return ms.ToArray();
            }
        }

        public static PlayerJoinedMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                return new PlayerJoinedMessage
                {
                    PlayerId = reader.ReadInt32(),
                    PlayerName = reader.ReadString()
                };
            }
        }
    }
}
