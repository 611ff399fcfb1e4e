/*
 * Describes a player's character and where it spawns. The payload is a 4-byte PlayerId, seven
 * length-prefixed strings (null stored as empty), one IsFemale byte, and two 4-byte floats for
 * SpawnX and SpawnY. Its string fields repeat those of HandshakeMessage after the PlayerId, with
 * the spawn point added at the end.
 */
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Server -> Client character data and spawn position of a player.
    /// </summary>
    public class PlayerCharacterBroadcastMessage
    {
        public int PlayerId { get; set; }
        public string PlayerName { get; set; }
        public string HeroName { get; set; }
        public string ClanName { get; set; }
        public string ClanShortName { get; set; }
        public string BannerCode { get; set; }
        public string CultureId { get; set; }
        public string BodyProperties { get; set; }
        public bool IsFemale { get; set; }
        public float SpawnX { get; set; }
        public float SpawnY { get; set; }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                // The write order here is the wire contract. Deserialize must read the same types
                // in the same sequence, or every later field is misread.
                writer.Write(PlayerId);
                writer.Write(PlayerName ?? string.Empty);
                writer.Write(HeroName ?? string.Empty);
                writer.Write(ClanName ?? string.Empty);
                writer.Write(ClanShortName ?? string.Empty);
                writer.Write(BannerCode ?? string.Empty);
                writer.Write(CultureId ?? string.Empty);
                writer.Write(BodyProperties ?? string.Empty);
                writer.Write(IsFemale);
                // The spawn coordinates are the last 8 bytes, written as 4-byte IEEE floats.
                writer.Write(SpawnX);
                writer.Write(SpawnY);
                return ms.ToArray();
            }
        }

        public static PlayerCharacterBroadcastMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                // Initializer order is read order: int, seven strings, bool, then two floats.
                return new PlayerCharacterBroadcastMessage
                {
                    PlayerId = reader.ReadInt32(),
                    PlayerName = reader.ReadString(),
                    HeroName = reader.ReadString(),
                    ClanName = reader.ReadString(),
                    ClanShortName = reader.ReadString(),
                    BannerCode = reader.ReadString(),
                    CultureId = reader.ReadString(),
                    BodyProperties = reader.ReadString(),
                    IsFemale = reader.ReadBoolean(),
                    SpawnX = reader.ReadSingle(),
                    SpawnY = reader.ReadSingle()
                };
            }
        }
    }
}
