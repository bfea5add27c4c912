namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    /// <summary>
    /// Start VPN parameters
    /// </summary>
    public class StartHttpVpnParameters : ICommandParameters
    {
        /// <summary>
        /// Request status token
        /// </summary>
        public string Token
        {
            get;
            set;
        }

        /// <summary>
        /// Source site host
        /// </summary>
        public string Host
        {
            get;
            set;
        }

        /// <summary>
        /// Windows login
        /// </summary>
        public string LN
        {
            get;
            set;
        }

        /// <summary>
        /// Windows password
        /// </summary>
        public string LP
        {
            get;
            set;
        }

        /// <summary>
        /// Windows login domain
        /// </summary>
        public string LD
        {
            get;
            set;
        }

        /// <summary>
        /// URL path included in the VPN name 
        /// </summary>
        public string UrlPath
        {
            get;
            set;
        }

        /// <summary>
        /// Connection name
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Server URL
        /// </summary>
        public string TunnelUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Server tunnel token
        /// </summary>
        public string TunnelToken
        {
            get;
            set;
        }

        /// <summary>
        /// Client routes, separated by ; in the format of "destination/mask gateway"
        /// If there is no MASK, then the token is split by space or MASK is used to extract MASK and destination IP address.
        /// If not ; is found, then the entire string is treated as target route.
        /// </summary>
        public string ClientRoutes
        {
            get;
            set;
        }

        /// <summary>
        /// GW IP address V4
        /// </summary>
        public string GwIpAddressV4
        {
            get;
            set;
        }

        /// <summary>
        /// GW IP address V6
        /// </summary>
        public string GwIpAddressV6
        {
            get;
            set;
        }

        /// <summary>
        /// Close VPN connection
        /// </summary>
        public bool CloseVpnConnection
        {
            get;
            set;
        }

        /// <summary>
        /// Enable IPv6
        /// </summary>
        public bool ClientSettingsEnableIp6
        {
            get;
            set;
        }

        /// <summary>
        /// Enable file & print sharing
        /// </summary>
        public bool ClientSettingsEnableFileSharing
        {
            get;
            set;
        }

        /// <summary>
        /// Enable client mode for Windows networking
        /// </summary>
        public bool ClientSettingsEnableClientModeForWindowsNetwork
        {
            get;
            set;
        }

        /// <summary>
        /// Register connection in DNS (IpDnsFlags = 1 instead of 0)
        /// </summary>
        public bool ClientSettingsRegisterConnectionInDns
        {
            get;
            set;
        }

        /// <summary>
        /// Use a DNS suffix to register this connection (IpDnsFlags = 3 instead of 1)
        /// </summary>
        public string ClientSettingsRegisterConnectionSuffix
        {
            get;
            set;
        }

        /// <summary>
        /// Checks parameters
        /// </summary>
        /// <returns></returns>
        public bool AreValid()
        {
            if (string.IsNullOrEmpty(this.Host) || string.IsNullOrEmpty(this.Token))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks parameters
        /// </summary>
        /// <param name="siteAddress">Origin</param>
        /// <returns></returns>
        public bool AreValid(string siteAddress)
        {
            return AreValid();
        }
    }
}
