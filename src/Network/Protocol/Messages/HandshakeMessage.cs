/*
 * Carries a client's identity and optional character data as eleven fields in a fixed order.
 * Strings are written by BinaryWriter as length-prefixed UTF-8, with null stored as empty.
 * LastKnownTick is 8 bytes and IsFemale is one byte at the end. Deserialize reads them back in
 * exactly the order Serialize writes them.
 */
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Client -> Server first message, with identity and character data.
    /// </summary>
    public class HandshakeMessage
    {
        public string ClientId { get; set; }
        public string PlayerName { get; set; }
        public string Version { get; set; }
        public long LastKnownTick { get; set; }
        public string HeroName { get; set; }
        public string ClanName { get; set; }
        public string ClanShortName { get; set; }
        public string BannerCode { get; set; }
        public string CultureId { get; set; }
        public string BodyProperties { get; set; }
        public bool IsFemale { get; set; }

        /// <summary>
        /// True when HeroName or CultureId is non-empty. IsNullOrEmpty matters because a null sent
        /// by one side arrives as "" after a round trip. For example, HeroName "" with CultureId
        /// set still counts as having character data.
        /// </summary>
        public bool HasCharacterData => !string.IsNullOrEmpty(HeroName) || !string.IsNullOrEmpty(CultureId);

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(ClientId ?? string.Empty);
                writer.Write(PlayerName ?? string.Empty);
                writer.Write(Version ?? string.Empty);
                // This 8-byte value sits between Version and HeroName on the wire; moving it here
                // or in Deserialize would shift every field after it.
                writer.Write(LastKnownTick);
                writer.Write(HeroName ?? string.Empty);
                writer.Write(ClanName ?? string.Empty);
                writer.Write(ClanShortName ?? string.Empty);
                writer.Write(BannerCode ?? string.Empty);
                writer.Write(CultureId ?? string.Empty);
                writer.Write(BodyProperties ?? string.Empty);
                // IsFemale is the final byte; nothing follows it in the payload.
                writer.Write(IsFemale);
                return ms.ToArray();
            }
        }

        public static HandshakeMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                // The reads run in initializer order, which must match the writes in Serialize one
                // for one; a field added to one method must be added at the same position in the
                // other.
                return new HandshakeMessage
                {
                    ClientId = reader.ReadString(),
                    PlayerName = reader.ReadString(),
                    Version = reader.ReadString(),
                    LastKnownTick = reader.ReadInt64(),
                    HeroName = reader.ReadString(),
                    ClanName = reader.ReadString(),
                    ClanShortName = reader.ReadString(),
                    BannerCode = reader.ReadString(),
                    CultureId = reader.ReadString(),
                    BodyProperties = reader.ReadString(),
                    IsFemale = reader.ReadBoolean()
                };
            }
        }
    }
}
