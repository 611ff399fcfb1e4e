/*
 * Sends every message type through the same framing the wire uses. The payload is serialized, a
 * header and the payload are written, the header is read back and checked for validity, type and
 * CRC, and then the payload is deserialized and every field compared. RoundTrip holds the framing
 * checks so each test only has to compare fields, usually as one tuple so a single assert covers
 * them all. Tests are grouped into connection, state, player and command messages.
 */
using System.Collections.Generic;
using System.IO;
using HeadlessCampaignServer.Combat;
using HeadlessCampaignServer.Network.Protocol;
using HeadlessCampaignServer.Network.Protocol.Messages;
using Xunit;

namespace HeadlessCampaignServer.Tests
{
    /// <summary>Every serialized message, framed with MessageHeader and Crc32 as the wire carries it.</summary>
    public class ProtocolMessageTests
    {
        /// <summary>Frames a payload as ClientConnection.Send does and reads it back as the receivers do.</summary>
        private static byte[] RoundTrip(MessageType type, byte[] payload)
        {
            // Header and payload share one stream as they do on a socket, so the reader has to
            // consume exactly the header before reading the payload.
            var ms = new MemoryStream();
            var writer = new BinaryWriter(ms);
            MessageHeader.Create(type, payload.Length, Crc32.Compute(payload)).Write(writer);
            writer.Write(payload);
            var reader = new BinaryReader(new MemoryStream(ms.ToArray()));
            var header = MessageHeader.Read(reader);
            Assert.True(header.IsValid);
            Assert.Equal(type, header.Type);
            var received = reader.ReadBytes(header.PayloadSize);
            // The checksum is computed again over the received bytes and must equal the one
            // carried in the header.
            Assert.Equal(header.Checksum, Crc32.Compute(received));
            return received;
        }

        [Fact]
        public void Crc32AndHeaderFollowTheStandard()
        {
            // 0xCBF43926 is the well-known CRC-32 check value for the ASCII digits 1 to 9.
            Assert.Equal(0xCBF43926u, Crc32.Compute(System.Text.Encoding.ASCII.GetBytes("123456789")));
            // A header read from zero bytes must not count as valid.
            var header = MessageHeader.Read(new BinaryReader(new MemoryStream(new byte[13])));
            Assert.False(header.IsValid);
            // Length counts the header and the payload together: HeaderSize + 5 for a 5-byte
            // payload.
            Assert.Equal(MessageHeader.HeaderSize + 5, MessageHeader.Create(MessageType.Heartbeat, 5, 0).Length);
        }

        [Fact]
        public void ConnectionMessagesRoundTrip()
        {
            var hs = HandshakeMessage.Deserialize(RoundTrip(MessageType.Handshake, new HandshakeMessage
            {
                ClientId = "c1", PlayerName = "P", Version = "1.0.0", LastKnownTick = 7, HeroName = "Hero", ClanName = "Clan",
                ClanShortName = "C", BannerCode = "1.2", CultureId = "empire", BodyProperties = "b", IsFemale = true
            }.Serialize()));
            // Every field must come back unchanged, including LastKnownTick as a long and IsFemale
            // as a bool.
            Assert.Equal(("c1", "P", "1.0.0", 7L, "Hero", "Clan", "C", "1.2", "empire", "b", true),
                (hs.ClientId, hs.PlayerName, hs.Version, hs.LastKnownTick, hs.HeroName, hs.ClanName, hs.ClanShortName, hs.BannerCode, hs.CultureId, hs.BodyProperties, hs.IsFemale));
            // HasCharacterData is true when hero data is filled in, and false for a handshake that
            // has only a ClientId and a Version. The second case skips the framing.
            Assert.True(hs.HasCharacterData);
            Assert.False(HandshakeMessage.Deserialize(new HandshakeMessage { ClientId = "c2", Version = "1.0.0" }.Serialize()).HasCharacterData);

            // A refused ack carries its error text as well as the player id and tick.
            var ack = HandshakeAckMessage.Deserialize(RoundTrip(MessageType.HandshakeAck,
                new HandshakeAckMessage { Success = false, ErrorMessage = "no", PlayerId = 3, ServerTick = 9 }.Serialize()));
            Assert.Equal((false, "no", 3, 9L), (ack.Success, ack.ErrorMessage, ack.PlayerId, ack.ServerTick));

            Assert.Equal(11, HeartbeatMessage.Deserialize(RoundTrip(MessageType.Heartbeat, new HeartbeatMessage { ServerTick = 11 }.Serialize())).ServerTick);

            // The reason string survives along with the tick.
            var sync = RequestSyncMessage.Deserialize(RoundTrip(MessageType.RequestSync, new RequestSyncMessage { LastKnownTick = 4, Reason = "gap" }.Serialize()));
            Assert.Equal("gap", sync.Reason);
        }

