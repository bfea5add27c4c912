/*
 * Runs the VPN-always-on loop end to end. RunLoop resets the RAS connection file and the loop's
 * debug log, then writes a temporary App.config with the always-on settings and a DPAPI-protected
 * user, and creates an application domain that uses it. A Feed on the feed site's port answers the
 * loop, either from the start or from a thread that waits for "First data:" in the debug log.
 * Inside the domain, LoopRunner starts a VpnAlwaysOnManager, polls the debug log for "Loop exit"
 * and stops it. Tests then judge the run by the connection file, the feed's request log and the
 * debug log.
 */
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
        /// <summary>
        /// The folder of RAS state files that TestRequest.RasConnections also reads; the
        /// ras-connections and console-locked files live here.
        /// </summary>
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
                // The read opens with ReadWrite and Delete sharing, so it succeeds while the loop
                // holds the file open for writing and does not block a later delete.
                string path = Path.Combine(TestRequest.HostFolder, "VPN-AO.log");
                if (!File.Exists(path))
                {
                    // Before the loop has written anything, the log reads as empty and every
                    // Contains check on it is false.
                    return string.Empty;
                }

                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Host and Token are both present, so these are valid parameters for the feed to hand back
        /// with StartHttpVpn.
        /// </summary>
        private const string StartHttpVpnParameters = "{\"Host\":\"https://gw.example.test/\",\"Token\":\"tok\"}";

        /// <summary>
        /// Runs the VPN-always-on loop for at most the given seconds (or until its Connect() has ended)
        /// while the feed serves, in an application domain whose App.config points the loop at the feed.
        /// The feed serves from the start, or only once the loop's first try has failed. Returns what the
        /// feed answered.
        /// </summary>
        private static string RunLoop(string trustedDns, int seconds, string startHttpVpnParameters = StartHttpVpnParameters, bool feedAfterFirstTry = false)
        {
            // Emptying the connection file and deleting the debug log makes Connected and DebugLog
            // report only this run.
            Directory.CreateDirectory(StubState);
            File.WriteAllText(Path.Combine(StubState, "ras-connections"), string.Empty);
            File.Delete(Path.Combine(TestRequest.HostFolder, "VPN-AO.log"));

            // The credential is protected with LocalMachine scope and no entropy, then
            // Base64-encoded, which lets the loop in the new domain unprotect it; the Feed gets
            // the same "user:secret" and "code1" in plain form.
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

            // A configuration file is fixed per application domain, so the loop gets its own
            // domain; the same base directory lets it load LoopRunner's assembly.
            AppDomain domain = AppDomain.CreateDomain("VpnAlwaysOn", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });

            // The feed is built by a function, so it can start now or later from the thread.
            Func<Feed> serve = () => new Feed(new Uri(TestRequest.FeedSite).Port, "code1", "user:secret", startHttpVpnParameters);
            Feed feed = feedAfterFirstTry ? null : serve();
            // The thread polls every 100 ms for up to seconds * 10 tries, for example 200 tries
            // for 20 seconds, then starts the feed whether or not "First data:" appeared.
            var lateFeed = new Thread(() =>
            {
                for (int i = 0; i < seconds * 10 && !DebugLog.Contains("First data:"); i++)
                {
                    Thread.Sleep(100);
                }

                feed = serve();
            });

            try
            {
                if (feedAfterFirstTry)
                {
                    lateFeed.Start();
                }

                ((LoopRunner)domain.CreateInstanceAndUnwrap(typeof(LoopRunner).Assembly.FullName, typeof(LoopRunner).FullName)).Run(seconds);

                if (feedAfterFirstTry)
                {
                    // Joining the thread makes sure it has assigned feed before feed.Log is read.
                    lateFeed.Join();
                }

                return feed.Log;
            }
            finally
            {
                // feed stays null when a late feed never started.
                if (feed != null)
                {
                    feed.Dispose();
                }

                // Unloading ends whatever the loop left running in the domain, and the temporary
                // config is removed.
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
            /// <summary>
            /// DebugLog reads the same file from inside this domain, so a run ends as soon as the
            /// loop logs its exit, or after seconds * 10 polls of 100 ms; Stop runs either way.
            /// </summary>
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
            // The feed logs each request with its answer: the first request, with an empty cmd,
            // gets HealthCheck, and the next one gets StartHttpVpn.
            Assert.Contains("?cmd= HTTP/1.1 -> 200 {\"Url\":\"/HealthCheck\"", feedLog);
            Assert.Contains("?cmd=next HTTP/1.1 -> 200 {\"Url\":\"/StartHttpVpn\"", feedLog);
            Assert.Contains("Loop exit. State: Connected", debugLog);
        }

        [Fact]
        public void WhenThePortalCannotBeReachedAtFirstTheLoopConnectsLater()
        {
            // The feed starts only after the loop's first try has logged "First data:".
            string feedLog = RunLoop("192.0.2.53", 20, feedAfterFirstTry: true);

            Assert.True(Connected, feedLog + DebugLog);
            Assert.Contains("Loop exit. State: Connected", DebugLog);
        }

        [Fact]
        public void WhenStartHttpVpnIsRefusedTheLoopIsReadyToTryAgain()
        {
            // Without a token the StartHttpVpn parameters are not valid: 400.
            string feedLog = RunLoop("192.0.2.53", 20, "{\"Host\":\"https://gw.example.test/\"}");

            // The loop still received StartHttpVpn, but after the 400 it ends in state None with
            // no connection.
            Assert.Contains("?cmd=next HTTP/1.1 -> 200 {\"Url\":\"/StartHttpVpn\"", feedLog);
            Assert.Contains("Loop exit. State: None", DebugLog);
            Assert.False(Connected);
        }

        [Fact]
        public void WithoutTrustedNetworkSettingsTheLoopDoesNotStart()
        {
            // Without a trusted DNS setting the feed receives no request, so its log stays empty.
            Assert.Equal(string.Empty, RunLoop(string.Empty, 5));
            Assert.False(Connected);
        }

        [Fact]
        public void WithTheConsoleLockedTheLoopDoesNotConnect()
        {
            // The console-locked file in the state folder marks the console as locked, and the
            // finally block removes it so later tests run unlocked.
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
