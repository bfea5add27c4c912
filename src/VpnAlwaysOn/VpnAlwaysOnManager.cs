/*
 * Brings a VPN up while the machine is not on a recognised network, and takes it down once it is.
 * Start reads trusted DNS servers, trusted domain suffixes and DPAPI-protected credentials from
 * app settings, then arms a one-shot timer. BackgroundWork re-arms that timer at the end of each
 * tick, so ticks never overlap. Each tick finds the first wired or Wi-Fi adapter whose DNS servers
 * or DNS suffix match and follows its status across ticks in _nicOperationalStatus and
 * _lastDetectionTime. Once that status has held for more than two seconds, it calls Disconnect if
 * the adapter is up, or Connect if it is not and the desktop is unlocked. Connect pulls JSON
 * commands from the portal, runs each through CommandProcessor as a local request and posts each
 * result back until a StartHttpVpn command succeeds. Stop ends the cycle.
 */
#region

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using BelvoVik.Tac.ClientServices.Shared;

using BelvoVik.Tac.ClientServices.Common.Core.Utils;
using BelvoVik.Tac.ClientServices.Core.Utils;
#endregion

namespace BelvoVik.Tac.ClientServices.Core.VpnAlwaysOn
{
    internal class VpnAlwaysOnManager
    {
        /// <summary>
        /// One command from the portal, deserialized by Json.NET by property name. Url is the
        /// request path to run locally and Body is its optional JSON payload.
        /// </summary>
        private class ServerCommand
        {
            public string Url { get; set; }
            public string Body { get; set; }
        }

        /// <summary>
        /// Presents a portal command to CommandProcessor as an in-process HTTPS request. With no
        /// body it is a GET with ContentLength 0. With a body it becomes a POST carrying the UTF-8
        /// bytes and a JSON content-type; for example, the body "{}" gives ContentLength 2. The url
        /// must be relative: an absolute or null string makes the Uri constructor throw, and
        /// Connect catches that and resets the state.
        /// </summary>
        private class HttpRequestWrapper : IHttpRequest, ICustomInvoke
        {
            public HttpRequestWrapper(string url, string body)
            {
                HasRequestBody = !string.IsNullOrEmpty(body);
                Method = "Get";
                ContentLength = 0;
                Headers = new List<IHttpHeader>();

                if (!string.IsNullOrEmpty(body))
                {
                    Body = Encoding.UTF8.GetBytes(body);
                    ContentLength = Body.Length;
                    Method = "Post";
                    Headers.Add(new HttpHeader("content-type", "application/json"));
                }

                ContentEncoding = Encoding.UTF8;
                IsSecureConnection = true;
                IsAuthenticated = false;
                // Fixed loopback endpoints; they are not taken from any real socket.
                RemoteEndPoint = new IPEndPoint(IPAddress.Loopback, 8081);
                LocalEndPoint = new IPEndPoint(IPAddress.Loopback, 8082);
                Version = HttpVersion.Version11;
                RawUrl = url;
                Url = new Uri(url, UriKind.Relative);
                // Each wrapper gets new connection and request ids, so no two commands share them.
                ConnectionId = Guid.NewGuid().ToString("N");
                UniqueId = Guid.NewGuid().ToString("N");
                // Uses the same configured portal host that the command URL is built from.
                Headers.Add(new HttpHeader("Origin", "https://" + PortalAddress));
            }

            #region ICustomInvoke Members

            public object CustomInvoke(string invocationName, object[] parameters)
            {
                return null;
            }

            #endregion

            #region IHttpRequest Members

            public bool HasRequestBody { get; private set; }

            public long ContentLength { get; private set; }

            public byte[] Body { get; private set; }

            public Encoding ContentEncoding { get; private set; }

            public bool IsSecureConnection { get; private set; }

            public bool IsAuthenticated { get; private set; }

            public IPEndPoint RemoteEndPoint { get; private set; }

            public IPEndPoint LocalEndPoint { get; private set; }

            public string Method { get; private set; }

            public Version Version { get; private set; }

            public string RawUrl { get; private set; }

            public Uri Url { get; private set; }

