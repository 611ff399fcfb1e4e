/*
 * Tells a client which party it controls: a 4-byte unsigned PartyId, then a length-prefixed name.
 * Deserialize reads them back in that order.
 */
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Server -> Client: the party this client controls.
    /// </summary>
    public class PartyAssignmentMessage
    {
        public uint PartyId { get; set; }
        public string PartyName { get; set; }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(PartyId);
                // A null PartyName is sent as an empty string, so the receiver never gets null
                // here.
                writer.Write(PartyName ?? string.Empty);
                return ms.ToArray();
            }
        }

        public static PartyAssignmentMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                return new PartyAssignmentMessage
                {
                    PartyId = reader.ReadUInt32(),
                    PartyName = reader.ReadString()
                };
            }
        }
    }
}
