using System;
using System.Net;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    /// <summary>
    /// A web client with a timeout, which closes or keeps its connections.
    /// </summary>
    internal class OwnWebClient : WebClient
    {
        private readonly int _timeout;
        private readonly bool _keepAlive;

        /// <summary>
        /// Creates a client whose requests time out after the given milliseconds and close their connection.
        /// </summary>
        public OwnWebClient(int timeout)
            : this(timeout, false)
        {
        }

        /// <summary>
        /// Creates a client whose requests time out after the given milliseconds and keep their
        /// connection for the next request when keepAlive is true.
        /// </summary>
        public OwnWebClient(int timeout, bool keepAlive)
        {
            _timeout = timeout;
            _keepAlive = keepAlive;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = _timeout;

            var httpRequest = request as HttpWebRequest;

            if (httpRequest != null)
            {
                httpRequest.ReadWriteTimeout = _timeout;
                httpRequest.KeepAlive = _keepAlive;
            }

            return request;
        }
    }
}