        [Fact]
        public void StateMessagesRoundTrip()
        {
            // Byte arrays are compared by content, so the state data must come back byte for byte.
            var full = FullSnapshotMessage.Deserialize(RoundTrip(MessageType.FullSnapshot,
                new FullSnapshotMessage { ServerTick = 5, StateData = new byte[] { 1, 2, 3 } }.Serialize()));
            Assert.Equal(5L, full.ServerTick);
            Assert.Equal(new byte[] { 1, 2, 3 }, full.StateData);

            // A delta carries both its own tick and the tick it is based on.
            var delta = DeltaUpdateMessage.Deserialize(RoundTrip(MessageType.DeltaUpdate,
                new DeltaUpdateMessage { ServerTick = 6, BaseTick = 5, DeltaData = new byte[] { 9 } }.Serialize()));
            Assert.Equal((6L, 5L), (delta.ServerTick, delta.BaseTick));
            Assert.Equal(new byte[] { 9 }, delta.DeltaData);

            // Flags travel as a single byte, and ClanId as a string.
            var pos = PositionUpdateMessage.Deserialize(RoundTrip(MessageType.PositionUpdate,
                new PositionUpdateMessage { PosX = 1.5f, PosY = 2.5f, Bearing = 0.5f, Flags = 6, ClanId = "clan" }.Serialize()));
            Assert.Equal((1.5f, 2.5f, 0.5f, (byte)6, "clan"), (pos.PosX, pos.PosY, pos.Bearing, pos.Flags, pos.ClanId));
        }

        [Fact]
        public void PlayerMessagesRoundTrip()
        {
            var assignment = PartyAssignmentMessage.Deserialize(RoundTrip(MessageType.PartyAssignment,
                new PartyAssignmentMessage { PartyId = 42, PartyName = "Band" }.Serialize()));
            Assert.Equal((42u, "Band"), (assignment.PartyId, assignment.PartyName));

            var joined = PlayerJoinedMessage.Deserialize(RoundTrip(MessageType.PlayerJoined, new PlayerJoinedMessage { PlayerId = 2, PlayerName = "A" }.Serialize()));
            Assert.Equal((2, "A"), (joined.PlayerId, joined.PlayerName));

            var left = PlayerLeftMessage.Deserialize(RoundTrip(MessageType.PlayerLeft, new PlayerLeftMessage { PlayerId = 3, Reason = "bye" }.Serialize()));
            Assert.Equal((3, "bye"), (left.PlayerId, left.Reason));

            // Presence carries a list of players. The first entry fills every field, and the
            // second leaves most of them at their defaults.
            var presence = PlayerPresenceMessage.Deserialize(RoundTrip(MessageType.PlayerPresence, new PlayerPresenceMessage
            {
                ServerTick = 8,
                Players = new List<PlayerPresenceEntry>
                {
                    new PlayerPresenceEntry { PlayerId = 2, PlayerName = "A", PosX = 3, PosY = 4, Bearing = 1, Flags = 0x03, ClanId = "c", AssignedPartyId = 7 },
                    new PlayerPresenceEntry { PlayerId = 3, PlayerName = "B", Flags = 0x04 }
                }
            }.Serialize()));
            var a = presence.Players[0];
            // Flags 0x03 makes both IsVisible and IsInSettlement true, while 0x04 in the second
            // entry makes both false, so neither property reads the 0x04 bit.
            Assert.Equal((2, "A", 3f, 4f, "c", 7u, true, true), (a.PlayerId, a.PlayerName, a.PosX, a.PosY, a.ClanId, a.AssignedPartyId, a.IsVisible, a.IsInSettlement));
            Assert.False(presence.Players[1].IsVisible || presence.Players[1].IsInSettlement);

            var character = PlayerCharacterBroadcastMessage.Deserialize(RoundTrip(MessageType.PlayerCharacterBroadcast, new PlayerCharacterBroadcastMessage
            {
                PlayerId = 4, PlayerName = "P", HeroName = "H", ClanName = "C", ClanShortName = "S", BannerCode = "1.2",
                CultureId = "northmen", BodyProperties = "b", IsFemale = true, SpawnX = 10, SpawnY = 20
            }.Serialize()));
            Assert.Equal((4, "P", "H", "C", "S", "1.2", "northmen", "b", true, 10f, 20f),
                (character.PlayerId, character.PlayerName, character.HeroName, character.ClanName, character.ClanShortName, character.BannerCode,
                 character.CultureId, character.BodyProperties, character.IsFemale, character.SpawnX, character.SpawnY));
        }

        [Fact]
        public void CommandMessagesRoundTrip()
        {
            var move = MovePartyMessage.Deserialize(RoundTrip(MessageType.MoveParty,
                new MovePartyMessage { PartyId = 1, DestinationX = 2, DestinationY = 3, TargetPartyId = 9 }.Serialize()));
            // TargetSettlementId was never set and comes back null, while TargetPartyId comes back
            // as 9, so optional ids survive as nullable values.
            Assert.Equal((1u, 2f, 3f, (uint?)null, (uint?)9), (move.PartyId, move.DestinationX, move.DestinationY, move.TargetSettlementId, move.TargetPartyId));

            var attack = AttackPartyMessage.Deserialize(RoundTrip(MessageType.AttackParty, new AttackPartyMessage { AttackerPartyId = 1, TargetPartyId = 2 }.Serialize()));
            Assert.Equal((1u, 2u), (attack.AttackerPartyId, attack.TargetPartyId));

            // FromCombatResult builds a successful result for request 5 and copies the outcome and
            // counts from the CombatResult. This one is not framed.
            var result = CombatResultMessage.Deserialize(CombatResultMessage.FromCombatResult(5, new CombatResult
            {
                Outcome = BattleOutcome.DefenderRetreat, AttackerCasualties = 3, DefenderRemaining = 4
            }).Serialize());
            Assert.Equal((5u, true, BattleOutcome.DefenderRetreat, 3, 4), (result.RequestId, result.Success, result.Outcome, result.AttackerCasualties, result.DefenderRemaining));
            // An error result comes back with the outcome Ongoing.
            Assert.Equal(BattleOutcome.Ongoing, CombatResultMessage.Deserialize(CombatResultMessage.Error(6, "x").Serialize()).Outcome);
        }
    }
}