            public IList<IHttpHeader> Headers { get; private set; }

            public string ConnectionId { get; private set; }

            public string UniqueId { get; private set; }

            #endregion
        }

        private enum VpnState
        {
            None = 0,
            Connecting = 1,
            Connected = 2
        }

        /// <summary>
        /// Delay in milliseconds between the end of one tick and the start of the next, not a fixed
        /// period, because the timer is re-armed only after a tick completes.
        /// </summary>
        private const int BackroundTimerInterval = 1000;

        /// <summary>
        /// Formatted to at least five digits for debug lines; for example, process 1234 becomes
        /// "01234".
        /// </summary>
        private static readonly string ProcessId;
        private static readonly string PortalAddress;

        /// <summary>
        /// Serializes appends to the debug file.
        /// </summary>
        private readonly object _debugSyncRoot = new object();
        private readonly CommandMonitor _log = new CommandMonitor("EngineEventSource");
        private readonly List<string> _trustedDomains = new List<string>();
        private readonly List<IPAddress> _trustedDns = new List<IPAddress>();
        /// <summary>
        /// Filled once by Start and read on every GetRemoteCommand call to build the Basic
        /// credentials.
        /// </summary>
        private readonly SecureString _userPwd = new SecureString();
        /// <summary>
        /// A single client shared by every GetRemoteCommand call; its user-agent and authorization
        /// headers are rewritten on each call.
        /// </summary>
        private readonly OwnWebClient _webClient = new OwnWebClient(30000, true);
        private Timer _backgroundTimer;
        private string _commandUrl;
        private bool _debug;
        private string _debugFilePath;
        /// <summary>
        /// DateTime.MinValue means no stable period is being timed. Otherwise this holds the UTC
        /// time the current adapter status was first seen repeated.
        /// </summary>
        private DateTime _lastDetectionTime = DateTime.MinValue;
        /// <summary>
        /// The adapter status from the previous tick. Unknown also stands for "no trusted adapter
        /// found".
        /// </summary>
        private OperationalStatus _nicOperationalStatus = OperationalStatus.Unknown;
        private bool _started;
        private VpnState _state = VpnState.None;
        private string _userAgentString;
        private string _userName;

        /// <summary>
        /// Both values are read once for the process. A missing portal setting leaves PortalAddress
        /// null, which string concatenation treats as empty.
        /// </summary>
        static VpnAlwaysOnManager()
        {
            ProcessId = Process.GetCurrentProcess().Id.ToString("D5");
            PortalAddress = ConfigurationManager.AppSettings["vpnAlwaysOnRemoteHost"];
        }

        /// <summary>
        /// The TLS and Expect100Continue settings are process-wide ServicePointManager state, and
        /// they are applied even when the feature is disabled. Start then returns without starting
        /// the timer if the feature is not enabled, if it is already started, if no trusted DNS or
        /// domain is configured, or if no usable credentials are found. Only the last step sets
        /// _started and arms the timer.
        /// </summary>
        public void Start()
        {
            _log.Info("VpnAlwaysOnManager.Start() Enter.");

            bool hasTls12 = false;
            try
            {
                // Replaces the whole protocol set with TLS 1.2 alone. If that assignment throws,
                // the fallback below switches to TLS 1.0.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                hasTls12 = true;
            }
            catch (Exception e)
            {
                _log.Info("VpnAlwaysOnManager.Start() Enter. Unable to activate TLS protocols. Error: " + (e == null ? null : e.ToString()));
            }

            if (!hasTls12)
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                }
                catch
                {
                }
            }

            // POST bodies go out at once instead of waiting for a 100-Continue reply.
            ServicePointManager.Expect100Continue = false;

            if (!StringComparer.OrdinalIgnoreCase.Equals(ConfigurationManager.AppSettings["vpnAlwaysOnEnable"], "true"))
            {
                _log.Info("VpnAlwaysOnManager.Start() Exit. Not enabled.");
                return;
            }

            if (_started)
            {
                _log.Info("VpnAlwaysOnManager.Start() Exit. Already started.");
                return;
            }

