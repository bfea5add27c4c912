// Portal stand-in: the VPN-always-on command feed, over HTTPS on a loopback port with the site
// certificate. It checks the Basic credentials and the access code, then answers the first request
// (?cmd=) with a HealthCheck command, the next with StartHttpVpn (parameters encrypted for the site)
// and any later one with an empty answer.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace StandIn.Portal
{
    public sealed class Feed : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _path;
        private readonly string _authorization;
        private readonly string _startHttpVpnParameters;
        private int _step;

        public Feed(int port, string accessCode, string userAndPassword, string startHttpVpnParameters)
        {
            _path = "/tgwvpnao/" + accessCode + "/";
            _authorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(userAndPassword));
            _startHttpVpnParameters = startHttpVpnParameters;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The commands the feed has answered, one line each.</summary>
        public string Log { get; private set; } = string.Empty;

        public void Dispose()
        {
            _listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;

                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    using (client)
                    using (var ssl = new SslStream(client.GetStream()))
                    {
                        ssl.AuthenticateAsServer(Site.Certificate, false, SslProtocols.Tls12, false);
                        Answer(ssl);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Feed stand-in: " + e.Message);
                }
            }
        }

        private void Answer(Stream stream)
        {
            string requestLine = ReadLine(stream), authorization = null;
            int contentLength = 0;

            for (string header = ReadLine(stream); header.Length > 0; header = ReadLine(stream))
            {
                int colon = header.IndexOf(':');
                string name = header.Substring(0, colon).Trim(), value = header.Substring(colon + 1).Trim();

                if (name.Equals("Authorization", StringComparison.OrdinalIgnoreCase)) authorization = value;
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) contentLength = int.Parse(value);
            }

            var body = new byte[contentLength];
            for (int read = 0; read < contentLength; read += stream.Read(body, read, contentLength - read))
            {
            }

            string target = requestLine.Split(' ')[1];
            int status = 200;
            string answer = string.Empty;

            if (!target.StartsWith(_path, StringComparison.Ordinal))
            {
                status = 404;
            }
            else if (authorization != _authorization)
            {
                status = 401;
            }
            else
            {
                _step = target.EndsWith("?cmd=", StringComparison.Ordinal) ? 1 : _step + 1;

                if (_step == 1)
                {
                    answer = JsonConvert.SerializeObject(new { Url = "/HealthCheck", Body = string.Empty });
                }
                else if (_step == 2)
                {
                    answer = JsonConvert.SerializeObject(new { Url = "/StartHttpVpn", Body = Site.WrapParameters(_startHttpVpnParameters) });
                }
            }

            Log += requestLine + " -> " + status + " " + (answer.Length == 0 ? "(empty)" : answer.Substring(0, Math.Min(answer.Length, 40))) + "\n";
            Console.WriteLine("Feed stand-in: " + requestLine + " -> " + status);
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (HttpStatusCode)status + "\r\nContent-Type: application/json\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();

            for (int b = stream.ReadByte(); b >= 0 && b != '\n'; b = stream.ReadByte())
            {
                if (b != '\r') line.Append((char)b);
            }

            return line.ToString();
        }
    }
}
