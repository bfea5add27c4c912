/*
 * Exposes, read-only, what the host received for one HTTP request: the body bytes with their
 * length and encoding, security and authentication flags, both endpoints, the method, the version,
 * the raw and parsed URL, the headers and the identifiers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace BelvoVik.Tac.ClientServices.Shared
{
    /// <summary>
    /// An HTTP request that the host hands to the core.
    /// </summary>
    public interface IHttpRequest
    {
        bool HasRequestBody { get; }

        long ContentLength { get; }

        byte[] Body { get; }

        Encoding ContentEncoding { get; }

        bool IsSecureConnection { get; }

        bool IsAuthenticated { get; }

        IPEndPoint RemoteEndPoint { get; }

        IPEndPoint LocalEndPoint { get; }

        string Method { get; }

        Version Version { get; }

        string RawUrl { get; }

        Uri Url { get; }

        IList<IHttpHeader> Headers { get; }

        string ConnectionId { get; }

        string UniqueId { get; }
    }
}
