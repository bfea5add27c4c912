using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    /// <summary>
    /// Stores the results of the HealthCheck command.
    /// </summary>
    public class HealthCheckResult : MessageCommandResult
    {
        /// <summary>
        /// Gets or sets the host version.
        /// </summary>
        public string HostVersion { get; set; }

        /// <summary>
        /// Gets or sets the host core version.
        /// </summary>
        public string HostCoreVersion { get; set; }

        /// <summary>
        /// Gets or sets the contract version.
        /// </summary>
        public string ContractVersion { get; set; }

        /// <summary>
        /// Gets or sets the core version.
        /// </summary>
        public string CoreVersion { get; set; }

        /// <summary>
        /// Gets or sets the available cores version.
        /// </summary>
        public string AvailableCoresVersion { get; set; }

        /// <summary>
        /// Gets or sets the product name.
        /// </summary>
        public string ProductName { get; set; }
    }
}
