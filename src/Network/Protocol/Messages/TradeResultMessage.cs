namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Result of a buy or sell request, returned by TradeHandler.
    /// </summary>
    public class TradeResultMessage
    {
        public TradeType Type { get; set; }
        public uint SettlementId { get; set; }
        public uint CategoryId { get; set; }
        public int Quantity { get; set; }
        public TradeResultStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public int PricePerUnit { get; set; }
        public int TotalPrice { get; set; }
        public int NewPlayerGold { get; set; }
        public int NewTownGold { get; set; }
    }

    /// <summary>
    /// Direction of a trade.
    /// </summary>
    public enum TradeType
    {
        Buy,
        Sell
    }

    /// <summary>
    /// Status of a trade; Success is 0.
    /// </summary>
    public enum TradeResultStatus
    {
        Success = 0,
        InvalidItem,
        InvalidSettlement,
        InsufficientStock,
        InsufficientGold,
        ServerError
    }
}
