namespace HeadlessCampaignServer.Network.Client
{
    /// <summary>
    /// Connection state of the NetworkClient.
    /// </summary>
    public enum ClientState
    {
        Disconnected,
        Connecting,
        Connected
    }
}
