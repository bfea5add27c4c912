/*
 * Reports whether the physical console session is locked and copies a SecureString into a plain
 * char array. The static constructor records once whether the OS is version 6.1, and
 * GetSessionLockState uses that flag to invert how it reads the session flags. GetConsoleLockState
 * gets the console session id from kernel32 and passes it to GetSessionLockState. That method
 * queries WTSSessionInfoEx, copies the returned buffer into the managed WTSINFOEX structs, maps
 * SessionFlags to a DesktopLockState and frees the native buffer. The private structs and enums
 * mirror native layouts and ordinal values, so their field order and member order must not change.
 */
#region

using System;
using System.Runtime.InteropServices;
using System.Security;

#endregion

namespace BelvoVik.Tac.ClientServices.Core.VpnAlwaysOn
{
    internal static class ApiHelper
    {
        // ============================================================================================
        // Types, variables and constants
        // ============================================================================================

        private const int FALSE = 0;
        // from wtsapi32.h
        private const int WTS_SESSIONSTATE_LOCK = 0;
        /// <summary>
        /// These two flag values are read with opposite meanings on Windows 6.1 in
        /// GetSessionLockState.
        /// </summary>
        private const int WTS_SESSIONSTATE_UNLOCK = 1;

        /// <summary>
        /// A zero handle tells the WTS API to query the local server.
        /// </summary>
        private static readonly IntPtr WTS_CURRENT_SERVER = IntPtr.Zero;
        /// <summary>
        /// Written only by the static constructor, so every later lock-state query uses the same
        /// answer.
        /// </summary>
        private static bool _is_win7;

        [DllImport("wtsapi32.dll", SetLastError = false)]
        private static extern void WTSFreeMemory(IntPtr ObjectPointer);

        [DllImport("wtsapi32.dll")]
        private static extern int WTSQuerySessionInformation(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] uint SessionId,
            [MarshalAs(UnmanagedType.U4)] WTS_INFO_CLASS WTSInfoClass,
            out IntPtr ppBuffer,
            [MarshalAs(UnmanagedType.U4)] out uint pBytesReturned);

        [DllImport("kernel32.dll", SetLastError = false)]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Matches only NT version 6.1 exactly. For example, 6.1 gives true, while 6.0, 6.2 and
        /// 10.0 all give false.
        /// </summary>
        static ApiHelper()
        {
            OperatingSystem os = Environment.OSVersion;
            _is_win7 = os.Platform == PlatformID.Win32NT && os.Version.Major == 6 && os.Version.Minor == 1;
        }


        /// <summary>
        /// Returns null for a null or empty SecureString. Otherwise the value is decrypted into an
        /// unmanaged BSTR, copied character by character into a new array, and the BSTR is zeroed
        /// and freed in finally even if the copy throws. The caller owns the returned plain-text
        /// array and should overwrite it after use, as GetRemoteCommand does. Requires the assembly
        /// to be compiled with unsafe code enabled.
        /// </summary>
        public static char[] CreateCharArray(SecureString secureString)
        {
            IntPtr valuePtr = IntPtr.Zero;

            if (secureString == null)
            {
                return null;
            }

            int length = secureString.Length;

            if (length == 0)
            {
                return null;
            }

            try
            {
                valuePtr = Marshal.SecureStringToBSTR(secureString);

                unsafe
                {
                    char* unsafeValuePtr = (char*)valuePtr.ToPointer();
                    char[] copy = new char[length];

                    // Copies exactly secureString.Length chars, the same count the BSTR holds, so
                    // the terminator is not read.
                    for (int i = 0; i < length; i++)
                    {
                        copy[i] = unsafeValuePtr[i];
                    }

                    return copy;
                }
            }
            finally
            {
                if (valuePtr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeBSTR(valuePtr);
                }
            }
        }

        // ============================================================================================
        // Public methods
        // ============================================================================================

        public static DesktopLockState GetConsoleLockState()
        {
            return GetSessionLockState(WTSGetActiveConsoleSessionId());
        }

        private static DesktopLockState GetSessionLockState(uint session_id)
        {
            IntPtr pState;
            uint len;

            // A return of zero means the call failed and no buffer was allocated. That is why this
            // exit comes before the try whose finally frees pState.
            if (WTSQuerySessionInformation(
                    WTS_CURRENT_SERVER, 
                    session_id, 
                    WTS_INFO_CLASS.WTSSessionInfoEx, 
                    out pState, 
                    out len) == FALSE)
            {
                return DesktopLockState.Unknown;
            }

            try
            {
                // PtrToStructure copies the data into a managed value, so it stays valid after the
                // native buffer is freed below.
                WTSINFOEX info = (WTSINFOEX)Marshal.PtrToStructure(pState, typeof(WTSINFOEX));

                // Only the level-1 layout is declared, so any other level is reported as Unknown
                // rather than misread.
                if (info.Level != 1)
                {
                    return DesktopLockState.Unknown;
                }

                int sessionFlags = info.Data.WTSInfoExLevel1.SessionFlags;

                // On 6.1 the mapping is reversed: flag value 0 becomes Unlocked and 1 becomes
                // Locked. All other versions use the direct mapping below.
                if (_is_win7)
                {
                    switch (sessionFlags)
                    {
                        case WTS_SESSIONSTATE_LOCK:
                            return DesktopLockState.Unlocked;
                        case WTS_SESSIONSTATE_UNLOCK:
                            return DesktopLockState.Locked;
                        default:
                            return DesktopLockState.Unknown;
                    }
                }

                switch (sessionFlags)
                {
                    case WTS_SESSIONSTATE_LOCK:
                        return DesktopLockState.Locked;
                    case WTS_SESSIONSTATE_UNLOCK:
                        return DesktopLockState.Unlocked;
                    default:
                        return DesktopLockState.Unknown;
                }
            }
            finally
            {
                // Runs on every path after a successful query, including the early Unknown return
                // for a non-1 level.
                WTSFreeMemory(pState);
            }
        }

        #region structures

        /// <summary>
        /// Default sequential layout, so fields are read in declaration order. Only the leading
        /// fields are declared, and PtrToStructure reads just the bytes they cover, which is enough
        /// to reach SessionFlags.
        /// </summary>
        private struct WTSINFOEX
        {
            public UInt32 Level;
            public UInt32 Reserved;
            public WTSINFOEX_LEVEL Data;
        }

        private struct WTSINFOEX_LEVEL
        {
            public WTSINFOEX_LEVEL1 WTSInfoExLevel1;
        }

        private struct WTSINFOEX_LEVEL1
        {
            public UInt32 SessionId;
            /// <summary>
            /// The enum's default int backing gives this field the 4 bytes the native enum
            /// occupies.
            /// </summary>
            public WTS_CONNECTSTATE_CLASS SessionState;
            public Int32 SessionFlags;
        }

        #endregion structures


        #region wtsapi functions

        /// <summary>
        /// Members take ordinals 0 to 9 in declaration order; inserting or reordering members would
        /// misread SessionState.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit,
        }

        private enum WTS_TYPE_CLASS
        {
            WTSTypeProcessInfoLevel0,
            WTSTypeProcessInfoLevel1,
            WTSTypeSessionInfoLevel1
        }

        /// <summary>
        /// Passed to the native call as a 4-byte value, so ordinals must match the native enum.
        /// WTSSessionInfoEx is member 25, counting from WTSInitialProgram at 0.
        /// </summary>
        private enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo,
            WTSSessionInfoEx,
            WTSConfigInfo,
            WTSValidationInfo,
            WTSSessionAddressV4,
            WTSIsRemoteSession
        }

        #endregion wtsapi functions
    }
}
