/*
 * Sends requests through TestRequest (verb, command name, body and an optional Origin) and checks
 * how the core dispatches them. A known command answers its JSON, a verb other than GET or POST
 * gets 405, an unknown command gets 404, an unapproved origin gets 403 and a plain CommandsBatch
 * gets 400. One test calls CommandInterpreter.Execute directly, without HTTP, to reach the 206
 * case. The cores test writes into the shared TestRequest.HostFolder and deletes what it made.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using BelvoVik.Tac.ClientServices.Core.Commands;
using Newtonsoft.Json.Linq;
using StandIn.Portal;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Core.Tests
{
    public class DispatchTests
    {
        [Fact]
        public void HealthCheckOverTheDispatcherAnswersItsJson()
        {
            // No origin is passed, and the body is parsed as plain JSON, so this HealthCheck
            // answer is not wrapped in EncryptedData the way answers to the approved site are.
            var response = new TestRequest("POST", "HealthCheck", null).Send();

            Assert.Equal(200, response.StatusCode);
            var body = JObject.Parse(Encoding.UTF8.GetString(response.Body));
            Assert.Equal("Running", (string)body["Status"]);
            Assert.Equal("1.0.0.0", (string)body["CoreVersion"]);
        }

        [Fact]
        public void VerbsOtherThanGetAndPostAreRefused()
        {
            // The command exists and the body is valid JSON, so the 405 comes from the PUT verb
            // alone.
            Assert.Equal(405, new TestRequest("PUT", "HealthCheck", "{}").Send().StatusCode);
        }

        [Fact]
        public void UnknownCommandIsNotFoundAndItsAnswerIsEncrypted()
        {
            // With the approved site as Origin, the 404 body is an encrypted answer, and
            // Site.DecryptAnswer must decrypt it and match its DataHash before the message can be
            // read.
            var response = new TestRequest("GET", "NoSuchCommand", null, TestRequest.ApprovedSite).Send();

            Assert.Equal(404, response.StatusCode);
            Assert.Contains("Unknown command", Site.DecryptAnswer(Encoding.UTF8.GetString(response.Body)));

            // Without an origin there is no site to encrypt the answer to.
            response = new TestRequest("GET", "NoSuchCommand", null).Send();

            Assert.Equal(500, response.StatusCode);
            // The body may be null here, which is why it falls back to an empty array before
            // decoding.
            Assert.DoesNotContain("Unknown command", Encoding.UTF8.GetString(response.Body ?? new byte[0]));
        }

        [Fact]
        public void CommandCompletedWithErrorsAndNoResultIsPartialContent()
        {
            var command = new PartialCommand();
            // Execute is given a command whose State is CompletedWithErrors and whose Result is
            // null, and it must give 206 and leave the command out of RunningCommands once it
            // returns.
            var response = CommandInterpreter.Execute(command, new CommandContext { CommandName = "Partial" });

            Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
            Assert.DoesNotContain(command, CommandInterpreter.RunningCommands);
        }

        /// <summary>
        /// Run does nothing and every member gives null. Only the fixed CompletedWithErrors state
        /// and the CommandName attribute matter to the test.
        /// </summary>
        [CommandName("Partial")]
        private class PartialCommand : ICommand<ICommandParameters, ICommandResult>
        {
            public CommandState State { get { return CommandState.CompletedWithErrors; } }
            public ICommandParameters Parameters { get { return null; } }
            public ICommandResult Result { get { return null; } }
            public IMonitor Monitor { get { return null; } }
            public ICommandResult CreateResult() { return null; }
            public void ReadParameters(string jsonString) { }
            public void Run(CommandContext context) { }
        }

        [Fact]
        public void OriginThatIsNotAnApprovedSiteIsForbidden()
        {
            // The origin is in no settings entry, so it is refused, and the answer carries no CORS
            // header naming it.
            var response = new TestRequest("POST", "HealthCheck", null, "http://unknown.example:1").Send();

            Assert.Equal(403, response.StatusCode);
            Assert.DoesNotContain(response.Headers, h => h.Name == "Access-Control-Allow-Origin");
        }

        [Fact]
        public void CommandsBatchWithPlainParametersIsRefused()
        {
            // This is the same batch JSON that EncryptionTests sends through Site.WrapParameters,
            // but here it is sent in the clear.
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
                // The whole Cores folder is removed even if the assertion fails, so other tests
                // that use the host folder find no cores.
                Directory.Delete(cores, true);
            }
        }
    }
}
