/*
 * Builds a snapshot of this machine's domain or workgroup membership and names, and shares it
 * through a static cache that is rebuilt after fifteen minutes. GetData reads the join status
 * first and then takes one branch: a domain-joined machine gets its DNS and NetBIOS domain names
 * and a reachability probe, and any other machine gets its workgroup name. Each query has its own
 * try block, so a failure is logged and leaves that property at its default while later queries
 * still run. The probe runs on a background thread with a bounded wait and passes its result back
 * through static volatile fields guarded by a second lock.
 */
using System;
using System.DirectoryServices.ActiveDirectory;
using System.Net.NetworkInformation;
using System.Threading;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Helpers
{
    /// <summary>
    /// Data snapshot with network information.
    /// </summary>
    internal class NetworkInfoData
    {
        #region Internal methods

        /// <summary>
        /// Callers are serialised on SyncRoot, so concurrent callers wait for one GetData run
        /// rather than each starting their own. The snapshot is rebuilt on the first call and on
        /// any call made at least CacheInterval ms after the last build. For example, a snapshot
        /// built 899 999 ms ago is returned as is, and at 900 000 ms it is replaced.
        /// </summary>
        public static NetworkInfoData GetDataCached(IMonitor log)
        {
            lock (SyncRoot)
            {
                if (_cache == null)
                {
                    _cache = GetData(log);
                    _cacheDate = DateTime.UtcNow;
                }
                else
                {
                    // Elapsed time is measured in UTC, so local clock shifts such as daylight
                    // saving do not change it.
                    var timeFromLastCache = DateTime.UtcNow.Subtract(_cacheDate).TotalMilliseconds;

                    if (timeFromLastCache >= CacheInterval)
                    {
                        _cache = GetData(log);
                        _cacheDate = DateTime.UtcNow;
                    }
                }

                return _cache;
            }
        }

        /// <summary>
        /// Returns the domain name reported by the worker thread. Returns null when the lookup
        /// failed or the worker did not finish in time. DomainCheckSyncRoot stops two probes from
        /// resetting and reading the shared fields at the same time.
        /// </summary>
        private static string IsDomainJoinOnline(IMonitor log)
        {
            log.Debug("IsDomainJoinOnlineWorker enter.");

            lock (DomainCheckSyncRoot)
            {
                // The shared fields are reset before each run, so a result left by an earlier
                // probe is not reported as this one.
                _domainCheckDone = false;
                _domainCheckOnline = null;

                using (var waitHandle = new ManualResetEvent(false))
                {
                    log.Debug("Before IsDomainJoinOnlineWorker start.");
                    // The thread is a background thread, so a hung domain lookup cannot keep the
                    // process alive; the wait handle reaches the worker as its start state.
                    var thread = new Thread(IsDomainJoinOnlineWorker);
                    thread.IsBackground = true;
                    thread.Start(waitHandle);

                    // Waits up to six seconds for the worker's signal. On timeout it tries one
                    // more second of Join, after which the thread is left running.
                    if (!waitHandle.WaitOne(TimeSpan.FromSeconds(6)))
                    {
                        log.Debug("Failed to wait for IsDomainJoinOnlineWorker signal.");

                        try
                        {
                            if (!thread.Join(TimeSpan.FromSeconds(1)))
                            {
                                log.Debug("Failed to wait for IsDomainJoinOnlineWorker join.");
                            }
                        }
                        catch { }

                    }
                    else
                    {
                        log.Debug("After IsDomainJoinOnlineWorker signal. _domainCheckOnline: \"" + _domainCheckOnline + "\". _domainCheckDone: " + _domainCheckDone + ".");
                    }

                    // _domainCheckDone is read after both waits, so a worker that finishes during
                    // the extra Join still counts. A worker that is still running leaves it false,
                    // and the method returns null.
                    if (_domainCheckDone)
                    {
                        return _domainCheckOnline;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Runs on the probe thread and stores the computer's domain name from
        /// Domain.GetComputerDomain. Whether that succeeds or throws, finally marks the check done
        /// and signals the waiting caller.
        /// </summary>
        private static void IsDomainJoinOnlineWorker(object state)
        {
            ManualResetEvent waitHandle = null;

            try
            {
                waitHandle = state as ManualResetEvent;

                using (var domain = Domain.GetComputerDomain())
                {
                    _domainCheckOnline = domain.Name;
                }
                // Return only if success.
                return;
            }
            catch
            {
                // Return empty result on unhandled errors.
            }
            finally
            {
                // Also set after an exception, in which case the name stays null; the caller then
                // returns null through the completed path.
                _domainCheckDone = true;

                if (waitHandle != null)
                {
                    try
                    {
                        // Set is wrapped in try because the caller disposes the handle when its
                        // using block ends, which can happen before a late worker gets here.
                        waitHandle.Set();
                    }
                    catch { }
                }
            }


        }


        /// <summary>
        /// Every query failure is logged and leaves that property false or null, so a snapshot is
        /// always returned.
        /// </summary>
        public static NetworkInfoData GetData(IMonitor log)
        {
            var result = new NetworkInfoData();

            try
            {
                result.IsDomainJoined = NetworkInfoHelper.IsDomainJoined();
            }
            catch (Exception ex)
            {
                log.Info("NetworkInfoData.GetData(). 'NetworkInfoHelper.IsDomainJoined' error. " + ex);
            }

            // If IsDomainJoined threw, the flag stays false and the workgroup branch runs.
            if (result.IsDomainJoined)
            {
                try
                {
                    result.DomainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                }
                catch (Exception ex)
                {
                    log.Info("NetworkInfoData.GetData(). 'IPGlobalProperties.GetIPGlobalProperties().DomainName' error. " + ex);
                }

                try
                {
                    result.DomainNameNetBios = NetworkInfoHelper.GetMachineNetBiosDomain();
                }
                catch (Exception ex)
                {
                    log.Info("NetworkInfoData.GetData(). 'NetworkInfoHelper.GetMachineNetBiosDomain' error. " + ex);
                }

                try
                {
                    result.DomainNameOnline = IsDomainJoinOnline(log);

                    // Online status is inferred only from a non-empty name, so a null result from
                    // a timeout or failed lookup reads as offline.
                    if (!String.IsNullOrEmpty(result.DomainNameOnline))
                    {
                        result.IsDomainJoinedOnline = true;
                    }
                }
                catch (Exception ex)
                {
                    log.Debug("NetworkInfoData.GetData(). 'NetworkInfoHelper.IsDomainJoined' error. " + ex);
                }

                // The online NetBIOS name is looked up only when the probe produced a DNS domain
                // name to resolve.
                if (result.IsDomainJoinedOnline)
                {
                    try
                    {
                        result.DomainNameNetBiosOnline = NetworkInfoHelper.GetNetbiosNameForDomain(result.DomainNameOnline);
                    }
                    catch (Exception ex)
                    {
                        log.Info("NetworkInfoData.GetData(). 'NetworkInfoHelper.GetNetbiosNameForDomain' error. " + ex);
                    }
                }
            }
            else
            {
                // Workgroup.

                try
                {
                    // On a machine that is not domain-joined, the LAN group from the same
                    // workstation query is the workgroup name.
                    result.WorkgroupName = NetworkInfoHelper.GetMachineNetBiosDomain();
                }
                catch (Exception ex)
                {
                    log.Info("NetworkInfoData.GetData(). 'NetworkInfoHelper.GetMachineNetBiosDomain' workgroup error. " + ex);
                }
            }

            try
            {
                result.MachineName = Environment.MachineName ?? String.Empty;
            }
            catch (Exception ex)
            {
                log.Info("NetworkInfoData.GetData(). 'Environment.MachineName' error. " + ex);
            }

            return result;
        }

        #endregion

        #region Internal properties

        /// <summary>
        /// Is this machine joined to the domain.
        /// </summary>
        public bool IsDomainJoined { get; private set; }

        /// <summary>
        /// Last attempt to figure out if the domain can be reached online.
        /// </summary>
        public bool IsDomainJoinedOnline { get; private set; }

        /// <summary>
        /// Domain name - if joined.
        /// </summary>
        public string DomainName { get; private set; }

        /// <summary>
        /// Last online domain name.
        /// </summary>
        public string DomainNameOnline { get; private set; }

        /// <summary>
        /// Domain name (netbios, e.g.: TECH).
        /// </summary>
        public string DomainNameNetBios { get; private set; }

        /// <summary>
        /// Last online domain name (netbios, e.g.: TECH).
        /// </summary>
        public string DomainNameNetBiosOnline { get; private set; }

        /// <summary>
        /// Workgroup name - if joined to workgroup.
        /// </summary>
        public string WorkgroupName { get; private set; }

        /// <summary>
        /// Current machine name.
        /// </summary>
        public string MachineName { get; private set; }

        #endregion

        #region Private fields

        /// <summary>
        /// Compared against TotalMilliseconds in GetDataCached: 15 × 60 × 1000 = 900 000.
        /// </summary>
        const int CacheInterval = 900000; // 15 minutes.

        private static readonly object SyncRoot = new object();

        private static readonly object DomainCheckSyncRoot = new object();

        /// <summary>
        /// Written by the probe thread and read by the waiting thread. Volatile, so the read after
        /// the wait sees the worker's write.
        /// </summary>
        private static volatile bool _domainCheckDone = false;

        private static volatile string _domainCheckOnline = null;

        /// <summary>
        /// One snapshot instance returned to every caller until it is replaced; guarded by SyncRoot
        /// together with _cacheDate.
        /// </summary>
        private static NetworkInfoData _cache;

        private static DateTime _cacheDate;

        #endregion
    }
}
