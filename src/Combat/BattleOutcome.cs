namespace HeadlessCampaignServer.Combat
{
    /// <summary>
    /// Outcome of a battle; sent on the wire as one byte.
    /// </summary>
    public enum BattleOutcome : byte
    {
        Ongoing = 0,
        AttackerVictory,
        DefenderVictory,
        Draw,
        AttackerRetreat,
        DefenderRetreat
    }
}
