using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace BelvoVik.Tac.ClientServices.Common.Core.Native
{
    /// <summary>
    /// Reaches the user of the active console session from a service.
    /// </summary>
    internal static class SessionManagement
    {
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Gets the primary token of the user logged on to the given session.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        /// <summary>
        /// Returns the identifier of the active console session.
        /// </summary>
        public static uint GetSessionId()
        {
            return WTSGetActiveConsoleSessionId();
        }

        /// <summary>
        /// Runs the action while impersonating the user of the active console session, and hands it that user's identity.
        /// </summary>
        public static void RunCodeAsCurrentInteractiveUser(Action<WindowsIdentity> action)
        {
            IntPtr userToken;

            if (!WTSQueryUserToken(GetSessionId(), out userToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "User token query failed.");
            }

            IntPtr impersonationToken = IntPtr.Zero;

            try
            {
                if (!NativeMethods.DuplicateTokenEx(userToken, NativeMethods.TOKEN_ALL_ACCESS, IntPtr.Zero,
                        NativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                        NativeMethods.TOKEN_TYPE.TokenImpersonation, out impersonationToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "User token duplication failed.");
                }

                using (var identity = new WindowsIdentity(impersonationToken))
                using (identity.Impersonate())
                {
                    action(identity);
                }
            }
            finally
            {
                if (impersonationToken != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(impersonationToken);
                }

                NativeMethods.CloseHandle(userToken);
            }
        }
    }
}
