/*
 * Runs the HealthCheck command straight through CommandInterpreter, without the HTTP core, and
 * checks the status code and the product name, core version and status that the JSON body reports.
 */
using System.Net;
using BelvoVik.Tac.ClientServices.Core.Commands;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Core.Tests
{
    public class HealthCheckTests
    {
        [Fact]
        public void HealthCheckRunsThroughTheInterpreter()
        {
            var command = CommandInterpreter.SelectCommand("HealthCheck");
            var response = CommandInterpreter.Execute(command, new CommandContext { CommandName = "HealthCheck" });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The body is a JSON string, and each string cast reads one property's value.
            var body = JObject.Parse(response.Body);
            Assert.Equal("TAC Client Services", (string)body["ProductName"]);
            Assert.Equal("1.0.0.0", (string)body["CoreVersion"]);
            Assert.Equal("Running", (string)body["Status"]);
        }
    }
}
