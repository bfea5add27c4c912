namespace BelvoVik.Tac.ClientServices.Core.Commands
{
    /// <summary>
    /// Represents the firewall information about a program which firewall is being
    /// monitored by the ambient reporting process.
    /// </summary>
    public class AmbientReportFirewallInfo
    {
        /// <summary>
        /// Gets or sets the display name of the application that this instance of the class represents.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the appliction rule in the
        /// windows firewall application collection is enabled.
        /// </summary>
        public bool Enabled { get; set; }
    }
}
