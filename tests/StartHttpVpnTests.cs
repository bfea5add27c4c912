/*
 * Drives the StartHttpVpn command through TestRequest, as the host would, from the approved site's
 * origin. It checks the effects in the per-user RAS phonebook file and in the connection list that
 * TestRequest.RasConnections reads. Connect and disconnect cases compare JSON replies, while
 * refused input is judged by status code alone, since Send asserts 200. Two tests go past the HTTP
 * path: one dials RasManager.Connect directly after a connect has written the phonebook, and one
 * calls the private IsRouteArgumentList by reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BelvoVik.Tac.ClientServices.Core.Commands.Processing;
using BelvoVik.Tac.ClientServices.Core.Commands.RasApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIn.Portal;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Core.Tests
{
    public class StartHttpVpnTests
    {
        private static string Phonebook
        {
            // The per-user phonebook under ApplicationData, where a connect writes its entry.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Network", "Connections", "PBK", "rasphone.pbk"); }
        }

        private static JObject Send(object parameters)
        {
            // Site.WrapParameters packs the serialized parameters into the request body, and the
            // approved-site origin lets the command run; any status but 200 fails the test here.
            var response = new TestRequest("POST", "StartHttpVpn", Site.WrapParameters(JsonConvert.SerializeObject(parameters)), TestRequest.ApprovedSite).Send();

            Assert.Equal(200, response.StatusCode);
            return JObject.Parse(Encoding.UTF8.GetString(response.Body));
        }

        /// <summary>
        /// Each row maps register and suffix to the IpDnsFlags value written: true with a suffix
        /// gives 3, true without gives 1, and false gives 0 even with a suffix.
        /// </summary>
        [Theory]
        [InlineData(true, "corp.test", "3")]
        [InlineData(true, null, "1")]
        [InlineData(false, "corp.test", "0")]
        public void ConnectWritesThePhonebookEntryAndDials(bool register, string suffix, string ipDnsFlags)
        {
            var result = Send(new { Host = "https://gw.example.test/", UrlPath = "vpn/", Token = "tok/", ClientSettingsRegisterConnectionInDns = register, ClientSettingsRegisterConnectionSuffix = suffix });

            Assert.Equal("OK", (string)result["Status"]);
            Assert.Equal(0, (int)result["ErrorCode"]);
            string phonebook = File.ReadAllText(Phonebook);
            Assert.Contains("[TAC Gateway VPN]", phonebook);
            // (?m) anchors ^ and $ at each line, and \r? accepts CRLF endings, so each key is
            // matched as a whole line of the file.
            Assert.Matches(@"(?m)^PhoneNumber=https://gw\.example\.test/vpn/tok\r?$", phonebook);
            Assert.Matches(@"(?m)^IpDnsFlags=" + ipDnsFlags + @"\r?$", phonebook);
            Assert.Contains("TAC Gateway VPN", TestRequest.RasConnections);
        }

        [Fact]
        public void DisconnectHangsTheConnectionUp()
        {
            // Connecting first gives the disconnect a live entry to hang up.
            Send(new { Host = "https://gw.example.test/", Token = "tok" });
            Assert.Contains("TAC Gateway VPN", TestRequest.RasConnections);

            var result = Send(new { Host = "https://gw.example.test/", Token = "tok", CloseVpnConnection = true });

            Assert.Equal("OK", (string)result["Status"]);
            Assert.DoesNotContain("TAC Gateway VPN", TestRequest.RasConnections);
        }

        [Fact]
        public void ConnectWhoseRoutesCannotBeSetFails()
        {
            string json = JsonConvert.SerializeObject(new { Host = "https://gw.example.test/", Token = "tok", ClientRoutes = "10.20.0.0/16", GwIpAddressV4 = "192.0.2.1" });
            var response = new TestRequest("POST", "StartHttpVpn", Site.WrapParameters(json), TestRequest.ApprovedSite).Send();

            // No PPP interface is found here for the routes.
            Assert.Equal(500, response.StatusCode);
            Assert.Contains("State: 302", response.StatusMessage);
        }

        [Fact]
        public void DialOfAnEntryMissingFromThePhonebookReportsTheRasCode()
        {
            // This connect leaves the phonebook holding only the TAC Gateway VPN entry, so the
            // direct dial below names an entry that the file lacks, and no connection may appear
            // for it.
            Send(new { Host = "https://gw.example.test/", Token = "tok" });

            Assert.Equal(623, RasManager.Connect(new CommandMonitor("EngineEventSource"), true, "No such entry", null, null, null));
            Assert.DoesNotContain("No such entry", TestRequest.RasConnections);
        }

        [Fact]
        public void ParametersWithoutHostOrTokenAreRefused()
        {
            // One body lacks Host and the other lacks Token, and each must give 400 on its own.
            foreach (string json in new[] { "{\"Token\":\"tok\"}", "{\"Host\":\"https://gw.example.test/\"}" })
            {
                Assert.Equal(400, new TestRequest("POST", "StartHttpVpn", Site.WrapParameters(json), TestRequest.ApprovedSite).Send().StatusCode);
            }
        }

        [Fact]
        public void RouteArgumentsAreAddressesAndNumbersOnly()
        {
            // The method is private and static, so it is fetched by reflection; if it is renamed,
            // GetMethod returns null and Invoke throws.
            MethodInfo isRouteArgumentList = typeof(StartHttpVpnCommand).GetMethod("IsRouteArgumentList", BindingFlags.NonPublic | BindingFlags.Static);

            Assert.True((bool)isRouteArgumentList.Invoke(null, new object[] { "10.20.0.0 MASK 255.255.0.0 192.168.10.20 METRIC 35" }));
            Assert.False((bool)isRouteArgumentList.Invoke(null, new object[] { "10.20.0.0 MASK 255.255.0.0 & del C:\\x" }));
        }
    }
}
