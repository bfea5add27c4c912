/*
 * Drives Windows Remote Access through P/Invoke into rasapi32.dll. Connect fills a RASDIALPARAMS
 * and dials an entry synchronously, and FindConnection lists the active connections into unmanaged
 * memory and matches the entry name. IsConnected combines that lookup with a status query. The
 * marshalled structs mirror the native Unicode layouts, so their field order and fixed string
 * sizes must match the native ones, and each dwSize must be set before a call. The class keeps no
 * state between calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BelvoVik.Tac.ClientServices.Core.Commands.RasApi
{
    /// <summary>
    /// Dials, lists and hangs up remote access (VPN) connections through the RAS API.
    /// </summary>
    internal static class RasManager
    {
        /// <summary>
        /// These lengths are in characters and leave out the terminator, so the struct fields add 1
        /// for it, except szPhonebook, which uses MAX_PATH as it is.
        /// </summary>
        internal const int RAS_MaxEntryName = 256;
        internal const int RAS_MaxDeviceType = 16;
        internal const int RAS_MaxDeviceName = 128;
        internal const int RAS_MaxPhoneNumber = 128;
        internal const int RAS_MaxCallbackNumber = 128;
        internal const int UNLEN = 256;
        internal const int PWLEN = 256;
        internal const int DNLEN = 15;
        internal const int MAX_PATH = 260;
        /// <summary>
        /// RasEnumConnections returns this when the buffer is too small and writes the needed byte
        /// count into its size argument; FindConnection relies on that size.
        /// </summary>
        internal const int ERROR_BUFFER_TOO_SMALL = 603;
        internal const int RASCS_Connected = 0x2000;

        /// <summary>
        /// The sequential Unicode layout lets Marshal.SizeOf give the byte size that the native API
        /// checks against dwSize, and each ByValTStr string is copied into a fixed array of
        /// SizeConst characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct RASDIALPARAMS
        {
            public int dwSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
            public string szEntryName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxPhoneNumber + 1)]
            public string szPhoneNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxCallbackNumber + 1)]
            public string szCallbackNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = UNLEN + 1)]
            public string szUserName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PWLEN + 1)]
            public string szPassword;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DNLEN + 1)]
            public string szDomain;
            public int dwSubEntry;
            /// <summary>
            /// This field is pointer-sized, so the struct size differs between 32-bit and 64-bit
            /// processes.
            /// </summary>
            public IntPtr dwCallbackId;
            public int dwIfIndex;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct RASCONN
        {
            public int dwSize;
            public IntPtr hrasconn;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
            public string szEntryName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
            public string szDeviceType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1)]
            public string szDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string szPhonebook;
            public int dwSubEntry;
            public Guid guidEntry;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct RASCONNSTATUS
        {
            public int dwSize;
            /// <summary>
            /// IsConnected compares this against RASCS_Connected.
            /// </summary>
            public int rasconnstate;
            public int dwError;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
            public string szDeviceType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1)]
            public string szDeviceName;
        }

        /// <summary>
        /// Connect passes a null notifier, so the dial is synchronous and returns only when the
        /// connection is made or has failed.
        /// </summary>
        [DllImport("rasapi32.dll", EntryPoint = "RasDialW", CharSet = CharSet.Unicode)]
        private static extern int RasDial(IntPtr lpRasDialExtensions, string lpszPhonebook, ref RASDIALPARAMS lpRasDialParams, int dwNotifierType, IntPtr lpvNotifier, out IntPtr lphRasConn);

        [DllImport("rasapi32.dll", EntryPoint = "RasHangUpW", CharSet = CharSet.Unicode)]
        internal static extern int RasHangUp(IntPtr hrasconn);

        [DllImport("rasapi32.dll", EntryPoint = "RasEnumConnectionsW", CharSet = CharSet.Unicode)]
        private static extern int RasEnumConnections(IntPtr lprasconn, ref int lpcb, ref int lpcConnections);

        [DllImport("rasapi32.dll", EntryPoint = "RasGetConnectStatusW", CharSet = CharSet.Unicode)]
        internal static extern int RasGetConnectStatus(IntPtr hrasconn, ref RASCONNSTATUS lprasconnstatus);

        /// <summary>
        /// Dials the phonebook entry synchronously.
        /// </summary>
        /// <param name="monitor">Where the dial is logged.</param>
        /// <param name="useUserPhonebook">Whether the entry is in the phonebook of the current (impersonated)
        /// user rather than in the phonebook of all users.</param>
        /// <param name="entryName">The phonebook entry.</param>
        /// <param name="userName">The user name, or null.</param>
        /// <param name="password">The password, or null.</param>
        /// <param name="domain">The domain, or null.</param>
        /// <returns>0 when connected, else the RAS error code.</returns>
        public static int Connect(IMonitor monitor, bool useUserPhonebook, string entryName, string userName, string password, string domain)
        {
            // A null phonebook makes RAS use the all-users phonebook; otherwise the path is built
            // under the roaming application data folder of the account the code runs as, so an
            // impersonated user gets their own file.
            string phonebook = useUserPhonebook
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Network\Connections\PBK\rasphone.pbk")
                : null;

            var dialParams = new RASDIALPARAMS();
            // RAS reads dwSize to tell which struct version it got.
            dialParams.dwSize = Marshal.SizeOf(typeof(RASDIALPARAMS));
            dialParams.szEntryName = entryName;
            dialParams.szUserName = userName ?? string.Empty;
            dialParams.szPassword = password ?? string.Empty;
            dialParams.szDomain = domain ?? string.Empty;

            IntPtr connection;
            int result = RasDial(IntPtr.Zero, phonebook, ref dialParams, 0, IntPtr.Zero, out connection);
            // This drops the struct's reference to the password once the dial has returned.
            dialParams.szPassword = null;

            // The log line names the phonebook and entry but no credentials.
            monitor.Debug("RasManager.Connect(). Phonebook: \"" + (phonebook ?? "(all users)") + "\". Entry: \"" + entryName + "\". Result: " + result + ".");

            // A failed dial can still return a handle, and hanging it up releases what RAS holds
            // for it, so a nonzero result leaves no connection open.
            if (result != 0 && connection != IntPtr.Zero)
            {
                RasHangUp(connection);
            }

            return result;
        }

        /// <summary>
        /// Returns the handle of the active connection of the given entry, or zero when there is none.
        /// </summary>
        public static IntPtr FindConnection(string entryName)
        {
            // The buffer starts with room for one RASCONN, and the first element's dwSize must
            // hold the size of one RASCONN for RAS to accept the buffer.
            int size = Marshal.SizeOf(typeof(RASCONN));
            int count = 0;
            var buffer = new BufferedPInvokeParams { BufferSize = new IntPtr(size) };

            buffer.Address = Marshal.AllocHGlobal(size);

            try
            {
                Marshal.WriteInt32(buffer.Address, size);
                int bufferSize = size;
                // With room for one entry, this call succeeds when at most one connection is
                // active; otherwise it returns ERROR_BUFFER_TOO_SMALL with bufferSize set to the
                // needed bytes.
                int result = RasEnumConnections(buffer.Address, ref bufferSize, ref count);

                if (result == ERROR_BUFFER_TOO_SMALL)
                {
                    // The old buffer is freed before the new one is allocated, and only the first
                    // element's dwSize is written again, because that is the field RAS checks.
                    Marshal.FreeHGlobal(buffer.Address);
                    buffer.BufferSize = new IntPtr(bufferSize);
                    buffer.Address = Marshal.AllocHGlobal(bufferSize);
                    Marshal.WriteInt32(buffer.Address, size);
                    result = RasEnumConnections(buffer.Address, ref bufferSize, ref count);
                }

                // Any other error is treated as no connection.
                if (result != 0)
                {
                    return IntPtr.Zero;
                }

                for (int i = 0; i < count; i++)
                {
                    // The elements lie back to back, so element i starts i * size bytes in; for
                    // example, with size S, element 2 is at buffer + 2S. The 64-bit sum keeps the
                    // address right in either process bitness.
                    var connection = (RASCONN)Marshal.PtrToStructure(new IntPtr(buffer.Address.ToInt64() + (long)i * size), typeof(RASCONN));

                    // Entry names are compared ordinally, ignoring case, and the first match wins.
                    if (StringComparer.OrdinalIgnoreCase.Equals(connection.szEntryName, entryName))
                    {
                        return connection.hrasconn;
                    }
                }

                return IntPtr.Zero;
            }
            finally
            {
                // This frees whichever buffer is current, including the grown one, on every return
                // path.
                Marshal.FreeHGlobal(buffer.Address);
            }
        }

        /// <summary>
        /// Returns whether the entry has a connection in the connected state.
        /// </summary>
        public static bool IsConnected(string entryName)
        {
            // A found handle is not enough, because the connection may still be dialling or
            // closing; the status query decides.
            IntPtr connection = FindConnection(entryName);

            if (connection == IntPtr.Zero)
            {
                return false;
            }

            var status = new RASCONNSTATUS();
            status.dwSize = Marshal.SizeOf(typeof(RASCONNSTATUS));

            // A failed status query also gives false.
            return RasGetConnectStatus(connection, ref status) == 0 && status.rasconnstate == RASCS_Connected;
        }
    }
}
