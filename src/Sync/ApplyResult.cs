namespace HeadlessCampaignServer.Sync
{
    /// <summary>
    /// Result of a SafeStateApplicator apply call.
    /// </summary>
    public enum ApplyResult
    {
        Queued,
        DryRun,
        NoChange,
        InvalidPosition,
        InvalidValue,
        ObjectNotFound
    }
}
