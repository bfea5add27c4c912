/*
 * Runs the core behind an HttpListener on the configured listenPrefix until Ctrl+C or the end of
 * standard input. Main starts the core and then the listener, and blocks on a ManualResetEvent
 * that either stop source sets. A background accept loop queues each connection to the thread
 * pool, where Answer wraps it in a ListenerRequest, hands it to the core and copies the core's
 * IHttpResponse back. The request counter is the only state the handling threads share. Shutdown
 * closes the listener before stopping the core, and closing the listener ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using BelvoVik.Tac.ClientServices.Core;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.Host
{
    /// <summary>
    /// The host program: creates the core, serves its loopback prefix and hands each request to the core.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Shared by the accept loop. Interlocked.Increment makes the first request 1, and after
        /// int.MaxValue the count wraps to int.MinValue.
        /// </summary>
        private static int _requestNumber;

        private static int Main()
        {
            string prefix = ConfigurationManager.AppSettings["listenPrefix"];
            IClientServicesCore core = new ClientServicesCore();
            core.Start();

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix + ". Ctrl+C or end of input stops.");

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default termination keeps the process alive, so the shutdown
                // steps after WaitOne still run.
                e.Cancel = true;
                stop.Set();
            };
            StartBackground(() =>
            {
                // Reads input until ReadLine returns null, so closing the input or piping in a
                // finite file stops the host.
                while (Console.In.ReadLine() != null)
                {
                }

                stop.Set();
            });
            StartBackground(() => Serve(listener, core, new Uri(prefix).Port));

            stop.WaitOne();
            Console.WriteLine("Stopping.");
            // Closing the listener first makes the blocked GetContext throw, which ends Serve
            // before the core stops.
            listener.Close();
            core.Stop();
            return 0;
        }

        private static void StartBackground(ThreadStart work)
        {
            // Background threads do not keep the process alive, so returning from Main ends both
            // loops.
            new Thread(work) { IsBackground = true }.Start();
        }

        private static void Serve(HttpListener listener, IClientServicesCore core, int channelId)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;

                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once the listener is closed, and the loop treats any
                    // exception as the end of serving.
                    return;
                }

                int requestNumber = Interlocked.Increment(ref _requestNumber);
                ThreadPool.QueueUserWorkItem(_ => Answer(context, core, channelId, requestNumber));
            }
        }

        private static void Answer(HttpListenerContext context, IClientServicesCore core, int channelId, int requestNumber)
        {
            try
            {
                IHttpResponse response = core.ProcessRequest(channelId, requestNumber, new ListenerRequest(context.Request));
                context.Response.StatusCode = response.StatusCode;
                context.Response.StatusDescription = response.StatusMessage;

                foreach (IHttpHeader header in response.Headers)
                {
                    context.Response.AddHeader(header.Name, header.Value);
                }

                // A null body is sent as an empty one. ContentLength64 has to be set before the
                // first write to the output stream.
                byte[] body = response.Body ?? new byte[0];
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e)
            {
                // The connection may be gone already: then there is nothing to answer.
                Console.Error.WriteLine("Request " + requestNumber + " failed: " + e.Message);
                // Abort drops the connection without a reply, and the return skips Close, which
                // would otherwise try to finish the response.
                context.Response.Abort();
                return;
            }

            context.Response.Close();
        }

        /// <summary>
        /// Gives an HttpListenerRequest the form of the contract's IHttpRequest.
        /// </summary>
        private class ListenerRequest : IHttpRequest
        {
            public ListenerRequest(HttpListenerRequest request)
            {
                // The whole body is read into memory now, so the core sees bytes rather than a
                // stream, and HasRequestBody reflects what actually arrived.
                using (var body = new MemoryStream())
                {
                    request.InputStream.CopyTo(body);
                    Body = body.ToArray();
                }

                Headers = new List<IHttpHeader>();

                foreach (string name in request.Headers.AllKeys)
                {
                    Headers.Add(new HttpHeader(name, request.Headers[name]));
                }

                HasRequestBody = Body.Length > 0;
                ContentLength = Body.Length;
                ContentEncoding = request.ContentEncoding ?? Encoding.UTF8;
                IsSecureConnection = request.IsSecureConnection;
                IsAuthenticated = request.IsAuthenticated;
                RemoteEndPoint = request.RemoteEndPoint;
                LocalEndPoint = request.LocalEndPoint;
                Method = request.HttpMethod;
                Version = request.ProtocolVersion;
                RawUrl = request.RawUrl;
                Url = request.Url;
                ConnectionId = request.RemoteEndPoint.ToString();
                // A fresh id for each request, 32 hex digits with no hyphens. CommandProcessor
                // passes it on as the command's RequestId.
                UniqueId = Guid.NewGuid().ToString("N");
            }

            public bool HasRequestBody { get; private set; }

            public long ContentLength { get; private set; }

            public byte[] Body { get; private set; }

            public Encoding ContentEncoding { get; private set; }

            public bool IsSecureConnection { get; private set; }

            public bool IsAuthenticated { get; private set; }

            public IPEndPoint RemoteEndPoint { get; private set; }

            public IPEndPoint LocalEndPoint { get; private set; }

            public string Method { get; private set; }

            public Version Version { get; private set; }

            public string RawUrl { get; private set; }

            public Uri Url { get; private set; }

            public IList<IHttpHeader> Headers { get; private set; }

            public string ConnectionId { get; private set; }

            public string UniqueId { get; private set; }
        }
    }
}
