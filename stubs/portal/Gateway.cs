// Portal and gateway stand-in: serves, on the site's loopback address, what the core fetches from a
// site: the tunnel gateway's GetServerIp answer (and, see Program.cs, the files of its folder).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn.Portal
{
    public static class Gateway
    {
        /// <summary>The gateway addresses that GetServerIp answers.</summary>
        public const string GatewayIpV4 = "127.0.0.1";
        public const string GatewayIpV6 = "::1";

        /// <summary>
        /// Serves the prefix until the listener is closed. A POST with genTacCsCmd=1 is a gateway command;
        /// a GET is answered from the files folder (may be null).
        /// </summary>
        public static HttpListener Serve(string prefix, string filesFolder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Answer(listener.GetContext(), filesFolder);
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Portal stand-in: " + e.Message);
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string filesFolder)
        {
            byte[] answer = null;
            HttpListenerRequest request = context.Request;

            if (request.HttpMethod == "POST" && request.QueryString["genTacCsCmd"] == "1")
            {
                string body = new StreamReader(request.InputStream).ReadToEnd();
                string command = Site.DecryptXml(Encoding.UTF8.GetString(Convert.FromBase64String((string)JObject.Parse(body)["EncryptedData"])));

                if ((string)JObject.Parse(command)["Command"] == "GetServerIp")
                {
                    string ips = JsonConvert.SerializeObject(new { GwIpAddressV4 = GatewayIpV4, GwIpAddressV6 = GatewayIpV6 });
                    answer = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(new { EncryptedData = Site.Encrypt(ips, Site.Guid) }));
                }
            }
            else if (request.HttpMethod == "GET" && filesFolder != null)
            {
                string file = Path.Combine(filesFolder, Path.GetFileName(request.Url.AbsolutePath));
                answer = File.Exists(file) ? File.ReadAllBytes(file) : null;
            }

            Console.WriteLine("Portal stand-in: " + request.HttpMethod + " " + request.RawUrl + " -> " + (answer == null ? 404 : 200));
            context.Response.StatusCode = answer == null ? 404 : 200;

            if (answer != null)
            {
                context.Response.ContentLength64 = answer.Length;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
            }

            context.Response.Close();
        }
    }
}
