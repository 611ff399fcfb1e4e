/*
 * Encodes the server's reply to a handshake as a bool byte, a length-prefixed UTF-8 error string,
 * a 4-byte PlayerId and an 8-byte ServerTick. Deserialize reads the same order back.
 */
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Server -> Client answer to a HandshakeMessage.
    /// </summary>
    public class HandshakeAckMessage
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public int PlayerId { get; set; }
        public long ServerTick { get; set; }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(Success);
                // A null ErrorMessage is written as an empty string, so after a round trip the
                // client sees "" rather than null, even on success.
                writer.Write(ErrorMessage ?? string.Empty);
                writer.Write(PlayerId);
                writer.Write(ServerTick);
                return ms.ToArray();
            }
        }

        public static HandshakeAckMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                // Object initializers run in textual order, so this property order is the wire
                // order; reordering it would break compatibility with Serialize.
                return new HandshakeAckMessage
                {
                    Success = reader.ReadBoolean(),
                    ErrorMessage = reader.ReadString(),
                    PlayerId = reader.ReadInt32(),
                    ServerTick = reader.ReadInt64()
                };
            }
        }
    }
}
