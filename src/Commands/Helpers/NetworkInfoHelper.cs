/*
 * Wraps Windows netapi32 calls that report this machine's domain membership and names. Each public
 * method throws Win32Exception when its API call returns a nonzero status. Strings are copied out
 * of the unmanaged buffers the API allocates, and those buffers are released with
 * NetApiBufferFree. GetMachineNetBiosDomain reads the workstation's LAN group, IsDomainJoined
 * reads the join status, and GetNetbiosNameForDomain asks the domain controller locator to turn a
 * DNS domain name into its flat name.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Permissions;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Helpers
{
    internal static class NetworkInfoHelper
    {
        #region Private fields

        /// <summary>
        /// The status value these netapi32 calls return on success.
        /// </summary>
        private const int ERROR_SUCCESS = 0;

        #endregion

        #region Private methods

        [DllImport("netapi32.dll", CharSet = CharSet.Auto)]
        private static extern int NetWkstaGetInfo(string server, int level, out IntPtr info);

        /// <summary>
        /// Managed mirror of the level-100 workstation record. Sequential layout and LPWStr string
        /// fields let PtrToStructure copy the names out of the API buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class WKSTA_INFO_100
        {
            public int wki100_platform_id;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string wki100_computername;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string wki100_langroup;
            public int wki100_ver_major;
            public int wki100_ver_minor;
        }


        /// <summary>
        /// Returns the join status plus a name buffer that the caller has to release with
        /// NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        extern static int NetGetJoinInformation(
            string server,
            out IntPtr domain,
            out NetJoinStatus status);
        /// <summary>
        /// Implicit values run from 0 through 3; IsDomainJoined treats only NetSetupDomainName as
        /// joined.
        /// </summary>
        enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }


        [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
        private static extern int NetApiBufferFree(IntPtr pBuf);

        #endregion

        #region Internal methods

        /// <summary>
        /// Level 100 selects the WKSTA_INFO_100 layout. GetData uses its LAN group both as the
        /// NetBIOS domain name for a joined machine and as the workgroup name otherwise.
        /// </summary>
        public static string GetMachineNetBiosDomain()
        {
            IntPtr pInfo = IntPtr.Zero;

            int result = NetWkstaGetInfo(null, 100, out pInfo);

            if (result != ERROR_SUCCESS)
            {
                throw new Win32Exception(result);
            }

            // PtrToStructure copies the strings into managed memory, so domainName stays valid
            // after the buffer is freed below.
            WKSTA_INFO_100 info = (WKSTA_INFO_100)Marshal.PtrToStructure(pInfo, typeof(WKSTA_INFO_100));

            var domainName = info.wki100_langroup;

            NetApiBufferFree(pInfo);

            return domainName;
        }
        #region GetNetbiosNameForDomain

        // Flags and DataStructures
        [Flags]
        private enum DSGETDCNAME_FLAGS : uint
        {
            DS_FORCE_REDISCOVERY = 0x00000001,
            DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010,
            DS_DIRECTORY_SERVICE_PREFERRED = 0x00000020,
            DS_GC_SERVER_REQUIRED = 0x00000040,
            DS_PDC_REQUIRED = 0x00000080,
            DS_BACKGROUND_ONLY = 0x00000100,
            DS_IP_REQUIRED = 0x00000200,
            DS_KDC_REQUIRED = 0x00000400,
            DS_TIMESERV_REQUIRED = 0x00000800,
            DS_WRITABLE_REQUIRED = 0x00001000,
            DS_GOOD_TIMESERV_PREFERRED = 0x00002000,
            DS_AVOID_SELF = 0x00004000,
            DS_ONLY_LDAP_NEEDED = 0x00008000,
            DS_IS_FLAT_NAME = 0x00010000,
            DS_IS_DNS_NAME = 0x00020000,
            DS_RETURN_DNS_NAME = 0x40000000,
            DS_RETURN_FLAT_NAME = 0x80000000
        }

        /// <summary>
        /// Sequential mirror of the locator's result record. Field order and types have to match
        /// the native record because PtrToStructure reads fields by position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DomainControllerInfo
        {
            public readonly string DomainControllerName;

            public readonly string DomainControllerAddress;

            public readonly int DomainControllerAddressType;

            public readonly Guid DomainGuid;

            public readonly string DomainName;

            public readonly string DnsForestName;

            public readonly int Flags;

            public readonly string DcSiteName;

            public readonly string ClientSiteName;
        }

        // Get Netbios domain name for a Domain
        [DllImport("Netapi32.dll", EntryPoint = "DsGetDcNameW", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int DsGetDcName(
            [In] string computerName,
            [In] string domainName,
            [In] IntPtr domainGuid,
            [In] string siteName,
            [In] DSGETDCNAME_FLAGS flags,
            out IntPtr domainControllerInfo);

        /// <summary>
        /// DS_IS_DNS_NAME marks the input as a DNS name and DS_RETURN_FLAT_NAME asks for DomainName
        /// in NetBIOS form, so passing a DNS domain name returns its short name.
        /// </summary>
        internal static string GetNetbiosNameForDomain(string dns)
        {
            IntPtr domainControllerInfoPtr;
            var errorCode = DsGetDcName(
                null,
                dns,
                IntPtr.Zero,
                null,
                DSGETDCNAME_FLAGS.DS_IS_DNS_NAME | DSGETDCNAME_FLAGS.DS_RETURN_FLAT_NAME,
                out domainControllerInfoPtr);
            try
            {
                if (errorCode != ERROR_SUCCESS) // Low probability of occuring.
                {
                    throw new Win32Exception(errorCode);
                }
                var info = (DomainControllerInfo)Marshal.PtrToStructure(domainControllerInfoPtr, typeof(DomainControllerInfo));
                return info.DomainName;
            }
            finally
            {
                // The free runs in finally whenever the API handed back a buffer, including when
                // the error is thrown above.
                if (domainControllerInfoPtr != IntPtr.Zero)
                {
                    NetApiBufferFree(domainControllerInfoPtr);
                }
            }
        }

        #endregion

        

        #region IsDomainJoined

        /// <summary>
        /// Returns true only for a domain join, false for workgroup, unjoined or unknown status,
        /// and throws on any API error.
        /// </summary>
        public static bool IsDomainJoined()
        {
            NetJoinStatus netJoinStatus = NetJoinStatus.NetSetupUnknownStatus;
            IntPtr lpNameBuffer = IntPtr.Zero;

            // Call on the NETAPI32.DLL netjoingetinformation function to obtain the join status 
            // information for the local computer. Interpret the returned information to determine if
            // the AD DS Domain or Workgroup participation status 
            // check for call rc == 0? "The operation was successful" : "failed"
            int errorCode = NetGetJoinInformation(null, out lpNameBuffer, out netJoinStatus);

            // Only the status is used, so the name buffer is released at once, before the error
            // code is even checked.
            if (lpNameBuffer != IntPtr.Zero) NetApiBufferFree(lpNameBuffer);

            if (errorCode == ERROR_SUCCESS)
            {
                return (netJoinStatus == NetJoinStatus.NetSetupDomainName);
            }
            else
            {
                throw new Win32Exception(errorCode);
            }
        }
        #endregion
        #endregion
    }
}
