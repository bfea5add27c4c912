using System;
using System.Threading;
using BelvoVik.Tac.ClientServices.Core.Commands.Processing;

namespace BelvoVik.Tac.ClientServices.Core.Commands.RasApi
{
    /// <summary>
    /// Watches one VPN connection and flushes the DNS resolver cache when it drops.
    /// </summary>
    internal static class VpnConnectionMonitor
    {
        private const int PollInterval = 2000;

        private static readonly CommandMonitor Log = new CommandMonitor("EngineEventSource");
        private static readonly object SyncRoot = new object();
        private static Timer _timer;
        private static string _entryName;

        /// <summary>
        /// Starts watching the connection of the given phonebook entry, in place of any connection watched before.
        /// </summary>
        public static void StartMonitor(string entryName)
        {
            lock (SyncRoot)
            {
                StopMonitor();
                // A copy of its own identifies this watch: a poll of an earlier watch of the same entry
                // that is still running finds another reference and leaves this one alone.
                _entryName = string.Copy(entryName);
                _timer = new Timer(Poll, _entryName, PollInterval, PollInterval);
                Log.Info("VpnConnectionMonitor.StartMonitor(). Watching \"" + entryName + "\".");
            }
        }

        /// <summary>
        /// Stops watching.
        /// </summary>
        public static void StopMonitor()
        {
            lock (SyncRoot)
            {
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private static void Poll(object state)
        {
            var entryName = (string)state;

            try
            {
                if (RasManager.IsConnected(entryName))
                {
                    return;
                }

                lock (SyncRoot)
                {
                    if (!ReferenceEquals(_entryName, entryName) || _timer == null)
                    {
                        return;
                    }

                    StopMonitor();
                }

                Log.Info("VpnConnectionMonitor. Connection \"" + entryName + "\" dropped.");
                StartHttpVpnCommand.DoFlushDns();
            }
            catch (Exception e)
            {
                Log.Warning("VpnConnectionMonitor.Poll(). Error: " + e);
            }
        }
    }
}
