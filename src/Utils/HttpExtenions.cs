using System;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    /// <summary>
    /// Http extensions.
    /// </summary>
    static class HttpExtenions
    {
        /// <summary>
        /// Add header to the response.
        /// </summary>
        /// <param name="response">Http response</param>
        /// <param name="headerName">Header name</param>
        /// <param name="headerValue">Header value</param>
        public static void AddHeader(this HttpResponse response, string headerName, string headerValue)
        {
            response.Headers.Add(new HttpHeader(headerName, headerValue));
        }

        /// <summary>
        /// Get header value.
        /// </summary>
        /// <param name="request">Http request.</param>
        /// <param name="headerName">Header name.</param>
        /// <returns>Header value.</returns>
        public static string GetHeaderValue(this IHttpRequest request, string headerName)
        {
            if (request.Headers == null) return null;

            for (int i = 0; i < request.Headers.Count; i++) if (StringComparer.OrdinalIgnoreCase.Equals(request.Headers[i].Name, headerName)) return request.Headers[i].Value;

            return null;
        }
    }
}
