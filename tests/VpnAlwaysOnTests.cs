using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BelvoVik.Tac.ClientServices.Core.VpnAlwaysOn;
using StandIn.Portal;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Core.Tests
{
    public class VpnAlwaysOnTests
    {
        private static string StubState
        {
            get { return Environment.GetEnvironmentVariable("TAC_STUB_STATE"); }
        }

        private static bool Connected
        {
            get { return TestRequest.RasConnections.Contains("TAC Gateway VPN"); }
        }

        /// <summary>
        /// The loop's debug file, read while the loop may still append to it.
        /// </summary>
        private static string DebugLog
        {
            get
            {
                string path = Path.Combine(TestRequest.HostFolder, "VPN-AO.log");
                if (!File.Exists(path))
                {
                    return string.Empty;
                }

                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Runs the VPN-always-on loop for at most the given seconds (or until its Connect() has ended)
        /// while the feed serves, in an application domain whose App.config points the loop at the feed.
        /// Returns what the feed answered.
        /// </summary>
        private static string RunLoop(string trustedDns, int seconds)
        {
            Directory.CreateDirectory(StubState);
            File.WriteAllText(Path.Combine(StubState, "ras-connections"), string.Empty);
            File.Delete(Path.Combine(TestRequest.HostFolder, "VPN-AO.log"));

            string user = Convert.ToBase64String(ProtectedData.Protect(Encoding.ASCII.GetBytes("user:secret"), new byte[0], DataProtectionScope.LocalMachine));
            string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(config, "<configuration><appSettings>" +
                "<add key=\"vpnAlwaysOnEnable\" value=\"true\" />" +
                "<add key=\"vpnAlwaysOnRemoteHost\" value=\"" + new Uri(TestRequest.FeedSite).Authority + "\" />" +
                "<add key=\"vpnAlwaysOnTrustedDns\" value=\"" + trustedDns + "\" />" +
                "<add key=\"vpnAlwaysOnDebug\" value=\"true\" />" +
                "<add key=\"vpnAlwaysOnAccessCode\" value=\"code1\" />" +
                "<add key=\"vpnAlwaysOnUser\" value=\"" + user + "\" />" +
                "</appSettings></configuration>");

            AppDomain domain = AppDomain.CreateDomain("VpnAlwaysOn", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });

            try
            {
                using (var feed = new Feed(new Uri(TestRequest.FeedSite).Port, "code1", "user:secret", "{\"Host\":\"https://gw.example.test/\",\"Token\":\"tok\"}"))
                {
                    ((LoopRunner)domain.CreateInstanceAndUnwrap(typeof(LoopRunner).Assembly.FullName, typeof(LoopRunner).FullName)).Run(seconds);
                    return feed.Log;
                }
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        /// <summary>
        /// Starts and stops the manager that ClientServicesCore.Start starts (the core's Stop would also
        /// shut the command interpreter down for good).
        /// </summary>
        public class LoopRunner : MarshalByRefObject
        {
            public void Run(int seconds)
            {
                var manager = new VpnAlwaysOnManager();
                manager.Start();

                for (int i = 0; i < seconds * 10 && !DebugLog.Contains("Loop exit"); i++)
                {
                    Thread.Sleep(100);
                }

                manager.Stop();
            }
        }

        [Fact]
        public void OffTheTrustedNetworkTheLoopConnectsThroughTheFeed()
        {
            string feedLog = RunLoop("192.0.2.53", 20);

            string debugLog = DebugLog;
            Assert.True(Connected, feedLog + debugLog);
            Assert.Contains("?cmd= HTTP/1.1 -> 200 {\"Url\":\"/HealthCheck\"", feedLog);
            Assert.Contains("?cmd=next HTTP/1.1 -> 200 {\"Url\":\"/StartHttpVpn\"", feedLog);
            Assert.Contains("Loop exit. State: Connected", debugLog);
        }

        [Fact]
        public void WithoutTrustedNetworkSettingsTheLoopDoesNotStart()
        {
            Assert.Equal(string.Empty, RunLoop(string.Empty, 5));
            Assert.False(Connected);
        }

        [Fact]
        public void WithTheConsoleLockedTheLoopDoesNotConnect()
        {
            string locked = Path.Combine(StubState, "console-locked");
            Directory.CreateDirectory(StubState);
            File.WriteAllText(locked, string.Empty);

            try
            {
                Assert.Equal(string.Empty, RunLoop("192.0.2.53", 5));
                Assert.False(Connected);
            }
            finally
            {
                File.Delete(locked);
            }
        }
    }
}
