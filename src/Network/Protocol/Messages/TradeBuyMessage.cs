namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Client -> Server request to buy goods of a category in a settlement.
    /// </summary>
    public class TradeBuyMessage
    {
        public uint SettlementId { get; set; }
        public uint CategoryId { get; set; }
        public int Quantity { get; set; }

        public override string ToString()
        {
            return $"Buy {Quantity}x cat {CategoryId} @ {SettlementId}";
        }
    }
}
