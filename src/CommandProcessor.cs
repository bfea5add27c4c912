/*
 * Turns one request into an HttpResponse. Only GET and POST pass, and a non-empty Origin header
 * must name a valid site entry. The body is decoded as the command's JSON parameters, and the last
 * segment of the URL path picks the command from CommandInterpreter. The command is built and
 * executed with a CommandContext, and its CommandResponse writes status, headers and body,
 * encrypted when the interpreter says so for that command. Each rejection becomes an error
 * response, and any exception that escapes these steps becomes a 500.
 */
using System;
using System.Net;
using System.Text;
using BelvoVik.Tac.ClientServices.Core.Commands;
using BelvoVik.Tac.ClientServices.Core.Commands.Resources.LogMessage;
using BelvoVik.Tac.ClientServices.Core.Utils;
using BelvoVik.Tac.ClientServices.Core.Validation;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.Core
{
    /// <summary>
    /// Dispatches an HTTP request to the command its URL names and builds the HTTP response.
    /// </summary>
    internal static class CommandProcessor
    {
        /// <summary>
        /// One monitor, shared by every request thread.
        /// </summary>
        private static readonly CommandMonitor Monitor = new CommandMonitor("EngineEventSource");

        /// <summary>
        /// Processes one request.
        /// </summary>
        /// <param name="channelId">What the host tells of the channel the request came on (logged only).</param>
        /// <param name="requestNumber">What the host tells of the request's place on that channel (logged only).</param>
        /// <param name="request">The request.</param>
        /// <returns>The response.</returns>
        public static Shared.IHttpResponse ProcessCommand(int channelId, int requestNumber, IHttpRequest request)
        {
            var response = new HttpResponse();

            try
            {
                Monitor.Debug(Dispatching.BeginRequestProcessing);
                Monitor.Debug(Dispatching.RequestReceived, request.RemoteEndPoint + " (" + channelId + ", " + requestNumber + ") " + request.Method + " " + request.RawUrl);

                // The comparison ignores case, so "post" passes. Any other verb gets a 405 with no
                // encryption and no CORS header.
                if (!StringComparer.OrdinalIgnoreCase.Equals(request.Method, "GET") &&
                    !StringComparer.OrdinalIgnoreCase.Equals(request.Method, "POST"))
                {
                    Monitor.Warning(Dispatching.VerbNotAllowed, request.Method);
                    new CommandResponse { StatusCode = HttpStatusCode.MethodNotAllowed, StatusDescription = "Method not allowed" }.WriteTo(response, false, null);
                    return response;
                }

                string origin = request.GetHeaderValue("Origin");

                // A request without an Origin skips the site check and gets no
                // Access-Control-Allow-Origin header.
                if (!string.IsNullOrEmpty(origin))
                {
                    SiteEntry site = SiteDataManager.GetSiteEntryByAddress(origin);

                    if (site == null || !site.IsValidEntry())
                    {
                        Monitor.Warning(Dispatching.CorsViolation + " Origin: \"" + origin + "\".");
                        CommandResponse.Forbidden().WriteTo(response, false, null);
                        return response;
                    }

                    // Echoes the exact origin string that was sent, not a wildcard.
                    response.AddHeader("Access-Control-Allow-Origin", origin);
                }

                string parametersJson;

                try
                {
                    // An empty or missing body gives null parameters, and a body with no declared
                    // encoding is read as UTF-8.
                    parametersJson = request.Body == null || request.Body.Length == 0
                        ? null
                        : (request.ContentEncoding ?? Encoding.UTF8).GetString(request.Body);
                }
                catch (Exception exception)
                {
                    Monitor.Warning(Dispatching.BodyExtractionFailed + " " + exception.Message);
                    CommandResponse.BadRequest().WriteTo(response, false, null);
                    return response;
                }

                string commandName = GetCommandName(request);
                // Decided before the lookup, so even the 404 for an unknown name uses this
                // command's encryption setting and the origin.
                bool encryptResponse = CommandInterpreter.ShouldEncryptCommandResponse(commandName);

                if (!CommandInterpreter.Commands.ContainsKey(commandName))
                {
                    Monitor.Warning(Dispatching.UnknownCommand, commandName);
                    CommandResponse.NotFound().WriteTo(response, encryptResponse, origin);
                    return response;
                }

                var context = new CommandContext
                {
                    CommandName = commandName,
                    ParametersJson = parametersJson,
                    RequestId = request.UniqueId,
                    SiteHost = origin
                };

                Monitor.Debug(Dispatching.BeginCommandExecution, commandName, parametersJson);
                var command = CommandInterpreter.BuildCommand(context);

                // When BuildCommand returns null, the request is answered with 400.
                if (command == null)
                {
                    CommandResponse.BadRequest().WriteTo(response, encryptResponse, origin);
                    return response;
                }

                CommandResponse commandResponse = CommandInterpreter.Execute(command, context);

                if (commandResponse == null)
                {
                    Monitor.Error(Dispatching.NoCommandResponse);
                    // This path and the exception path answer unencrypted and without the origin,
                    // whatever the command asked for.
                    CommandResponse.InternalServerError().WriteTo(response, false, null);
                    return response;
                }

                Monitor.Debug(Dispatching.CommandRanToCompletion, commandName, (int)commandResponse.StatusCode, commandResponse.StatusDescription);
                commandResponse.WriteTo(response, encryptResponse, origin);
                return response;
            }
            catch (Exception exception)
            {
                Monitor.Error(Dispatching.RequestProcessingFailed, exception);
                // A fresh response drops anything already added, such as the CORS header, before
                // the 500 is written.
                response = new HttpResponse();
                CommandResponse.InternalServerError().WriteTo(response, false, null);
                return response;
            }
        }

        /// <summary>
        /// Returns the last segment of the request URL's path.
        /// </summary>
        private static string GetCommandName(IHttpRequest request)
        {
            string path = request.Url.IsAbsoluteUri ? request.Url.AbsolutePath : request.Url.OriginalString;
            int query = path.IndexOf('?');

            if (query > -1)
            {
                path = path.Substring(0, query);
            }

            path = path.TrimEnd('/');
            // A path made only of slashes trims to empty. LastIndexOf then gives -1, and the name
            // is the empty string, which still goes to the command lookup.
            return path.Substring(path.LastIndexOf('/') + 1);
        }
    }
}
