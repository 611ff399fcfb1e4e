/*
 * Binary payload classes for combat and party commands. Each pairs a Serialize that writes its
 * properties with a BinaryWriter and a static Deserialize that reads them back in the same order.
 * The order of fields is the only format contract: there are no field tags or version bytes, so
 * adding, removing or reordering a property in one method needs the same change in the other and
 * on every peer. A combat request carries a RequestId that the result echoes back, and a result is
 * built either from a finished combat result or as an error.
 */
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Request for a combat between two parties.
    /// Answered with a CombatResultMessage.
    /// </summary>
    public class CombatRequestMessage
    {
        public uint RequestId { get; set; }
        public uint AttackerPartyId { get; set; }
        public uint DefenderPartyId { get; set; }
        public bool IsSiege { get; set; }
        public uint SettlementId { get; set; }

        /// <summary>
        /// Produces 17 bytes: three 4-byte ids, one byte for IsSiege, then the 4-byte SettlementId,
        /// which is written even when IsSiege is false.
        /// </summary>
        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(RequestId);
                writer.Write(AttackerPartyId);
                writer.Write(DefenderPartyId);
                writer.Write(IsSiege);
                writer.Write(SettlementId);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads in the same order as Serialize; a payload shorter than 17 bytes throws
        /// EndOfStreamException, and extra trailing bytes are ignored.
        /// </summary>
        public static CombatRequestMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                return new CombatRequestMessage
                {
                    RequestId = reader.ReadUInt32(),
                    AttackerPartyId = reader.ReadUInt32(),
                    DefenderPartyId = reader.ReadUInt32(),
                    IsSiege = reader.ReadBoolean(),
                    SettlementId = reader.ReadUInt32()
                };
            }
        }
    }

    /// <summary>
    /// Server -> Client response with combat result.
    /// </summary>
    public class CombatResultMessage
    {
        public uint RequestId { get; set; }
        public Combat.BattleOutcome Outcome { get; set; }
        public uint WinnerPartyId { get; set; }
        public uint LoserPartyId { get; set; }
        public uint AttackerPartyId { get; set; }
        public int AttackerInitialStrength { get; set; }
        public int AttackerCasualties { get; set; }
        public int AttackerKilled { get; set; }
        public int AttackerWounded { get; set; }
        public int AttackerRemaining { get; set; }
        public uint DefenderPartyId { get; set; }
        public int DefenderInitialStrength { get; set; }
        public int DefenderCasualties { get; set; }
        public int DefenderKilled { get; set; }
        public int DefenderWounded { get; set; }
        public int DefenderRemaining { get; set; }
        public int TotalRounds { get; set; }
        public int GoldLooted { get; set; }
        public int PrisonersTaken { get; set; }
        /// <summary>
        /// Success is written second, right after RequestId, so a reader can tell an error reply
        /// from a real result before looking at the other fields.
        /// </summary>
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// The fixed part is 74 bytes: RequestId 4, Success 1, Outcome 1, four party ids 16, ten
        /// per-side counters 40, and rounds, gold and prisoners 12. ErrorMessage follows as a
        /// length-prefixed string, and null is written as an empty string, so a successful result
        /// is 75 bytes.
        /// </summary>
        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(RequestId);
                writer.Write(Success);
                // Outcome is narrowed to one byte, so only enum values from 0 to 255 survive the
                // round trip.
                writer.Write((byte)Outcome);
                writer.Write(WinnerPartyId);
                writer.Write(LoserPartyId);
                writer.Write(AttackerPartyId);
                writer.Write(AttackerInitialStrength);
                writer.Write(AttackerCasualties);
                writer.Write(AttackerKilled);
                writer.Write(AttackerWounded);
                writer.Write(AttackerRemaining);
                writer.Write(DefenderPartyId);
                writer.Write(DefenderInitialStrength);
                writer.Write(DefenderCasualties);
                writer.Write(DefenderKilled);
                writer.Write(DefenderWounded);
                writer.Write(DefenderRemaining);
                writer.Write(TotalRounds);
                writer.Write(GoldLooted);
                writer.Write(PrisonersTaken);
                writer.Write(ErrorMessage ?? string.Empty);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Because Serialize writes a null message as an empty string, a deserialized message has
        /// ErrorMessage "" rather than null.
        /// </summary>
        public static CombatResultMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                return new CombatResultMessage
                {
                    RequestId = reader.ReadUInt32(),
                    Success = reader.ReadBoolean(),
                    Outcome = (Combat.BattleOutcome)reader.ReadByte(),
                    WinnerPartyId = reader.ReadUInt32(),
                    LoserPartyId = reader.ReadUInt32(),
                    AttackerPartyId = reader.ReadUInt32(),
                    AttackerInitialStrength = reader.ReadInt32(),
                    AttackerCasualties = reader.ReadInt32(),
                    AttackerKilled = reader.ReadInt32(),
                    AttackerWounded = reader.ReadInt32(),
                    AttackerRemaining = reader.ReadInt32(),
                    DefenderPartyId = reader.ReadUInt32(),
                    DefenderInitialStrength = reader.ReadInt32(),
                    DefenderCasualties = reader.ReadInt32(),
                    DefenderKilled = reader.ReadInt32(),
                    DefenderWounded = reader.ReadInt32(),
                    DefenderRemaining = reader.ReadInt32(),
                    TotalRounds = reader.ReadInt32(),
                    GoldLooted = reader.ReadInt32(),
                    PrisonersTaken = reader.ReadInt32(),
                    ErrorMessage = reader.ReadString()
                };
            }
        }

        /// <summary>
        /// Copies every combat field one-for-one and marks the reply successful; the caller
        /// supplies the RequestId from the matching CombatRequestMessage.
        /// </summary>
        public static CombatResultMessage FromCombatResult(uint requestId, Combat.CombatResult result)
        {
            return new CombatResultMessage
            {
                RequestId = requestId,
                Success = true,
                Outcome = result.Outcome,
                WinnerPartyId = result.WinnerPartyId,
                LoserPartyId = result.LoserPartyId,
                AttackerPartyId = result.AttackerPartyId,
                AttackerInitialStrength = result.AttackerInitialStrength,
                AttackerCasualties = result.AttackerCasualties,
                AttackerKilled = result.AttackerKilled,
                AttackerWounded = result.AttackerWounded,
                AttackerRemaining = result.AttackerRemaining,
                DefenderPartyId = result.DefenderPartyId,
                DefenderInitialStrength = result.DefenderInitialStrength,
                DefenderCasualties = result.DefenderCasualties,
                DefenderKilled = result.DefenderKilled,
                DefenderWounded = result.DefenderWounded,
                DefenderRemaining = result.DefenderRemaining,
                TotalRounds = result.TotalRounds,
                GoldLooted = result.GoldLooted,
                PrisonersTaken = result.PrisonersTaken,
                ErrorMessage = null
            };
        }

        /// <summary>
        /// Only RequestId, Success and ErrorMessage are set; the party ids, counters and Outcome
        /// keep their default of zero, and those zeros are still serialized.
        /// </summary>
        public static CombatResultMessage Error(uint requestId, string error)
        {
            return new CombatResultMessage
            {
                RequestId = requestId,
                Success = false,
                ErrorMessage = error
            };
        }
    }

    /// <summary>
    /// Client -> Server request to move a party to a destination.
    /// </summary>
    public class MovePartyMessage
    {
        public uint PartyId { get; set; }
        public float DestinationX { get; set; }
        public float DestinationY { get; set; }
        /// <summary>
        /// Each nullable id is encoded as a presence byte, followed by the 4-byte value only when
        /// it is present.
        /// </summary>
        public uint? TargetSettlementId { get; set; }
        public uint? TargetPartyId { get; set; }

        /// <summary>
        /// Size ranges from 14 bytes (both targets null) to 22 bytes (both set). With only a
        /// settlement target it is 4 + 4 + 4 + 1 + 4 + 1 = 18 bytes.
        /// </summary>
        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(PartyId);
                writer.Write(DestinationX);
                writer.Write(DestinationY);
                writer.Write(TargetSettlementId != null);
                if (TargetSettlementId != null) writer.Write(TargetSettlementId.Value);
                writer.Write(TargetPartyId != null);
                if (TargetPartyId != null) writer.Write(TargetPartyId.Value);
                return ms.ToArray();
            }
        }

        public static MovePartyMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                var msg = new MovePartyMessage
                {
                    PartyId = reader.ReadUInt32(),
                    DestinationX = reader.ReadSingle(),
                    DestinationY = reader.ReadSingle()
                };
                // Each presence flag is read before its value, so the two targets must be read in
                // the order Serialize wrote them; a false flag leaves the property null.
                if (reader.ReadBoolean()) msg.TargetSettlementId = reader.ReadUInt32();
                if (reader.ReadBoolean()) msg.TargetPartyId = reader.ReadUInt32();
                return msg;
            }
        }
    }

    /// <summary>
    /// Client -> Server request to attack a party.
    /// </summary>
    public class AttackPartyMessage
    {
        public uint AttackerPartyId { get; set; }
        public uint TargetPartyId { get; set; }

        /// <summary>
        /// Always 8 bytes: the attacker id followed by the target id.
        /// </summary>
        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(AttackerPartyId);
                writer.Write(TargetPartyId);
                return ms.ToArray();
            }
        }

        public static AttackPartyMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                return new AttackPartyMessage
                {
                    AttackerPartyId = reader.ReadUInt32(),
                    TargetPartyId = reader.ReadUInt32()
                };
            }
        }
    }
}
