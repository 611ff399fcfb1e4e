namespace HeadlessCampaignServer.Network.Protocol
{
    /// <summary>
    /// Message type byte carried in every MessageHeader.
    /// </summary>
    public enum MessageType : byte
    {
        // Connection
        Handshake = 0x01,
        HandshakeAck = 0x02,
        Heartbeat = 0x03,
        Disconnect = 0x04,
        RequestSync = 0x05,

        // Server -> Client state
        FullSnapshot = 0x10,
        DeltaUpdate = 0x11,
        PositionUpdate = 0x12,
        ServerMessage = 0x13,

        // Client -> Server commands
        MoveParty = 0x20,
        AttackParty = 0x21,
        EnterSettlement = 0x22,

        // Trade
        TradeBuy = 0x30,
        TradeSell = 0x31,

        // Co-op presence
        PlayerPresence = 0x40,
        PlayerJoined = 0x41,
        PlayerLeft = 0x42,
        PlayerCharacterBroadcast = 0x43,
        PartyAssignment = 0x44
    }
}
