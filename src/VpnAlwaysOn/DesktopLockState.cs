namespace BelvoVik.Tac.ClientServices.Core.VpnAlwaysOn
{
    /// <summary>
    /// The lock state of a desktop session.
    /// </summary>
    internal enum DesktopLockState
    {
        Unknown,
        Locked,
        Unlocked
    }
}
