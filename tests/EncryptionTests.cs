/*
 * Sends command parameters the way a site does and checks the core's answers to them.
 * Site.WrapParameters encrypts the JSON under the site's Guid and adds its DataHash.
 * Site.DecryptAnswer decrypts the answer with the site certificate's key and checks its hash.
 * Parameters wrapped under a foreign Guid, an expired approval and a certificate not issued by the
 * TAC CA are all shown to be refused or blocked.
 */
using System.Net;
using System.Security;
using System.Text;
using BelvoVik.Tac.ClientServices.Core.Validation;
using Newtonsoft.Json.Linq;
using StandIn.Portal;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Core.Tests
{
    public class EncryptionTests
    {
        /// <summary>
        /// The key of each CommandContexts entry names a command, and the same key names that
        /// command's result under ResultSet.
        /// </summary>
        private const string BatchOfHealthCheck = "{\"CommandContexts\":{\"HealthCheck\":\"\"}}";

        [Fact]
        public void EncryptedCommandsBatchAnswersTheEncryptedResultSet()
        {
            var response = new TestRequest("POST", "CommandsBatch", Site.WrapParameters(BatchOfHealthCheck), TestRequest.ApprovedSite).Send();

            Assert.Equal(200, response.StatusCode);
            Assert.Contains(response.Headers, h => h.Name == "Access-Control-Allow-Origin" && h.Value == TestRequest.ApprovedSite);
            var result = JObject.Parse(Site.DecryptAnswer(Encoding.UTF8.GetString(response.Body)));
            Assert.Equal("Running", (string)result["ResultSet"]["HealthCheck"]["Status"]);
        }

        [Fact]
        public void ChildThatCannotBeBuiltMakesTheBatchCompleteWithErrors()
        {
            // One child can be built and one cannot. The batch still returns the HealthCheck
            // result, but the status drops to 206, and Message names the failed child on a line
            // that ends with a newline.
            string json = "{\"CommandContexts\":{\"HealthCheck\":\"\",\"NoSuchCommand\":\"\"}}";
            var response = new TestRequest("POST", "CommandsBatch", Site.WrapParameters(json), TestRequest.ApprovedSite).Send();

            Assert.Equal(206, response.StatusCode);
            var result = JObject.Parse(Site.DecryptAnswer(Encoding.UTF8.GetString(response.Body)));
            Assert.Equal("Unable to build child command: NoSuchCommand\n", (string)result["Message"]);
            Assert.NotNull(result["ResultSet"]["HealthCheck"]);
        }

        [Fact]
        public void ParametersEncryptedForAnotherSiteAreRefused()
        {
            // The JSON is the same, but the session key is wrapped under the SHA-256 of a Guid
            // that is not the approved site's.
            string parameters = Site.WrapParameters(BatchOfHealthCheck, "0123456789ABCDEF0123456789ABCDEF");

            Assert.Equal(400, new TestRequest("POST", "CommandsBatch", parameters, TestRequest.ApprovedSite).Send().StatusCode);
        }

        [Fact]
        public void ExpiredApprovalIsRefused()
        {
            // The refusal is checked both over HTTP and by calling Decrypt directly with the
            // expired SiteEntry. Decrypt throws SecurityException even though the data is wrapped
            // under the right Guid.
            Assert.Equal(403, new TestRequest("POST", "HealthCheck", null, TestRequest.ExpiredSite).Send().StatusCode);

            SiteEntry expired = SiteDataManager.GetSiteEntryByAddress(TestRequest.ExpiredSite);
            Assert.Throws<SecurityException>(() => CommandEncryptionHelper.Decrypt(Site.Encrypt(BatchOfHealthCheck, Site.Guid), expired));
        }

        [Fact]
        public void CertificateNotIssuedByTheTacCaIsLoadedAsBlocked()
        {
            // The answer to this request is not checked. The request is sent before the foreign
            // site's entry is read.
            new TestRequest("GET", "HealthCheck", null).Send();
            SiteEntry foreign = SiteDataManager.GetSiteEntryByAddress(TestRequest.ForeignSite);

            Assert.Equal(SiteApproveState.Blocked, foreign.ApproveState);
            Assert.True(foreign.IsInvalidCert);
        }
    }
}
