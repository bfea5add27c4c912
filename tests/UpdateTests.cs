/*
 * Checks the UpdateCore and UpdateHostCore commands against zips and DLLs that Updates.Make writes
 * once into a temp folder, which Gateway.Serve serves under the approved site's address. The
 * Update helper sends a command and collects the event-log files written during it, so tests can
 * assert both the status and the reason logged. Separate tests cover SourceUrl validation, which
 * needs no server, and AuthentiCodeHelper's verdict on each DLL. No update attempt may leave a
 * Cores/v2-0-0-0 folder behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using BelvoVik.Tac.ClientServices.Common.Core.Native;
using StandIn.Portal;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Core.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// A fresh GUID per run keeps files from any earlier run out of this folder.
        /// </summary>
        private static readonly string UpdatesFolder = Path.Combine(Path.GetTempPath(), "tac-updates-" + Guid.NewGuid().ToString("N"));

        static UpdateTests()
        {
            // Built once per class, before any test uses the zip and DLL names.
            Updates.Make(UpdatesFolder);
        }

        /// <summary>
        /// Sends the command with the SourceUrl from the approved site, while the portal stand-in serves the
        /// update zips, and returns the status and the log entries written meanwhile.
        /// </summary>
        private static Tuple<int, string> Update(string command, string sourceUrl)
        {
            // MONO_EVENTLOG_TYPE is read as "local:" followed by the log root, and Application log
            // entries are files in its Application subfolder; counting them first marks where this
            // call's entries begin.
            string logFolder = Path.Combine(Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length), "Application");
            int before = Directory.Exists(logFolder) ? Directory.GetFiles(logFolder).Length : 0;

            // The gateway serves UpdatesFolder only inside this using, so the request and the log
            // read both happen before it closes.
            using (Gateway.Serve(TestRequest.ApprovedSite + "/", UpdatesFolder))
            {
                int status = new TestRequest("POST", command, "{\"SourceUrl\":\"" + sourceUrl + "\"}", TestRequest.ApprovedSite).Send().StatusCode;
                // Entry files are named by integers and sorted as numbers, so 10 follows 9 where a
                // string sort would put it before 2; skipping the earlier count leaves only this
                // request's entries.
                string log = string.Concat(Directory.GetFiles(logFolder)
                    .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                    .Skip(before)
                    .Select(File.ReadAllText));
                return Tuple.Create(status, log);
            }
        }

        [Fact]
        public void SourceUrlMustBeAnHttpZipOfTheCallingSite()
        {
            // Each URL differs from ApprovedSite + "/TAC-CS-2.0.0.0.zip" in one part: scheme, file
            // name, extension, or port (9999 against the origin's 8800).
            string[] refused =
            {
                "ftp://127.0.0.1:8800/TAC-CS-2.0.0.0.zip",
                TestRequest.ApprovedSite + "/update-2.0.0.0.zip",
                TestRequest.ApprovedSite + "/TAC-CS-2.0.0.0.exe",
                "http://127.0.0.1:9999/TAC-CS-2.0.0.0.zip"
            };

            foreach (string command in new[] { "UpdateCore", "UpdateHostCore" })
            {
                foreach (string sourceUrl in refused)
                {
                    Assert.Equal(400, new TestRequest("POST", command, "{\"SourceUrl\":\"" + sourceUrl + "\"}", TestRequest.ApprovedSite).Send().StatusCode);
                }
            }
        }

        [Fact]
        public void OnlyASignedAssemblyUnderTheTrustedRootIsTrusted()
        {
            // altered.dll comes last, so LastReturnCode afterwards holds its result, the
            // bad-digest code; reordering this array would change that value.
            foreach (string file in new[] { "signed.dll", "unsigned.dll", "altered.dll" })
            {
                string path = Path.Combine(UpdatesFolder, file);

                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // IsTrusted takes both the path and the open file's handle, and the stream
                    // stays open for the whole call.
                    Assert.Equal(file == "signed.dll", AuthentiCodeHelper.IsTrusted(path, stream.SafeFileHandle.DangerousGetHandle()));
                }
            }

            Assert.Equal(unchecked((int)WinTrust.WinVerifyTrustResult.TRUST_E_BAD_DIGEST), AuthentiCodeHelper.LastReturnCode());
        }

        [Theory]
        [InlineData("UpdateCore")]
        [InlineData("UpdateHostCore")]
        public void UpdatesStopAtTheHostExecutablesCertificateHere(string command)
        {
            // The signed zip passes its own checks and stops only at reading the host executable's
            // certificate, giving 500; the other two stop earlier at their own certificate, and
            // only their log text is asserted.
            var signed = Update(command, TestRequest.ApprovedSite + "/" + Updates.SignedZip);
            Assert.Equal(500, signed.Item1);
            Assert.Contains("Unable to load certificate from EXE file.", signed.Item2);

            var altered = Update(command, TestRequest.ApprovedSite + "/" + Updates.AlteredZip);
            Assert.Contains("Unable to verify certificate in file.", altered.Item2);

            var unsigned = Update(command, TestRequest.ApprovedSite + "/" + Updates.UnsignedZip);
            Assert.Contains("Unable to load certificate from file.", unsigned.Item2);

            // None of the three attempts may leave an installed folder for version 2.0.0.0.
            Assert.False(Directory.Exists(Path.Combine(TestRequest.HostFolder, "Cores", "v2-0-0-0")));

            // The downloads left SSL 3.0 off.
            Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));
        }
    }
}
