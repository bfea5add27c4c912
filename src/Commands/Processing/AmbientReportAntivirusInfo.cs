namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    /// <summary>
    /// Holder of details obtained from SecurityCenter or SecurityManager
    /// </summary>
    public class AmbientReportAntivirusInfo
    {
        /// <summary>
        /// Display name
        /// </summary>
        public string DisplayName
        {
            get;
            set;
        }

        /// <summary>
        /// Is this enabled
        /// </summary>
        public bool Enabled
        {
            get;
            set;
        }

        /// <summary>
        /// Is this updated (may require reboot and .NET cache prevents us from reading the latest state)
        /// </summary>
        public bool Updated
        {
            get;
            set;
        }
    }
}
