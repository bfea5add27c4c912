using System;
using System.Collections.Generic;

namespace BelvoVik.Tac.ClientServices.Shared
{
    /// <summary>
    /// The HTTP response that the core gives back to the host.
    /// </summary>
    public interface IHttpResponse
    {
        bool Abort { get; }

        Version Version { get; }

        int StatusCode { get; }

        string StatusMessage { get; }

        IList<IHttpHeader> Headers { get; }

        bool KeepAlive { get; }

        byte[] Body { get; }

        long ContentLength { get; }

        bool HasMoreBodyData { get; }

        bool IsChunkedResponse { get; }
    }
}
