using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Core.Tests
{
    public class DispatchTests
    {
        [Fact]
        public void HealthCheckOverTheDispatcherAnswersItsJson()
        {
            var response = new TestRequest("POST", "HealthCheck", null).Send();

            Assert.Equal(200, response.StatusCode);
            var body = JObject.Parse(Encoding.UTF8.GetString(response.Body));
            Assert.Equal("Running", (string)body["Status"]);
            Assert.Equal("1.0.0.0", (string)body["CoreVersion"]);
        }

        [Fact]
        public void VerbsOtherThanGetAndPostAreRefused()
        {
            Assert.Equal(405, new TestRequest("PUT", "HealthCheck", "{}").Send().StatusCode);
        }

        [Fact]
        public void UnknownCommandIsNotFound()
        {
            var response = new TestRequest("GET", "NoSuchCommand", null).Send();

            Assert.Equal(404, response.StatusCode);
            Assert.Contains("Unknown command", Encoding.UTF8.GetString(response.Body));
        }

        [Fact]
        public void OriginThatIsNotAnApprovedSiteIsForbidden()
        {
            var response = new TestRequest("POST", "HealthCheck", null, "http://unknown.example:1").Send();

            Assert.Equal(403, response.StatusCode);
            Assert.DoesNotContain(response.Headers, h => h.Name == "Access-Control-Allow-Origin");
        }

        [Fact]
        public void CommandsBatchWithPlainParametersIsRefused()
        {
            var response = new TestRequest("POST", "CommandsBatch", "{\"CommandContexts\":{\"HealthCheck\":\"\"}}").Send();

            Assert.Equal(400, response.StatusCode);
        }

        [Fact]
        public void AvailableCoresAreTheReadyCoreFolders()
        {
            string cores = Path.Combine(TestRequest.HostFolder, "Cores");
            Directory.CreateDirectory(Path.Combine(cores, "v2-3-4-5"));
            Directory.CreateDirectory(Path.Combine(cores, "v3-0-0-0"));
            File.WriteAllText(Path.Combine(cores, "v2-3-4-5", "ready.dat"), "1");

            try
            {
                Assert.Equal(new[] { "2.3.4.5" }, ClientServicesCore.GetAvailableCores().ToArray());
            }
            finally
            {
                Directory.Delete(cores, true);
            }
        }
    }
}
