using System;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    /// <summary>
    /// The result of the ReportAmbient command.
    /// </summary>
    public class AmbientReportResult : MessageCommandResult
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the antivirus information for this host.
        /// </summary>
        public AmbientReportAntivirusInfo Antivirus { get; set; }

        /// <summary>
        /// Gets or sets the firewall information for this host.
        /// </summary>
        public AmbientReportFirewallInfo Firewall { get; set; }

        /// <summary>
        /// Gets or sets the Windows Firewall information for this host.
        /// </summary>
        public AmbientReportWindowsFirewallInfo WindowsFirewall { get; set; }

        /// <summary>
        /// Gets or sets the operating system information for this host.
        /// </summary>
        public AmbientReportOsInfo OS { get; set; }

        /// <summary>
        /// Gets or sets the host identifier string.
        /// </summary>
        public string Guid { get; set; }

        /// <summary>
        /// Gets or sets the Client ID.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Gets or sets the Domain Name for this host.
        /// </summary>
        public string DomainName { get; set; }

        /// <summary>
        /// Gets or sets the Domain Name for this host as reported by the SCCM client. This is set only
        /// when connected to the VPN and when in an Online (Remote) state.
        /// </summary>
        public string DomainNameOnline { get; set; }

        /// <summary>
        /// Gets or sets the Domain Name (Netbios) for this host.
        /// </summary>
        public string DomainNameNetbios { get; set; }

        /// <summary>
        /// Gets or sets the Domain Name (Netbios) for this host as reported by the SCCM client. This is set only
        /// when connected to the VPN and when in an Online (Remote) state.
        /// </summary>
        public string DomainNameNetbiosOnline { get; set; }

        /// <summary>
        /// Gets or sets the Workgroup Name for this host.
        /// </summary>
        public string WorkgroupName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this host is AD joined or not.
        /// </summary>
        public bool IsDomainJoined { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this host is AD joined or not as reported by the SCCM client. This is set only
        /// when connected to the VPN and when in an Online (Remote) state.
        /// </summary>
        public bool IsDomainJoinedOnline { get; set; }

        /// <summary>
        /// Gets or sets the Host Id (hardware fingerprint) for this host.
        /// </summary>
        public string HwId { get; set; }

        /// <summary>
        /// Gets or sets the WindowsId (hardware fingerprint) for this host.
        /// </summary>
        public string WindowsId { get; set; }

        /// <summary>
        /// Gets or sets the machine name of this host.
        /// </summary>
        public string MachineName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this host is connected to Corporate Extranet / VPN or not.
        /// </summary>
        public bool VpnConnected { get; set; }

        #endregion
    }
}
