using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BelvoVik.Tac.ClientServices.Core.VpnAlwaysOn;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.Core
{
    /// <summary>
    /// The core that the host program creates, starts, hands requests to and stops.
    /// </summary>
    public class ClientServicesCore : IClientServicesCore
    {
        private readonly VpnAlwaysOnManager _vpnAlwaysOnManager = new VpnAlwaysOnManager();

        /// <summary>
        /// Starts the VPN-always-on loop (it starts only when its settings enable it).
        /// </summary>
        public void Start()
        {
            _vpnAlwaysOnManager.Start();
        }

        /// <summary>
        /// Stops the VPN-always-on loop and the command interpreter.
        /// </summary>
        public void Stop()
        {
            _vpnAlwaysOnManager.Stop();
            Commands.CommandInterpreter.ShutDown();
        }

        /// <summary>
        /// Dispatches the request to its command.
        /// </summary>
        public IHttpResponse ProcessRequest(int channelId, int requestNumber, IHttpRequest request)
        {
            return CommandProcessor.ProcessCommand(channelId, requestNumber, request);
        }

        /// <summary>
        /// Returns the versions ("1.2.3.4") of the installed cores: the Cores\v1-2-3-4 folders beside
        /// the host executable whose ready.dat holds 1.
        /// </summary>
        public static IEnumerable<string> GetAvailableCores()
        {
            var versions = new List<string>();
            string coresPath;

            using (Process process = Process.GetCurrentProcess())
            {
                coresPath = Path.Combine(new FileInfo(process.MainModule.FileName).DirectoryName, "Cores");
            }

            if (!Directory.Exists(coresPath))
            {
                return versions;
            }

            foreach (string directory in Directory.GetDirectories(coresPath, "v*"))
            {
                string readyFlag = Path.Combine(directory, "ready.dat");

                if (File.Exists(readyFlag) && File.ReadAllText(readyFlag) == "1")
                {
                    versions.Add(Path.GetFileName(directory).Substring(1).Replace('-', '.'));
                }
            }

            return versions;
        }
    }
}
