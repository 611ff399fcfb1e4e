namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Client -> Server request to sell goods of a category in a settlement.
    /// </summary>
    public class TradeSellMessage
    {
        public uint SettlementId { get; set; }
        public uint CategoryId { get; set; }
        public int Quantity { get; set; }

        public override string ToString()
        {
            return $"Sell {Quantity}x cat {CategoryId} @ {SettlementId}";
        }
    }
}
