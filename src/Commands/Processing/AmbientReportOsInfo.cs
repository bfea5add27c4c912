using System;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    /// <summary>
    /// Contains the whole operating system information of the host.
    /// </summary>
    public class AmbientReportOsInfo
    {
        /// <summary>
        /// Gets or sets the display name ('Windows 7', for instance).
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the platform (Win32NT).
        /// </summary>
        public string Platform { get; set; }

        /// <summary>
        /// Gets or sets the version object.
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the OS is 64 bits or not.
        /// </summary>
        public bool Is64Bit { get; set; }

        /// <summary>
        /// Gets or sets the Operating System edition (if found).
        /// </summary>
        public string EditionName { get; set; }
    }
}
