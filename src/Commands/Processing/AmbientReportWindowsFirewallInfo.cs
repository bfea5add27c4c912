namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    /// <summary>
    /// Stores the collected Windows Firewall information.
    /// </summary>
    public class AmbientReportWindowsFirewallInfo
    {
        /// <summary>
        /// Gets or sets the standard profile an indication of whether its firewall is enabled or disabled.
        /// </summary>
        public bool? StandardEnabled { get; set; }

        /// <summary>
        /// Gets or sets the domain profile an indication of whether its firewall is enabled or disabled.
        /// </summary>
        public bool? DomainEnabled { get; set; }

        /// <summary>
        /// Gets or sets the private profile an indication of whether its firewall is enabled or disabled.
        /// </summary>
        public bool? PrivateEnabled { get; set; }

        /// <summary>
        /// Gets or sets the public profile an indication of whether its firewall is enabled or disabled.
        /// </summary>
        public bool? PublicEnabled { get; set; }
    }
}
