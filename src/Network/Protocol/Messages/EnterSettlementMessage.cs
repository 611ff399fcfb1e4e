/*
 * Reads a client request to enter a settlement from a payload that starts with one 4-byte unsigned
 * little-endian id. Any bytes after the id are ignored, and a shorter payload makes ReadUInt32
 * throw EndOfStreamException.
 */
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Client -> Server request to enter a settlement.
    /// </summary>
    public class EnterSettlementMessage
    {
        public uint SettlementId { get; set; }

        public static EnterSettlementMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                return new EnterSettlementMessage
                {
                    SettlementId = reader.ReadUInt32()
                };
            }
        }
    }
}