            string trustedDomains = ConfigurationManager.AppSettings["vpnAlwaysOnTrustedDomains"];
            if (!string.IsNullOrEmpty(trustedDomains))
            {
                // Entries are trimmed and blanks dropped; for example, "a.local; ;b.local" yields
                // "a.local" and "b.local".
                string[] parts = trustedDomains.Split(new[] { ';' });
                foreach (string s in parts)
                {
                    if (!string.IsNullOrEmpty(s.Trim()))
                    {
                        _trustedDomains.Add(s.Trim());
                    }
                }
            }

            string trustedDns = ConfigurationManager.AppSettings["vpnAlwaysOnTrustedDns"];
            if (!string.IsNullOrEmpty(trustedDns))
            {
                string[] parts = trustedDns.Split(new[] { ';' });
                foreach (string s in parts)
                {
                    IPAddress ip;
                    // Entries that are not valid IP addresses are dropped without a log line.
                    if (!string.IsNullOrEmpty(s.Trim()) && IPAddress.TryParse(s.Trim(), out ip))
                    {
                        _trustedDns.Add(ip);
                    }
                }
            }

            // At least one trusted DNS server or domain is needed, or BackgroundWork could never
            // recognise a trusted adapter.
            if (_trustedDomains.Count == 0 && _trustedDns.Count == 0)
            {
                _log.Info("VpnAlwaysOnManager.Start() Exit. No trusted network info.");
                return;
            }

