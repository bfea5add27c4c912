namespace BelvoVik.Tac.ClientServices.Core.Commands
{
    using System;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using Newtonsoft.Json;
    using BelvoVik.Tac.ClientServices.Core.Utils;
    using BelvoVik.Tac.ClientServices.Core.Validation;
    using BelvoVik.Tac.ClientServices.Shared;

    /// <summary>
    /// Implements the <see cref="IHttpResponse"/> interface and provides
    /// command-specific functionality.
    /// </summary>
    internal class CommandResponse : IHttpResponse
    {
        /// <summary>
        /// This salt is used to calculate the response hash. It is passed to the server
        /// which can calculate the server-side hash and compare it with the value passed
        /// by the client. This is meant to ensure that content was not tampered with after
        /// it was generated on the client.
        /// </summary>
        private const string RandomSalt = "REPLACE_WITH_RESPONSE_HASH_SALT";

        /// <summary>
        /// Gets or sets the http response status code.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Gets or sets the http response status description.
        /// </summary>
        public string StatusDescription { get; set; }

        /// <summary>
        /// Gets or sets the HTTP response body containing JSON text that describes
        /// the results of the command execution.
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// Writes the response to the underlying HTTP response object.
        /// </summary>
        /// <param name="httpResponse">The HTTP response to write to.</param>
        /// <param name="encryptResponseBody">
        /// Boolean value indicating whether the response body should be encrypted using the
        /// CommandEncryptionHelper class. When this parameter is set to true, the resulting
        /// response will have an encrypted body and a SHA-256 integrity hash.
        /// </param>
        /// <param name="origin">
        /// If encryptResponseBody is set to true, the response will be encrypted using the site-specific
        /// information for the site speicified by the origin parameter.
        /// </param>
        public void WriteTo(HttpResponse httpResponse, bool encryptResponseBody, string origin)
        {
            httpResponse.StatusCode = (int)this.StatusCode;

            if (this.StatusDescription != null)
            {
                httpResponse.StatusMessage = this.StatusDescription.Replace("\r\n", "<br />").Replace("\n", "<br />");
            }

            if (!string.IsNullOrEmpty(this.Body))
            {
                httpResponse.ContentEncoding = System.Text.Encoding.UTF8;
                httpResponse.Headers.Add(new HttpHeader("Content-Type", "application/json"));

                if (encryptResponseBody)
                {
                    // Sanitize input of the host name. Without an origin no site matches and the response is refused.
                    string originHost = origin ?? string.Empty;

                    if (!originHost.EndsWith("/"))
                    {
                        originHost += "/";
                    }

                    SiteEntry siteEntry = null;
                    var siteEntries = SiteDataManager.LoadSites();

                    // Resolve the origin entry from the list of all sites for
                    // which this machine has site information.
                    foreach (var entry in siteEntries)
                    {
                        if (StringComparer.OrdinalIgnoreCase.Equals(entry.Address, originHost))
                        {
                            siteEntry = entry;
                            break;
                        }
                    }

                    if (siteEntry != null && !string.IsNullOrEmpty(siteEntry.Certificate))
                    {
                        string hash;

                        // Attempt SHA-256 hash generation of the response body with the random salt appended.
                        using (SHA256 sha256 = new OwnSha256CryptoServiceProvider())
                        {
                            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(this.Body + CommandResponse.RandomSalt));
                            var stringBuilder = new StringBuilder(64);

                            for (int i = 0; i < bytes.Length; ++i)
                            {
                                // Accumulate the SHA-256 sum by converting every byte into a hex value.
                                stringBuilder.Append(bytes[i].ToString("X2"));
                            }

                            hash = stringBuilder.ToString();
                        }

                        // Build the response hash wrapper JSON structure by encrypting the response body.
                        var bodyBytes = System.Text.Encoding.ASCII.GetBytes("{\"EncryptedData\":" + "\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(CommandEncryptionHelper.Encrypt(this.Body, siteEntry)))
                                                                          + "\", \"DataHash\":\"" + hash + "\"}");
                        httpResponse.Body = bodyBytes;
                        httpResponse.ContentLength = bodyBytes.Length;
                    }
                    else
                    {
                        throw new System.InvalidOperationException("Unable to encrypt command response.");
                    }
                }
                else
                {
                    httpResponse.Body = Encoding.UTF8.GetBytes(this.Body);
                    httpResponse.ContentLength = httpResponse.Body.Length;
                }
            }
        }

        /// <summary>
        /// Builds a command response instance that represents a 200 OK response
        /// with no body.
        /// </summary>
        /// <returns>A new command response instance.</returns>
        public static CommandResponse Ok()
        {
            // Build and return the Http response object.
            return new CommandResponse
            {
                StatusCode = HttpStatusCode.OK,
                StatusDescription = "OK",
                Body = string.Empty
            };
        }

        /// <summary>
        /// Builds a command response instance that represents a 200 OK response
        /// with the specified <paramref name="message"/> in its body.
        /// </summary>
        /// <param name="message">The response body payload.</param>
        /// <returns>A new command response instance.</returns>
        public static CommandResponse Ok(string message)
        {
            // Build and return the Http response object.
            return new CommandResponse
            {
                StatusCode = HttpStatusCode.OK,
                StatusDescription = "OK",
                Body = message
            };
        }

        /// <summary>
        /// Builds a command response instance that represents a 403 Forbidden response
        /// with no body.
        /// </summary>
        /// <returns>A new command response instance.</returns>
        public static CommandResponse Forbidden()
        {
            // Build and return the Http response object.
            return new CommandResponse
            {
                StatusCode = HttpStatusCode.Forbidden,
                StatusDescription = "Forbidden",
                Body = string.Empty
            };
        }

        /// <summary>
        /// Builds a command response instance that represents a 500 Internal Server Error response
        /// with no body.
        /// </summary>
        /// <returns>A new command response instance.</returns>
        public static CommandResponse InternalServerError()
        {
            // Build and return the Http response object.
            return new CommandResponse
            {
                StatusCode = HttpStatusCode.InternalServerError,
                StatusDescription = "Internal server error",
                Body = string.Empty
            };
        }

        /// <summary>
        /// Builds a command response instance that represents a 404 Not Found response
        /// with no body.
        /// </summary>
        /// <returns>A new command response instance.</returns>
        public static CommandResponse NotFound()
        {
            // Build and return the Http response object.
            return new CommandResponse
            {
                StatusCode = HttpStatusCode.NotFound,
                StatusDescription = "Not Found",
                Body = JsonConvert.SerializeObject(new { Message = "Unknown command" })
            };
        }

        /// <summary>
        /// Builds a command response instance that represents a 400 Bad Request response
        /// with no body.
        /// </summary>
        /// <returns>A new command response instance.</returns>
        public static CommandResponse BadRequest()
        {
            // Build and return the Http response object.
            return new CommandResponse
            {
                StatusCode = HttpStatusCode.BadRequest,
                StatusDescription = "Bad request",
            };
        }

        /// <summary>
        /// Builds a command response instance that represents a 400 Bad Request response
        /// with the specified message.
        /// </summary>
        /// <returns>A new command response instance.</returns>
        public static CommandResponse BadRequest(string message)
        {
            // Build and return the Http response object.
            return new CommandResponse
            {
                StatusCode = HttpStatusCode.BadRequest,
                StatusDescription = message,
            };
        }
    }
}
