using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using BelvoVik.Tac.ClientServices.Shared;
using StandIn.Portal;

namespace BelvoVik.Tac.ClientServices.Core.Tests
{
    /// <summary>
    /// A plain request, as the host hands one to the core.
    /// </summary>
    internal class TestRequest : IHttpRequest
    {
        /// <summary>The stand-in site, approved always.</summary>
        public const string ApprovedSite = "http://127.0.0.1:8800";

        /// <summary>A site approved for one day, two days ago.</summary>
        public const string ExpiredSite = "http://127.0.0.1:8801";

        /// <summary>The VPN-always-on feed of the stand-in site.</summary>
        public const string FeedSite = "https://127.0.0.1:8443";

        /// <summary>A site whose certificate the TAC CA did not issue.</summary>
        public const string ForeignSite = "http://127.0.0.1:8802";

        static TestRequest()
        {
            // The core caches the sites of settings.xml once read: write them all before any test reads them.
            File.Delete(Path.Combine(HostFolder, "settings.xml"));
            byte[] siteCertificate = Site.Certificate.RawData;
            Site.Approve(HostFolder, ApprovedSite, 1, DateTime.UtcNow, 0, Site.Guid, siteCertificate);
            Site.Approve(HostFolder, FeedSite, 1, DateTime.UtcNow, 0, Site.Guid, siteCertificate);
            Site.Approve(HostFolder, ExpiredSite, 2, DateTime.UtcNow.AddDays(-2), 0, Site.Guid, siteCertificate);
            Site.Approve(HostFolder, ForeignSite, 1, DateTime.UtcNow, 0, Site.Guid, Properties.Resources.PS_Root_CA_Cert);
        }

        public TestRequest(string method, string commandName, string body, string origin = null)
        {
            Method = method;
            Url = new Uri("http://127.0.0.1:8741/" + commandName);
            RawUrl = Url.PathAndQuery;
            Body = body == null ? null : Encoding.UTF8.GetBytes(body);
            Headers = new List<IHttpHeader>();

            if (origin != null)
            {
                Headers.Add(new HttpHeader("Origin", origin));
            }
        }

        /// <summary>
        /// The folder of the process's main module, where the core keeps settings.xml and Cores/.
        /// </summary>
        public static string HostFolder
        {
            get { return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName); }
        }

        /// <summary>
        /// The connections that the RAS stand-in holds, one line each.
        /// </summary>
        public static string RasConnections
        {
            get
            {
                string path = Path.Combine(Environment.GetEnvironmentVariable("TAC_STUB_STATE"), "ras-connections");
                return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            }
        }

        public bool HasRequestBody { get { return Body != null; } }
        public long ContentLength { get { return Body == null ? 0 : Body.Length; } }
        public byte[] Body { get; private set; }
        public Encoding ContentEncoding { get { return Encoding.UTF8; } }
        public bool IsSecureConnection { get { return false; } }
        public bool IsAuthenticated { get { return false; } }
        public IPEndPoint RemoteEndPoint { get { return new IPEndPoint(IPAddress.Loopback, 50000); } }
        public IPEndPoint LocalEndPoint { get { return new IPEndPoint(IPAddress.Loopback, 8741); } }
        public string Method { get; private set; }
        public Version Version { get { return HttpVersion.Version11; } }
        public string RawUrl { get; private set; }
        public Uri Url { get; private set; }
        public IList<IHttpHeader> Headers { get; private set; }
        public string ConnectionId { get { return "test"; } }
        public string UniqueId { get { return Guid.NewGuid().ToString("N"); } }

        /// <summary>
        /// Sends the request through a core, as the host does.
        /// </summary>
        public IHttpResponse Send()
        {
            return new ClientServicesCore().ProcessRequest(0, 0, this);
        }
    }
}