            _debug = StringComparer.OrdinalIgnoreCase.Equals(ConfigurationManager.AppSettings["vpnAlwaysOnDebug"], "true");
            if (_debug)
            {
                // The debug log is written next to the running executable.
                _debugFilePath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), @"VPN-AO.log");
                _log.Info("VpnAlwaysOnManager.Start() Debug file: " + _debugFilePath);
            }

            _commandUrl = @"https://" + PortalAddress + @"/tgwvpnao/" + ConfigurationManager.AppSettings["vpnAlwaysOnAccessCode"] + @"/";

            string base64UserString = ConfigurationManager.AppSettings["vpnAlwaysOnUser"];
            if (string.IsNullOrEmpty(base64UserString))
            {
                _log.Info("VpnAlwaysOnManager.Start() Exit. No user data.");
                return;
            }

            // Decrypts with machine-scope DPAPI and no extra entropy. Invalid base64 or data that
            // cannot be decrypted throws, and that exception is not caught in Start.
            byte[] userBytes = ProtectedData.Unprotect(Convert.FromBase64String(base64UserString), new byte[0], DataProtectionScope.LocalMachine);
            if (userBytes != null && userBytes.Length > 0)
            {
                // The decrypted text is ASCII "user:password".
                base64UserString = Encoding.ASCII.GetString(userBytes);

                // Zeroes the decrypted bytes once they have been turned into a string.
                for (int i = 0; i < userBytes.Length; i++)
                {
                    userBytes[i] = 0;
                }

                // Splits on the first colon only, so the password may contain colons: "u:p:q"
                // gives user "u" and password "p:q". A leading colon (index 0) or no colon leaves
                // the password empty.
                int index = base64UserString.IndexOf(":", StringComparison.Ordinal);
                if (index > 0)
                {
                    _userName = base64UserString.Substring(0, index);
                    string userPwd = base64UserString.Substring(index + 1);

                    for (int i = 0; i < userPwd.Length; i++)
                    {
                        _userPwd.AppendChar(userPwd[i]);
                    }

                    userPwd = "11111";
                    base64UserString = "121212";
                }
            }

            // With no password, Start returns here without arming the timer, even if the user name
            // was already set.
            if (_userPwd.Length < 1)
            {
                _log.Info("VpnAlwaysOnManager.Start() Exit. No valid user data.");
                return;
            }

            _userAgentString = @"TAC CS VPN/" + Assembly.GetExecutingAssembly().GetName().Version;
            _started = true;

            // Created disarmed, then made to fire once immediately on a thread-pool thread.
            // BackgroundWork schedules each following tick itself.
            _backgroundTimer = new Timer(BackgroundWork, null, Timeout.Infinite, Timeout.Infinite);
            _backgroundTimer.Change(0, Timeout.Infinite);

            _log.Info("VpnAlwaysOnManager.Start() Exit. Command URL: \"" + _commandUrl + "\".");
        }

        private void BackgroundWork(object state)
        {
            try
            {
                // Read every tick but used only to block Connect while the console is not
                // unlocked.
                DesktopLockState lockState = ApiHelper.GetConsoleLockState();
                if (_debug)
                {
                    WriteDebugLine("lockState: " + lockState + ".");
                }

                string nicName = string.Empty;
                bool extendDetection = false;
                OperationalStatus nicState = OperationalStatus.Unknown;
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (_debug)
                    {
                        WriteDebugLine("NIC: " + n.Name + ". Type: " + n.NetworkInterfaceType + ". ID: \"" + n.Id + "\". Desc: \"" + n.Description + "\".");
                    }

                    // Only Ethernet variants and Wi-Fi are considered. PPP, tunnel and loopback
                    // adapters, including the VPN's own adapter, are never checked.
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                        || n.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit
                        || n.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx
                        || n.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT
                        || n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet
                        || n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet
                        || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        IPInterfaceProperties ipProps = n.GetIPProperties();
                        IPAddressCollection addresses = ipProps.DnsAddresses;

                        bool nicFound = false;
                        // Any trusted DNS server matching any of the adapter's DNS servers marks
                        // it as trusted. The suffix check below runs only when this finds nothing.
                        if (_trustedDns.Count > 0 && addresses != null && addresses.Count > 0)
                        {
                            foreach (IPAddress trustedDnsAddress in _trustedDns)
                            {
                                foreach (IPAddress dnsAddress in addresses)
                                {
                                    if (trustedDnsAddress.Equals(dnsAddress))
                                    {
                                        nicFound = true;

                                        if (!_debug)
                                        {
                                            break;
                                        }

                                        WriteDebugLine("Found NIC: \"" + n.Name + "\". DNS check.");
                                        break;
                                    }
                                }

                                if (nicFound)
                                {
                                    break;
                                }
                            }
                        }

                        // A case-insensitive substring test: the suffix "corp.a.local" matches the
                        // trusted entry "a.local".
                        if (!nicFound && ipProps != null && !string.IsNullOrEmpty(ipProps.DnsSuffix))
                        {
                            foreach (string domain in _trustedDomains)
                            {
                                if (ipProps.DnsSuffix.IndexOf(domain, StringComparison.OrdinalIgnoreCase) > -1)
                                {
                                    nicFound = true;
                                    break;
                                }
                            }
                        }

                        // The first matching adapter ends the search. If none matches, nicName
                        // stays empty and nicState stays Unknown.
                        if (nicFound)
                        {
                            if (_debug)
                            {
                                WriteDebugLine("Found NIC: \"" + n.Name + "\". Status: " + n.OperationalStatus + ". State: " + _state + ". LS: " + _nicOperationalStatus + ".");
                            }

                            nicName = n.Name;
                            nicState = n.OperationalStatus;
                            break;
                        }
                    }
                }

                if (_debug)
                {
                    WriteDebugLine("BG. #1. extendDetection: " + extendDetection + ". nicState: " + nicState + ". _nicOperationalStatus: " + _nicOperationalStatus + ". _lastDetectionTime: " + _lastDetectionTime + ".");
                }

                // If the status is the same as last tick, timing of a stable period continues. A
                // changed status is stored and the timer is reset below.
                if (_nicOperationalStatus == nicState)
                {
                    extendDetection = true;
                }
                else
                {
                    _nicOperationalStatus = nicState;
                }

                // Example: a tick that sees Unknown change to Up resets the time; the next tick
                // that still sees Up stamps it; the first later tick more than two seconds after
                // the stamp acts. With 1000 ms spacing that is the second or third tick after the
                // stamp.
                if (!extendDetection)
                {
                    _lastDetectionTime = DateTime.MinValue;
                }
                else if (_lastDetectionTime == DateTime.MinValue)
                {
                    _lastDetectionTime = DateTime.UtcNow;
                }
                else if (DateTime.UtcNow.Subtract(_lastDetectionTime).TotalSeconds > 2.0)
                {
                    // On the trusted network with the VPN state set, Disconnect runs. Disconnect
                    // itself acts only in the Connected state.
                    if (_nicOperationalStatus == OperationalStatus.Up
                        && (_state == VpnState.Connected || _state == VpnState.Connecting))
                    {
                        _log.Info("Valid domain connection detected on NIC: \"" + nicName + "\". VPN state: " + _state + ".");
                        Disconnect();
                    }
                    else if (_nicOperationalStatus != OperationalStatus.Up
                        && (_state == VpnState.None)
                        && lockState == DesktopLockState.Unlocked)
                    {
                        _log.Info("Valid domain connection not found. NIC: \"" + nicName + "\". VPN state: " + _state + ".");
                        Connect();
                    }
                }
            }
            catch (Exception x)
            {
                // Any failure in a tick goes to the event log, and the finally block still
                // schedules the next tick.
                Helper.WriteErrorToEventLog(new Exception("Error at VpnAlwaysOnManager.BackgroundWork().", x));
            }
            finally
            {
                try
                {
                    // After Stop, _started is false and no further tick is scheduled. A Change
                    // call on the already disposed timer throws, which is swallowed here.
                    if (_started)
                    {
                        _backgroundTimer.Change(BackroundTimerInterval, Timeout.Infinite);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Acts only in the Connected state. It runs rasdial with the /disconnect switch for the
        /// named entry in the active user session. The exit code is only written to the debug log,
        /// and the state becomes None whatever the result.
        /// </summary>
        private void Disconnect()
        {
            if (_debug)
            {
                WriteDebugLine("Disconnect(). Enter. State: " + _state);
            }

            try
            {
                if (_state != VpnState.Connected)
                {
                    return;
                }

                _log.Info("Will disconnect VPN connection. VPN state: " + _state + ".");

                bool exited;
                string fullFilePath = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\rasdial.exe");
                uint result = ProcessHelper.StartProcessInActiveSession(fullFilePath, Path.GetDirectoryName(fullFilePath), @"""TAC Gateway VPN"" /disconnect", true, true, 60000, true, out exited);
                _state = VpnState.None;

                // Resets the timing so any further action waits for a new stable period.
                _lastDetectionTime = DateTime.MinValue;

                if (_debug)
                {
                    WriteDebugLine("Disconnect(). Exit. tmpCode: " + result + ".");
                }
            }
            catch (Exception x)
            {
                Helper.WriteErrorToEventLog(x);
            }
        }

        /// <summary>
        /// Runs synchronously inside a tick, so no other tick starts until the whole exchange ends.
        /// The first request sends no command name and no data. Each later one is "next" and
        /// carries the text of the previous local response. The state ends as Connected only when
        /// the loop finishes normally; an empty reply, a non-200 response or any exception leaves
        /// it as None.
        /// </summary>
        private void Connect()
        {
            try
            {
                if (_debug)
                {
                    WriteDebugLine("Connect(). Enter. State: " + _state);
                }

                if (_state != VpnState.None)
                {
                    return;
                }

                _state = VpnState.Connecting;
                // GetRemoteCommand returns null on error. Deserializing null throws, and the catch
                // below resets the state.
                string data = GetRemoteCommand(null, null);

                if (_debug)
                {
                    WriteDebugLine("Connect(). First data:" + "\r\n" + data);
                }

                ServerCommand serverCommand = JsonConvert.DeserializeObject<ServerCommand>(data);
                IHttpResponse httpResponse = CommandProcessor.ProcessCommand(0, 0, new HttpRequestWrapper(serverCommand.Url, serverCommand.Body));

                if (_debug)
                {
                    WriteDebugLine("Connect(). commandResponse: " + httpResponse);
                }

                bool aborted = false;
                do
                {
                    // If the previous response has no body, postData is null and GetRemoteCommand
                    // sends a GET instead of a POST.
                    data = GetRemoteCommand("next", httpResponse.Body == null ? null : Encoding.UTF8.GetString(httpResponse.Body));

                    if (_debug)
                    {
                        WriteDebugLine("Connect(). Data:" + "\r\n" + data);
                    }

                    if (string.IsNullOrEmpty(data))
                    {
                        aborted = true;
                        break;
                    }

                    serverCommand = JsonConvert.DeserializeObject<ServerCommand>(data);
                    httpResponse = CommandProcessor.ProcessCommand(0, 0, new HttpRequestWrapper(serverCommand.Url, serverCommand.Body));

                    if (_debug)
                    {
                        WriteDebugLine("Connect(). commandResponse: " + httpResponse);
                    }

                    // A missing response or any status other than 200 ends the exchange as
                    // aborted.
                    if (httpResponse == null || httpResponse.StatusCode != 200)
                    {
                        if (_debug)
                        {
                            WriteDebugLine("Connect(). Invalid command response.");
                        }

                        aborted = true;
                        break;
                    }
                } while (string.IsNullOrEmpty(serverCommand.Url) || serverCommand.Url.IndexOf("StartHttpVpn", StringComparison.OrdinalIgnoreCase) <= -1 || httpResponse == null || httpResponse.StatusCode != 200);

                if (!aborted)
                {
                    _state = VpnState.Connected;
                }
                else
                {
                    _state = VpnState.None;
                }

                if (_debug)
                {
                    WriteDebugLine("Connect(). Loop exit. State: " + _state);
                }
            }
            catch (Exception x)
            {
                _state = VpnState.None;
                Helper.WriteErrorToEventLog(x);
            }
        }

        /// <summary>
        /// Builds Basic credentials from _userName and a temporary plain-text copy of the password,
        /// and overwrites that copy in the inner finally. A null command yields "?cmd=" because
        /// null concatenates as empty. Any failure, including network errors and HTTP error
        /// statuses, is logged and returned as null, which Connect treats as the end of the
        /// exchange.
        /// </summary>
        private string GetRemoteCommand(string command, string postData)
        {
            try
            {
                char[] password = ApiHelper.CreateCharArray(_userPwd);
                string basicAuth = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(_userName + ":" + new string(password)));

                try
                {
                    _webClient.Headers[HttpRequestHeader.UserAgent] = _userAgentString;
                    _webClient.Headers[HttpRequestHeader.Authorization] = basicAuth;

                    // Sends a GET when there is nothing to post and a POST with the given text
                    // otherwise. Either way the response body is returned as a string.
                    return string.IsNullOrEmpty(postData)
                        ? _webClient.DownloadString(_commandUrl + "?cmd=" + command)
                        : _webClient.UploadString(_commandUrl + "?cmd=" + command, postData);
                }
                finally
                {
                    if (password != null)
                    {
                        for (int i = 0; i < password.Length; i++)
                        {
                            password[i] = '\0';
                        }
                    }
                }
            }
            catch (Exception x)
            {
                _log.Error("VpnAlwaysOnManager.GetRemoteCommand() Error: " + (x == null ? null : x.ToString()));
                return null;
            }
        }

        /// <summary>
        /// Only called when _debug is set, so _debugFilePath is already assigned. Each line carries
        /// local time, process id and a five-digit thread hash. Write errors are swallowed, so
        /// debug logging never breaks a tick.
        /// </summary>
        private void WriteDebugLine(string message)
        {
            lock (_debugSyncRoot)
            {
                try
                {
                    message = DateTime.Now.ToString("M/d/yyyy HH:mm:ss.fffffff") + @"; " + ProcessId + @" (" + Thread.CurrentThread.GetHashCode().ToString("D5") + @"); " + message + "\r\n";
                    File.AppendAllText(_debugFilePath, message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Clearing _started first stops a running tick's finally block from re-arming the timer.
        /// The VPN state, the credentials and the trusted lists are left as they are, and no
        /// disconnect is made.
        /// </summary>
        public void Stop()
        {
            _started = false;

            if (_backgroundTimer != null)
            {
                _backgroundTimer.Dispose();
            }
        }
    }
}
