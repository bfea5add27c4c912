namespace BelvoVik.Tac.ClientServices.Core.Validation
{
    /// <summary>
    /// The approval the user gave a site. No member is zero, so an entry that was never set is none of them.
    /// </summary>
    internal enum SiteApproveState
    {
        ApprovedAlways = 1,
        ApprovedToday = 2,
        ApprovedPeriod = 3,
        Blocked = 4,
        BlockedPermanently = 5
    }
}
