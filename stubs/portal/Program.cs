// Portal stand-in: the command line of the stand-in site (see Site.cs).
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace StandIn.Portal
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string address = ConfigurationManager.AppSettings["siteAddress"].TrimEnd('/');

            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "approve":
                    // approve <host folder> [site address]: the site approved always.
                    address = args.Length > 2 ? args[2].TrimEnd('/') : address;
                    Site.Approve(args[1], address, 1, DateTime.UtcNow, 0, Site.Guid, Site.Certificate.RawData);
                    Console.WriteLine("Approved " + address + " in " + Path.Combine(args[1], "settings.xml"));
                    return 0;

                case "protect":
                    // protect <user:password>: the vpnAlwaysOnUser value (ProtectedData, local machine scope).
                    Console.WriteLine(Convert.ToBase64String(ProtectedData.Protect(Encoding.ASCII.GetBytes(args[1]), new byte[0], DataProtectionScope.LocalMachine)));
                    return 0;

                case "feed":
                    // feed <port> <access code> <user:password> <StartHttpVpn parameters JSON>: until end of input.
                    using (new Feed(int.Parse(args[1]), args[2], args[3], args[4]))
                    {
                        Console.WriteLine("Feed on https://127.0.0.1:" + args[1] + "/tgwvpnao/" + args[2] + "/. End of input stops.");
                        while (Console.In.ReadLine() != null)
                        {
                        }
                    }

                    return 0;

                case "send":
                    // send <host URL> <command> <parameters JSON> [plain]
                    return Send(args[1], args[2], args[3], address, args.Length > 4 && args[4] == "plain");

                case "updates":
                    // updates <folder>: the signed, the unsigned and the altered update zips.
                    Updates.Make(args[1]);
                    Console.WriteLine("Wrote " + Updates.SignedZip + ", " + Updates.UnsignedZip + " and " + Updates.AlteredZip + " into " + args[1]);
                    return 0;

                case "serve":
                    // serve [files folder]: the gateway and the files, until end of input.
                    using (Gateway.Serve(address + "/", args.Length > 1 ? args[1] : null))
                    {
                        Console.WriteLine("Serving " + address + "/. End of input stops.");
                        while (Console.In.ReadLine() != null)
                        {
                        }
                    }

                    return 0;

                default:
                    Console.Error.WriteLine("usage: Portal.exe approve <host folder> [site address] | protect <user:password> | feed <port> <access code> <user:password> <StartHttpVpn JSON> | send <host URL> <command> <parameters JSON> [plain] | updates <folder> | serve [files folder]");
                    return 2;
            }
        }

        private static int Send(string hostUrl, string command, string json, string origin, bool plain)
        {
            var request = (HttpWebRequest)WebRequest.Create(hostUrl.TrimEnd('/') + "/" + command);
            request.Method = "POST";
            request.Headers["Origin"] = origin;
            request.ContentType = "application/json";
            byte[] body = Encoding.UTF8.GetBytes(plain ? json : Site.WrapParameters(json));
            request.ContentLength = body.Length;

            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            HttpWebResponse response;

            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string text = reader.ReadToEnd();
                Console.WriteLine((int)response.StatusCode + " " + response.StatusDescription);

                if (text.StartsWith("{\"EncryptedData\"", StringComparison.Ordinal))
                {
                    Console.WriteLine("Decrypted answer (DataHash checked):");
                    text = Site.DecryptAnswer(text);
                }

                Console.WriteLine(text);
                return (int)response.StatusCode < 400 ? 0 : 1;
            }
        }
    }
}
