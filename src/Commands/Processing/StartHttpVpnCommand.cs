/*
 * Dials or hangs up a Windows SSTP VPN entry for the interactive user, then adds the client routes
 * the request supplies. A close request only runs rasdial /disconnect and returns. Any other
 * request does the following in order: it rewrites the entry's section in the user's rasphone.pbk
 * phonebook, hangs up an earlier connection found there, and dials through RasManager. It then
 * sets the interface's DNS registration in the registry and adds each route with the route tool,
 * falling back to NetworkRouteHelper. When the parameters lack gateway addresses,
 * GetGatewayIpAddress asks the site for them over an encrypted request. Route or interface
 * failures after a successful dial disconnect the entry again, flush the DNS cache with DoFlushDns
 * and report Failed with a State code in the message.
 */
namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing {
    using IniParser;
    using IniParser.Model;
    using IniParser.Model.Formatting;
    using IniParser.Parser;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Management;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Web;
    using BelvoVik.Tac.ClientServices.Core.Commands.Helpers;
    using BelvoVik.Tac.ClientServices.Common.Core.Native;
    using BelvoVik.Tac.ClientServices.Common.Core.Utils;
    using BelvoVik.Tac.ClientServices.Core.Commands.RasApi;
    using BelvoVik.Tac.ClientServices.Core.Utils;
    using BelvoVik.Tac.ClientServices.Core.Validation;

    /// <summary>
    /// Starts the HTTP VPN: LAN based processing
    /// </summary>
    [CommandName("StartHttpVpn", RequireResponseEncryption = false)]
    public class StartHttpVpnCommand : CommandBase<StartHttpVpnParameters, StartHttpVpnResult> {
        /// <summary>
        /// Serves as the phonebook section name, the rasdial entry argument and the entry passed to
        /// RasManager. It is also the interface name matched after dialing and the name handed to
        /// VpnConnectionMonitor.
        /// </summary>
        internal const string VpnConnectionName = "TAC Gateway VPN";
        /// <summary>
        /// Written as the Guid key of the section and searched for in the existing phonebook text;
        /// a match is what makes Run disconnect before dialing.
        /// </summary>
        private const string VpnConnectionGuid = "16F315CFCFE93240876C2A2C96110A92";

        /// <summary>
        /// Starts the VPN
        /// </summary>
        /// <param name="context"></param>
        public override void Run(CommandContext context) {
            // Filled inside the lambda passed to RunCodeAsCurrentInteractiveUser and read after
            // it; nonzero values select the error paths further down.
            uint rasExitCode = 0;

            Result = new StartHttpVpnResult();
            // The result starts as an error; only the success branches reset ErrorCode to 0.
            Result.ErrorCode = -1;

            var hasExited = false;

            // Paths that fail set Failed themselves; the outer finally turns a State still at
            // Running into Completed.
            State = CommandState.Running;

            try {
                // rasdial.exe "TAC Gateway VPN" "123456" /domain:ABC
                var rasdialPath = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\rasdial.exe");
                // The entry name contains spaces, so it is quoted for rasdial; disconnect calls
                // append " /disconnect" to this string.
                var rasdialArguments = '"' + VpnConnectionName + '"';
                bool connectionExists = false;

                // Disconnect-only request: nothing is written to the phonebook and nothing is
                // dialed, and the result is OK whatever exit code rasdial returns.
                if (Parameters.CloseVpnConnection) {
                    // This is a close request

                    this.Monitor.Info("StartHttpVpnCommand.Run(). Will close VPN connection (disconnect request).");
                    
                    // Close any existing connection.
                    // Disconnect will fail if connection has not been established
                    var rasRcDisconnect = ProcessHelper.StartProcessInActiveSession(rasdialPath, Path.GetDirectoryName(rasdialPath), rasdialArguments + " /disconnect", true, true, 60000, true, out hasExited);

                    this.Monitor.Info("StartHttpVpnCommand.Run(). Disconnect exit code: " + rasRcDisconnect + ".");

                    // DNS is flushed after the disconnect regardless of its exit code.
                    DoFlushDns();

                    Result.Status = "OK";
                    Result.ErrorCode = 0;
                    Result.Message = "Command executed successfully.";
                    State = CommandState.Completed;
                    return;
                } // if (Parameters.CloseVpnConnection)

                #region Create 'R.P' file and write properties

                // The phonebook path is resolved inside this lambda, so ApplicationData is read in
                // the user context RunCodeAsCurrentInteractiveUser provides. connectionExists is
                // set here and tested after the call returns.
                SessionManagement.RunCodeAsCurrentInteractiveUser(a => {
                    var rasphonePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Network\Connections\PBK");

                    if (!Directory.Exists(rasphonePath))
                    {
                        Directory.CreateDirectory(rasphonePath);
                    }

                    var rasphoneFileName = Path.Combine(rasphonePath, "rasphone.pbk");
                    var rasphoneFileContent = string.Empty;

                    // A missing file leaves the content empty, which parses into empty data, so
                    // only this entry gets written.
                    if (File.Exists(rasphoneFileName))
                    {
                        rasphoneFileContent = File.ReadAllText(rasphoneFileName);

                        if (!string.IsNullOrEmpty(rasphoneFileContent))
                        {
                            // The check is a case-insensitive text search over the whole file, not
                            // a lookup of the section, so the GUID appearing anywhere counts as an
                            // existing connection.
                            if (rasphoneFileContent.IndexOf(VpnConnectionGuid, StringComparison.OrdinalIgnoreCase) > -1)
                            {
                                connectionExists = true;
                            }
                        }
                    }

                    IniDataParser parser = new IniDataParser();
                    IniData rasphoneData = null;

                    try
                    {
                        rasphoneData = parser.Parse(rasphoneFileContent);

                    } catch (IniParser.Exceptions.ParsingException parsEx)
                    {
                        // On a parse error the file is copied beside itself with the .tcsb
                        // extension, copy errors are ignored, and processing continues from empty
                        // data.
                        this.Monitor.Warning("StartHttpVpnCommand.Run(). Unable to parse PBK file: \"" + rasphoneFileName + "\". Err:\r\n" + parsEx);
                        try
                        {
                            var fileCopyPath = Path.ChangeExtension(rasphoneFileName, ".tcsb");
                            File.Copy(rasphoneFileName, fileCopyPath, true);
                        } catch
                        {
                        }

                        // Empty data here means the write at the end keeps no other entry from the
                        // unreadable file; only this section is saved.
                        rasphoneData = parser.Parse(string.Empty);
                    }

                    // The dial target is Host, UrlPath and Token joined as they are, with one
                    // trailing slash removed. For example, Host "H", UrlPath "/p/" and an empty
                    // Token give "H/p/" and then "H/p". Only one slash is trimmed, so "H/p//"
                    // becomes "H/p/".
                    var address = this.Parameters.Host + this.Parameters.UrlPath + this.Parameters.Token;

                    if (address.EndsWith(@"/"))
                    {
                        address = address.Substring(0, address.Length - 1);
                    }

                    // Removing and re-adding the section discards every key of an earlier entry,
                    // so only the keys set below survive.
                    rasphoneData.Sections.RemoveSection(VpnConnectionName);
                    rasphoneData.Sections.AddSection(VpnConnectionName);

                    rasphoneData[VpnConnectionName]["Encoding"] = "1";
                    rasphoneData[VpnConnectionName]["PBVersion"] = "1";
                    rasphoneData[VpnConnectionName]["Type"] = "2";
                    rasphoneData[VpnConnectionName]["AutoLogon"] = "0";
                    rasphoneData[VpnConnectionName]["Guid"] = VpnConnectionGuid;

                    rasphoneData[VpnConnectionName]["VpnStrategy"] = "5"; // SSTP only

                    rasphoneData[VpnConnectionName]["DialMode"] = "0";
                    rasphoneData[VpnConnectionName]["RedialAttempts"] = "0";
                    rasphoneData[VpnConnectionName]["RedialSeconds"] = "60";
                    rasphoneData[VpnConnectionName]["IdleDisconnectSeconds"] = "0";
                    rasphoneData[VpnConnectionName]["RedialOnLinkFailure"] = "0";
                    rasphoneData[VpnConnectionName]["CallbackMode"] = "0";
                    rasphoneData[VpnConnectionName]["DataEncryption"] = "256"; // Require encryption: DataEncryption=256. Default=0=If server requires it

                    rasphoneData[VpnConnectionName]["IpPrioritizeRemote"] = "0";
                    rasphoneData[VpnConnectionName]["Ipv6PrioritizeRemote"] = "0";

                    // ShareMsFilePrint and ms_server both follow ClientSettingsEnableFileSharing,
                    // and BindMsNetClient and ms_msclient both follow
                    // ClientSettingsEnableClientModeForWindowsNetwork, so each pair always agrees.
                    rasphoneData[VpnConnectionName]["ShareMsFilePrint"] = (this.Parameters.ClientSettingsEnableFileSharing ? "1" : "0");
                    rasphoneData[VpnConnectionName]["BindMsNetClient"] = (this.Parameters.ClientSettingsEnableClientModeForWindowsNetwork ? "1" : "0");

                    rasphoneData[VpnConnectionName]["IpNBTFlags"] = "0";

                    // When IPv6 is enabled the key is not written at all, since the section was
                    // recreated empty.
                    if (!this.Parameters.ClientSettingsEnableIp6) {
                        rasphoneData[VpnConnectionName]["ExcludedProtocols"] = "8"; // Exclude IP6
                    }

                    // IpDnsFlags takes one of three values: 3 when registering with a suffix, 1
                    // when registering without one, and 0 when not registering. The registry step
                    // after dialing applies the same choice to the live interface.
                    if (this.Parameters.ClientSettingsRegisterConnectionInDns) {
                        if (!string.IsNullOrEmpty(this.Parameters.ClientSettingsRegisterConnectionSuffix)) {
                            rasphoneData[VpnConnectionName]["IpDnsSuffix"] = this.Parameters.ClientSettingsRegisterConnectionSuffix;
                            rasphoneData[VpnConnectionName]["IpDnsFlags"] = "3"; // Default = 1
                        }
                        else {
                            rasphoneData[VpnConnectionName]["IpDnsFlags"] = "1"; // Default = 0
                        }
                    }
                    else {
                        rasphoneData[VpnConnectionName]["IpDnsFlags"] = "0";
                    }

                    this.Monitor.Info("StartHttpVpnCommand.Run(). VPN. DNS registration: " + this.Parameters.ClientSettingsRegisterConnectionInDns + ". DNS suffix: \"" + this.Parameters.ClientSettingsRegisterConnectionSuffix + "\". Win client: " + this.Parameters.ClientSettingsEnableClientModeForWindowsNetwork + ". File sharing: " + this.Parameters.ClientSettingsEnableFileSharing + ". IPv6: " + this.Parameters.ClientSettingsEnableIp6 + ".");

                    // The same device name goes into both PreferredDevice and Device.
                    string preferredDeviceName = "WAN Miniport (SSTP)";

                    rasphoneData[VpnConnectionName]["PreferredDevice"] = preferredDeviceName;

                    // CacheCredentials is written as 0 only when no login name is given; with a
                    // login the key is left out.
                    if (string.IsNullOrEmpty(this.Parameters.LN))
                    {
                        rasphoneData[VpnConnectionName]["CacheCredentials"] = "0";
                    }

                    rasphoneData[VpnConnectionName]["NETCOMPONENTS"] = "";

                    // NETCOMPONENTS is written empty and is followed by per-component flags that
                    // mirror the client and sharing settings above.
                    rasphoneData[VpnConnectionName]["ms_msclient"] = (this.Parameters.ClientSettingsEnableClientModeForWindowsNetwork ? "1" : "0");
                    rasphoneData[VpnConnectionName]["ms_server"] = (this.Parameters.ClientSettingsEnableFileSharing ? "1" : "0");
                    rasphoneData[VpnConnectionName]["ms_netmon"] = "1";
                    rasphoneData[VpnConnectionName]["MEDIA"] = "rastapi";
                    rasphoneData[VpnConnectionName]["Device"] = preferredDeviceName;
                    rasphoneData[VpnConnectionName]["DEVICE"] = "vpn";
                    // PhoneNumber carries the address built above, which is the target the entry
                    // dials.
                    rasphoneData[VpnConnectionName]["PhoneNumber"] = address;

                    var formatter = new DefaultIniDataFormatter();
                    // An empty spacer makes the formatter write keys as Key=Value with no spaces
                    // around the equals sign.
                    formatter.Configuration.AssigmentSpacer = "";
                    // The write replaces the whole file and happens before any disconnect or dial,
                    // so the new settings are in place when RasManager.Connect runs.
                    File.WriteAllText(rasphoneFileName, rasphoneData.ToString(formatter));

                    this.Monitor.Debug("StartHttpVpnCommand.Run(). PBK write complete. Path: \"" + rasphoneFileName + "\".");

                    return;
                }); // SessionManagement.RunCodeAsCurrentInteractiveUser(a => { 

                #endregion // Create 'R.P' file and write properties

                // An existing entry is hung up before dialing; its exit code is logged only when
                // the rasdial process exited within the wait given to StartProcessInActiveSession.
                if (connectionExists) {
                    // Close any existing connection.
                    // Disconnect will fail if connection has not been established
                    var rasRcDisconnect = ProcessHelper.StartProcessInActiveSession(rasdialPath, Path.GetDirectoryName(rasdialPath), rasdialArguments + " /disconnect", true, true, 60000, true, out hasExited);

                    if (!hasExited) {
                        this.Monitor.Warning("StartHttpVpnCommand.Run(). Disconnect process has not exited.");
                    }
                    else {
                        this.Monitor.Info("StartHttpVpnCommand.Run(). Disconnect exit code: " + rasRcDisconnect + ".");
                    }

                    DoFlushDns();
                }

                // Only the presence of the password is logged, never its value.
                this.Monitor.Debug("StartHttpVpnCommand.Run(). RAS login: " + this.Parameters.LN + "; domain: " + this.Parameters.LD + ". pwd: " + (string.IsNullOrEmpty(this.Parameters.LP) ? "(null)" : "***"));

                rasExitCode = 0;

                try {
                    Monitor.Info("StartHttpVpnCommand.Run(). Will start connection.");

                    Monitor.Debug("StartHttpVpnCommand.Run(). Token: \"" + (string.IsNullOrEmpty(Parameters.Token) ? "(null)" : "***") + "\". IntPtr.Size: " + IntPtr.Size + ".");
                    
                    hasExited = false;

                    // Create connection...
                    Monitor.Info("StartHttpVpnCommand.Run(). Will use API.");

                    // hasExited is true from here on; it is overwritten only by the later
                    // disconnect calls, and each of those paths returns.
                    hasExited = true;

                    SessionManagement.RunCodeAsCurrentInteractiveUser(a => {
                        // The connect result is cast to uint and copied out of the lambda; LP is
                        // passed here and cleared in the finally below.
                        rasExitCode = (uint)RasManager.Connect(this.Monitor, true, VpnConnectionName, this.Parameters.LN, this.Parameters.LP, this.Parameters.LD);
                        return;
                    });

                    Monitor.Info("StartHttpVpnCommand.Run(). RAS call done. Exit code: " + rasExitCode + ". Has exited: " + hasExited + ".");

                    #region Configure registry

                    // In case of 'giga clients' with domains and AD servers we need proper configuration. Here it is:

                    try {
                        // For a PPP interface whose Name or Description equals the entry name, the
                        // DNS registration values under its Tcpip interface key are set to match
                        // ClientSettingsRegisterConnectionInDns. Values are written only when
                        // RegistrationEnabled already exists there. Any exception is logged as a
                        // warning without failing the command. This step runs whatever rasExitCode
                        // is.
                        var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                        foreach (var networkInterface in networkInterfaces) {
                            if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ppp) {
                                if (StringComparer.OrdinalIgnoreCase.Equals(networkInterface.Name, VpnConnectionName) ||
                                    StringComparer.OrdinalIgnoreCase.Equals(networkInterface.Description, VpnConnectionName)) {
                                    var regKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + networkInterface.Id;

                                    // Lets check if this is not null
                                    if (Microsoft.Win32.Registry.GetValue(regKey, "RegistrationEnabled", null) != null) {
                                        // With registration on, Domain is written only when a
                                        // suffix is given; with registration off, Domain is
                                        // cleared to an empty string.
                                        if (Parameters.ClientSettingsRegisterConnectionInDns) {
                                            Microsoft.Win32.Registry.SetValue(regKey, "RegistrationEnabled", 1, RegistryValueKind.DWord);
                                            Microsoft.Win32.Registry.SetValue(regKey, "RegisterAdapterName", 1, RegistryValueKind.DWord);

                                            if (!string.IsNullOrEmpty(Parameters.ClientSettingsRegisterConnectionSuffix)) {
                                                Microsoft.Win32.Registry.SetValue(regKey, "Domain", Parameters.ClientSettingsRegisterConnectionSuffix, RegistryValueKind.String);
                                            }
                                        }
                                        else {
                                            Microsoft.Win32.Registry.SetValue(regKey, "RegistrationEnabled", 0, RegistryValueKind.DWord);
                                            Microsoft.Win32.Registry.SetValue(regKey, "RegisterAdapterName", 0, RegistryValueKind.DWord);
                                            Microsoft.Win32.Registry.SetValue(regKey, "Domain", string.Empty, RegistryValueKind.String);
                                        }

                                        Monitor.Info("StartHttpVpnCommand.Run(). VPN. Configured registry.");
                                    }
                                }
                            }
                        }
                        
                    } catch (Exception ex) {
                        this.Monitor.Warning("StartHttpVpnCommand.Run(). Registry configuration error. " + ex);
                    }

                    #endregion // Configure registry

                    // Code 756 ends the command as OK at once, skipping route setup, the monitor
                    // and the DNS flush.
                    if (rasExitCode == 756) {
                        Result.Status = "OK";
                        Result.ErrorCode = 0;
                        Result.Message = "Command executed successfully.";
                        State = CommandState.Completed;
                        return;
                    }
                    else if (hasExited) {
                        // Codes 619 and 720 flush DNS and fail with a retry message that carries
                        // the code. Other nonzero codes fall through to the error log below and to
                        // the final result block.
                        if (rasExitCode == 619 || rasExitCode == 720) {
                            DoFlushDns();

                            Result.ErrorCode = -1;
                            Result.Status = "Error";
                            Result.Message = "Unable to update VPN connection now. Please re-try in a few moments. State: " + rasExitCode + ".";
                            State = CommandState.Failed;
                            return;
                        }
                    } // else if (hasExited) {

                    // Zero means connected. Routes are added only when ClientRoutes has more than
                    // three characters; after that VpnConnectionMonitor starts and DNS is flushed.
                    if (rasExitCode == 0) {
                        // Success
                        // Configure VPN routes
                        if (!string.IsNullOrEmpty(Parameters.ClientRoutes) && Parameters.ClientRoutes.Length > 3) {
                            // Get GW IP address.
                            // 2017-12-14. Allowed also using login domain, as GW FQDN used in VPN connection name

                            if (string.IsNullOrEmpty(Parameters.GwIpAddressV4) && string.IsNullOrEmpty(Parameters.GwIpAddressV6)) {
                                // Reduce the likelihood of fast switch interface lookup failures
                                Thread.Sleep(500);

                                // Gateway addresses are fetched only when neither was supplied.
                                // Both results are copied into Parameters, so a route string
                                // without a gateway later gets GwIpAddressV4 appended, and the
                                // metric lookup uses it too.
                                Monitor.Info("StartHttpVpnCommand.Run(). Will query GW for IP.");

                                // Query
                                GetGatewayIpAddress(context.SiteHost, Parameters, out var ipv4, out var ipv6);
                                Parameters.GwIpAddressV4= ipv4;
                                Parameters.GwIpAddressV6 = ipv6;

                                Monitor.Info("StartHttpVpnCommand.Run(). IPv4: \"" + Parameters.GwIpAddressV4 + "\". IPv6: \"" + Parameters.GwIpAddressV6 + "\".");
                            }
                            else {
                                // When the addresses were supplied no query runs, and this single
                                // pause comes before the interface lookup instead.
                                Thread.Sleep(1000);
                            }

                            // Get interface number
                            var vpnInterfaceIndex = string.Empty;

                            // 2017-12-18. Sometimes the interface is not found. Lets try 3 times with some delay just in case
                            for (var idx = 0; idx < 3; idx++) {
                                // Up to three passes look for a PPP interface whose Name alone
                                // equals the entry name and take its IPv4 index; the last match in
                                // a pass wins. Each empty pass sleeps 1.5 s, the last one
                                // included, so a missing interface costs about 4.5 s before the
                                // State 302 failure.
                                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces()) {
                                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ppp) {
                                        if (StringComparer.OrdinalIgnoreCase.Equals(networkInterface.Name, VpnConnectionName)) {
                                            var ipProperties = networkInterface.GetIPProperties();
                                            if (ipProperties != null) {
                                                var ipv4Properties = ipProperties.GetIPv4Properties();
                                                if (ipv4Properties != null) {
                                                    vpnInterfaceIndex = ipv4Properties.Index.ToString();
                                                }
                                            }
                                        }
                                    }
                                }

                                if (!string.IsNullOrEmpty(vpnInterfaceIndex)) {
                                    break;
                                }
                                else {
                                    Thread.Sleep(1500);
                                }
                            }

                            Monitor.Info("StartHttpVpnCommand.Run(). vpnInterfaceIndex: " + vpnInterfaceIndex + ".");

                            if (!string.IsNullOrEmpty(vpnInterfaceIndex)) {
                                var currentMetric = -1;

                                // The metric is taken from the first route whose gateway equals
                                // the parsed gateway IPv4 address. Without a parsable address, or
                                // with no such route, it stays -1.
                                if (!string.IsNullOrEmpty(Parameters.GwIpAddressV4) && IPAddress.TryParse(Parameters.GwIpAddressV4, out var gwIp)) {
                                    // Attempt to get current table and find the GW route Metric

                                    var existingRoutes = NetworkRouteHelper.LoadRouteList();

                                    Monitor.Info("StartHttpVpnCommand.Run(). existingRoutes: " + existingRoutes.Count + ".");
                                    // The whole route table is logged as destination/mask,
                                    // gateway, interface index and metric, one route per line.
                                    var sb = new StringBuilder();

                                    foreach (var existingRoute in existingRoutes) {
                                        sb.Append(existingRoute.Destination);
                                        sb.Append("/");
                                        sb.Append(existingRoute.DestinationMask);
                                        sb.Append(" ");
                                        sb.Append(existingRoute.Gateway);
                                        sb.Append(" ");
                                        sb.Append(existingRoute.InterfaceIndex);
                                        sb.Append(" ");
                                        sb.Append(existingRoute.Metric);
                                        sb.AppendLine();
                                    }

                                    Monitor.Info("StartHttpVpnCommand.Run(). existingRoutes:\r\n" + sb);

                                    foreach (var existingRoute in existingRoutes) {
                                        if (existingRoute.Gateway != null && existingRoute.Gateway.Equals(gwIp)) {
                                            currentMetric = existingRoute.Metric;
                                            break;
                                        }
                                    }
                                }

                                Monitor.Info("StartHttpVpnCommand.Run(). currentMetric: " + currentMetric + ".");

                                // One is added so the API fallback asks for a metric one above the
                                // gateway route's; for example, 35 becomes 36, and -1 is passed on
                                // unchanged. The route command lines below do not use this value.
                                if (currentMetric > -1) {
                                    currentMetric++;
                                }

                                // Each non-empty trimmed piece between semicolons is one route; a
                                // string with no semicolon is a single route.
                                var clientRoutes = Parameters.ClientRoutes.Split(';');

                                foreach (var route in clientRoutes) {
                                    // route add 192.168.18.1 MASK 255.255.255.255 192.168.10.20 METRIC 35 IF -2147483589

                                    var addArguments = route.Trim();

                                    if (string.IsNullOrEmpty(addArguments)) {
                                        continue;
                                    }

                                    // 2017-04-27. '192.168.18.0/24                       192.168.10.20           35'
                                    addArguments = addArguments.Replace("  ", " ").Replace("  ", " ").Replace("  ", " ").Replace("  ", " ");

                                    // Each of the four Replace passes turns a run of n spaces into
                                    // ceil(n/2), so runs of up to sixteen spaces shrink to one.
                                    // Longer runs keep extra spaces, which the later splits drop
                                    // as empty entries. A route with no space is a bare
                                    // destination and gets the gateway IPv4 address appended.
                                    if (addArguments.IndexOf(" ", StringComparison.Ordinal) < 0) {
                                        // missing gw address
                                        addArguments += " " + Parameters.GwIpAddressV4;
                                    }

                                    // Support CIDR: a prefix length becomes the mask that route add takes
                                    addArguments = Regex.Replace(addArguments, @"/([0-9]|[12][0-9]|3[0-2])(?=\s|$)", m => "/" + new IPAddress(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m.Groups[1].Value == "0" ? 0 : -1 << (32 - int.Parse(m.Groups[1].Value))))));
                                    addArguments = addArguments.Replace("/", " MASK ").Trim();

                                    var routeAddSuccess = false;

                                    // A string that fails this check is never run and leaves
                                    // routeAddSuccess false, so it disconnects the VPN with State
                                    // 301 just like a failed add.
                                    if (!IsRouteArgumentList(addArguments)) {
                                        Monitor.Info("StartHttpVpnCommand.Run(). Invalid route string: \"" + addArguments + "\".");
                                    }
                                    else {
                                        var ix = addArguments.LastIndexOf(" ", StringComparison.Ordinal);

                                        var deleteArguments = string.Empty;

                                        if (ix > 0) {
                                            deleteArguments = addArguments.Substring(0, ix).Trim() + " IF " + vpnInterfaceIndex;
                                        }

                                        try {
                                            Process p;
                                            ProcessStartInfo psi;

                                            {
                                                // An earlier route for the same destination on this
                                                // interface is deleted first. Failures are caught,
                                                // logged and ignored, including reading ExitCode of
                                                // a process still running after the 10 s wait.
                                                psi = new ProcessStartInfo("route", "delete " + deleteArguments);
                                                psi.CreateNoWindow = true;
                                                psi.WindowStyle = ProcessWindowStyle.Hidden;
                                                psi.UseShellExecute = false;

                                                using (p = Process.Start(psi)) {
                                                    if (p != null) {
                                                        p.WaitForExit(10000);

                                                        Monitor.Info("StartHttpVpnCommand.Run(). \"route delete " + deleteArguments + "\". Result: " + p.ExitCode + ".");
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex) {
                                            this.Monitor.Info("StartHttpVpnCommand.Run(). Error during route delete: \"" + deleteArguments + "\". Error: " + ex);
                                            // Continue processing
                                        }

                                        // Build route string
                                        Thread.Sleep(500);

                                        // Up to two attempts of "route add ... IF index", each
                                        // limited to 10 s. Exit code 0 ends the loop, and each
                                        // failed attempt waits 2 s.
                                        for (var idx = 0; idx < 2; idx++) {
                                            try {
                                                var result = StandardProcessHelper.ExecuteProcess("route", "add " + addArguments + " IF " + vpnInterfaceIndex, TimeSpan.FromSeconds(10));

                                                Monitor.Info("StartHttpVpnCommand.Run(). \"add " + addArguments + " IF " + vpnInterfaceIndex + "\". " + result.GetLogMessage());

                                                if (result.ExitCode == 0) {
                                                    routeAddSuccess = true;
                                                    Thread.Sleep(500);
                                                    break;
                                                }
                                            }
                                            catch (Exception ex) {
                                                this.Monitor.Info("StartHttpVpnCommand.Run(). Error during route \"add " + addArguments + " IF " + vpnInterfaceIndex + "\". Error: " + ex);
                                            }

                                            Thread.Sleep(2000);
                                        }

                                        // If it fails lets try a direct API call

                                        if (!routeAddSuccess) {
                                            // Try API call

                                            var splitArguments = addArguments.ToUpper().Replace("MASK", "").Replace("  ", " ").Split(new char[]{ ' ' }, StringSplitOptions.RemoveEmptyEntries);

                                            // The fallback needs exactly destination, mask and
                                            // gateway once the text is upper-cased and MASK
                                            // removed. A string with METRIC has five tokens and is
                                            // logged as invalid instead.
                                            if (splitArguments.Length == 3) {
                                                // We expect destination address, mask and gateway address

                                                Thread.Sleep(1000);

                                                Monitor.Info("StartHttpVpnCommand.Run(). Will add route using API call. IP: \"" + splitArguments[0] + "\". Mask: \"" + splitArguments[1] + "\". GW: \"" + splitArguments[2] + "\". IF: " + vpnInterfaceIndex + ". Metric: " + currentMetric + ".");

                                                // vpnInterfaceIndex was produced from an int, so
                                                // int.Parse accepts it; currentMetric is passed as
                                                // computed above.
                                                var result = NetworkRouteHelper.AddRoute(IPAddress.Parse(splitArguments[0]), IPAddress.Parse(splitArguments[1]), IPAddress.Parse(splitArguments[2]), int.Parse(vpnInterfaceIndex), currentMetric);

                                                Monitor.Info("StartHttpVpnCommand.Run(). API call result: " + result.ErrorCode + ". Metric: " + result.Metric + ". FW: " + result.ForwardTypeValue + ". Calls: " + result.ApiCalls + ".");

                                                if (result.ErrorCode == 0) {
                                                    routeAddSuccess = true;
                                                    Thread.Sleep(500);
                                                }
                                            }
                                            else {
                                                Monitor.Info("StartHttpVpnCommand.Run(). Invalid route string: \"" + addArguments + "\".");
                                            }
                                        } // if (!routeAddSuccess) {
                                    }

                                    // Routes are applied in order, and the first failure
                                    // disconnects and stops; routes added before it are not
                                    // removed here.
                                    if (!routeAddSuccess) {
                                        var rasRcDisconnect = ProcessHelper.StartProcessInActiveSession(rasdialPath, Path.GetDirectoryName(rasdialPath), rasdialArguments + " /disconnect", true, true, 30000, true, out hasExited);
                                        DoFlushDns();

                                        if (!hasExited) {
                                            Monitor.Warning("StartHttpVpnCommand.Run(). Disconnect (route) process has not exited.");
                                        }
                                        else {
                                            Monitor.Info("StartHttpVpnCommand.Run(). Disconnect (route) exit code: " + rasRcDisconnect + ".");
                                        }

                                        Result.ErrorCode = -1;
                                        Result.Status = "Error";
                                        Result.Message = "Unable to configure VPN connection. Please re-try. State: 301.";
                                        State = CommandState.Failed;
                                        return;
                                    }
                                } // foreach (var route in clientRoutes) {
                            }
                            else {
                                // Without an interface index no route can be added, so the
                                // connection is dropped and the command fails with State 302.
                                Monitor.Info("StartHttpVpnCommand.Run(). Unable to find VPN interface index.");
                                var rasRcDisconnect = ProcessHelper.StartProcessInActiveSession(rasdialPath, Path.GetDirectoryName(rasdialPath), rasdialArguments + " /disconnect", true, true, 30000, true, out hasExited);
                                DoFlushDns();

                                if (!hasExited) {
                                    Monitor.Warning("StartHttpVpnCommand.Run(). Disconnect (IF) process has not exited.");
                                }
                                else {
                                    Monitor.Info("StartHttpVpnCommand.Run(). Disconnect (IF) exit code: " + rasRcDisconnect + ".");
                                }

                                Result.ErrorCode = -1;
                                Result.Status = "Error";
                                Result.Message = "Unable to configure VPN connection. Please re-try. State: 302.";
                                State = CommandState.Failed;
                                return;
                            }
                        }// if (!string.IsNullOrEmpty(Parameters.ClientRoutes)) {

                        // Reached only after every route was added, or when no routes were given.
                        VpnConnectionMonitor.StartMonitor(VpnConnectionName);
                        DoFlushDns();

                        Monitor.Info("StartHttpVpnCommand.Run(). VPN started.");
                    }
                    else {
                        // The failure result itself is set by the block after the finally.
                        Monitor.Error("StartHttpVpnCommand.Run(). Unable to start VPN connection. Return code: " + rasExitCode + ". hasExited: " + hasExited + ".");
                    }
                }
                finally {
                    // The password is handed to StringUtils.Clear on every way out of this try,
                    // including early returns and exceptions.
                    if (!string.IsNullOrEmpty(this.Parameters.LP))
                    {
                        StringUtils.Clear(this.Parameters.LP);
                    }
                }

                // A nonzero rasExitCode yields a message carrying the code. On success State is
                // left at Running here, and the outer finally sets it to Completed.
                if (hasExited && rasExitCode != 0) {
                    Result.ErrorCode = -1;
                    Result.Status = "Error";
                    Result.Message = "Error during HTTP VPN processing. Error code: " + rasExitCode + ".";
                    State = CommandState.Failed;
                    return;
                }
                else if (!hasExited) {
                    Result.ErrorCode = -1;
                    Result.Status = "Error";
                    Result.Message = "Error during HTTP VPN processing. Unable to connect. Timeout.";
                    State = CommandState.Failed;
                    return;
                }
                else {
                    Result.Status = "OK";
                    Result.ErrorCode = 0;
                    Result.Message = "Command executed successfully.";
                    return;
                }
            }
            catch (Exception ex) {
                // Any exception from the steps above, including the phonebook write, ends as
                // Failed with the exception message in the result.
                Monitor.Error("Error processing HTTP VPN command. Error: " + ex);
                Result.ErrorCode = -1;
                Result.Status = "Error";
                Result.Message = "Error during HTTP VPN processing. Error: " + ex.Message;
                State = CommandState.Failed;
                return;
            }
            finally {
                // Only a State still at Running changes; a Failed state set by an error path is
                // kept.
                if (State == CommandState.Running) {
                    State = CommandState.Completed;
                }
            }
        }

        private void LogAction(string msg) {
            this.Monitor.Debug("StartHttpVpnCommand.LogAction() " + msg);
        }

        private static bool IsRouteArgumentList(string arguments) {
            foreach (var part in arguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                if (!IPAddress.TryParse(part, out _) &&
                    !uint.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _) &&
                    !StringComparer.OrdinalIgnoreCase.Equals(part, "MASK") &&
                    !StringComparer.OrdinalIgnoreCase.Equals(part, "METRIC")) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets GW IP address
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="parameters"></param>
        /// <param name="ipv4"></param>
        /// <param name="ipv6"></param>
        private void GetGatewayIpAddress(string origin, StartHttpVpnParameters parameters, out string ipv4, out string ipv6) {
            // Both addresses start as null, so each early exit, such as no site entry or an empty
            // response, gives Run two nulls.
            ipv4 = null;
            ipv6 = null;

            // The site entry found for the origin host is passed to both Encrypt and Decrypt.
            var siteEntry = SiteDataManager.GetSiteEntryByAddress(origin);

            if (siteEntry == null) {
                return;
            }

            // Plaintext packet
            string plainTextCommand;
            byte[] encryptedCommand;
            byte[] response;

            {
                // The request JSON is {"Command":"GetServerIp"}. Its encrypted text is UTF-8
                // encoded, base64-wrapped in an EncryptedData JSON object, and posted to TunnelUrl
                // with the URL-encoded tunnel token in the query and a 25000 timeout.
                var cmd = new VpnRequestCommand();
                cmd.Command = "GetServerIp";

                // JSON of plaintext command token
                plainTextCommand = JsonConvert.SerializeObject(cmd);

                // Encrypted command
                encryptedCommand = Encoding.ASCII.GetBytes("{\"EncryptedData\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(CommandEncryptionHelper.Encrypt(plainTextCommand, siteEntry))) + "\"}");

                // Send encrypted command
                response = ContentDownloader.DownloadContent(parameters.TunnelUrl + "?genTacCsCmd=1&cmdType=VpnCmd&token=" + HttpUtility.UrlEncode(this.Parameters.TunnelToken), encryptedCommand, 25000);
            }

            // Process response
            if (response == null || response.Length == 0) {
                this.Monitor.Warning("StartHttpVpnCommand.GetGatewayIpAddress(). Exit. No response.");
                return;
            }

            // The reply is read as ASCII and must be a JSON object with an EncryptedData string.
            // The decrypted text is parsed as a second JSON object, and GwIpAddressV4 and
            // GwIpAddressV6 are read from it when present. A reply without EncryptedData leaves
            // both null.
            var received = Encoding.ASCII.GetString(response);

            var receivedToken = JsonConvert.DeserializeObject<Dictionary<string, object>>(received);

            if (receivedToken != null && receivedToken.ContainsKey("EncryptedData")) {
                receivedToken = JsonConvert.DeserializeObject<Dictionary<string, object>>(CommandEncryptionHelper.Decrypt((string) receivedToken["EncryptedData"], siteEntry));

                if (receivedToken != null && receivedToken.ContainsKey("GwIpAddressV4"))
                    ipv4 = (string)receivedToken["GwIpAddressV4"];

                if (receivedToken != null && receivedToken.ContainsKey("GwIpAddressV6"))
                    ipv6 = (string)receivedToken["GwIpAddressV6"];

                this.Monitor.Debug("StartHttpVpnCommand.GetGatewayIpAddress(). ipv4: \"" + ipv4 + "\". ipv6: \"" + ipv6 + "\".");
            }
        }

        /// <summary>
        /// Flushes the DNS resolver cache
        /// </summary>
        internal static void DoFlushDns() {
            // Runs ipconfig /flushdns without a window and waits up to 10 s. Every exception is
            // swallowed, so a failed flush never affects the caller.
            try {
                var psi = new ProcessStartInfo("ipconfig", "/flushdns");
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.UseShellExecute = false;

                using (var p = Process.Start(psi)) {
                    if (p != null) {
                        p.WaitForExit(10000);
                    }
                }
            }
            catch {
            }
        }
    }
}
