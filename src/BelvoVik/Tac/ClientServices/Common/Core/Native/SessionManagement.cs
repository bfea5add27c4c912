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
        /// Returns a duplicate, of the given type, of the token of the active console session's user.
        /// The caller closes it.
        /// </summary>
        public static IntPtr DuplicateUserToken(NativeMethods.TOKEN_TYPE tokenType)
        {
            IntPtr userToken;

            if (!WTSQueryUserToken(GetSessionId(), out userToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "User token query failed.");
            }

            try
            {
                IntPtr duplicate;

                if (!NativeMethods.DuplicateTokenEx(userToken, NativeMethods.TOKEN_ALL_ACCESS, IntPtr.Zero,
                        NativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, tokenType, out duplicate))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "User token duplication failed.");
                }

                return duplicate;
            }
            finally
            {
                NativeMethods.CloseHandle(userToken);
            }
        }

        /// <summary>
        /// Runs the action while impersonating the user of the active console session, and hands it that user's identity.
        /// </summary>
        public static void RunCodeAsCurrentInteractiveUser(Action<WindowsIdentity> action)
        {
            IntPtr impersonationToken = DuplicateUserToken(NativeMethods.TOKEN_TYPE.TokenImpersonation);

            try
            {
                using (var identity = new WindowsIdentity(impersonationToken))
                using (identity.Impersonate())
                {
                    action(identity);
                }
            }
            finally
            {
                NativeMethods.CloseHandle(impersonationToken);
            }
        }
    }
}
