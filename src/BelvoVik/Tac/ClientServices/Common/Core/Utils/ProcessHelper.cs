using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using BelvoVik.Tac.ClientServices.Common.Core.Native;

namespace BelvoVik.Tac.ClientServices.Common.Core.Utils
{
    /// <summary>
    /// Starts processes in the active console session, as its user.
    /// </summary>
    internal static class ProcessHelper
    {
        /// <summary>
        /// Starts the program as the user of the active console session.
        /// </summary>
        /// <param name="fileName">The program to start.</param>
        /// <param name="workingDirectory">The directory it starts in.</param>
        /// <param name="arguments">Its command line arguments.</param>
        /// <param name="hideWindow">Whether it runs without a window.</param>
        /// <param name="waitForExit">Whether to wait for it to exit.</param>
        /// <param name="timeout">How many milliseconds to wait at most.</param>
        /// <param name="useUserEnvironment">Whether it gets the user's environment rather than the service's.</param>
        /// <param name="exited">Whether it exited while waited for.</param>
        /// <returns>Its exit code when it exited, else 0.</returns>
        public static uint StartProcessInActiveSession(string fileName, string workingDirectory, string arguments, bool hideWindow, bool waitForExit, int timeout, bool useUserEnvironment, out bool exited)
        {
            exited = false;
            uint exitCode = 0;
            IntPtr primaryToken = SessionManagement.DuplicateUserToken(NativeMethods.TOKEN_TYPE.TokenPrimary);
            IntPtr environment = IntPtr.Zero;

            try
            {
                if (useUserEnvironment && !NativeMethods.CreateEnvironmentBlock(out environment, primaryToken, false))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "User environment creation failed.");
                }

                var startupInfo = new NativeMethods.STARTUPINFO();
                startupInfo.cb = Marshal.SizeOf(typeof(NativeMethods.STARTUPINFO));
                startupInfo.lpDesktop = @"winsta0\default";

                if (hideWindow)
                {
                    startupInfo.dwFlags = NativeMethods.STARTF_USESHOWWINDOW;
                    startupInfo.wShowWindow = NativeMethods.SW_HIDE;
                }

                uint creationFlags = (hideWindow ? NativeMethods.CREATE_NO_WINDOW : 0) |
                                     (environment != IntPtr.Zero ? NativeMethods.CREATE_UNICODE_ENVIRONMENT : 0);
                NativeMethods.PROCESS_INFORMATION processInformation;

                if (!NativeMethods.CreateProcessAsUser(primaryToken, fileName, "\"" + fileName + "\" " + arguments,
                        IntPtr.Zero, IntPtr.Zero, false, creationFlags, environment, workingDirectory,
                        ref startupInfo, out processInformation))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Process creation failed: \"" + fileName + "\".");
                }

                try
                {
                    if (waitForExit &&
                        NativeMethods.WaitForSingleObject(processInformation.hProcess, (uint)timeout) == NativeMethods.WAIT_OBJECT_0)
                    {
                        exited = NativeMethods.GetExitCodeProcess(processInformation.hProcess, out exitCode);
                    }
                }
                finally
                {
                    NativeMethods.CloseHandle(processInformation.hThread);
                    NativeMethods.CloseHandle(processInformation.hProcess);
                }
            }
            finally
            {
                if (environment != IntPtr.Zero)
                {
                    NativeMethods.DestroyEnvironmentBlock(environment);
                }

                NativeMethods.CloseHandle(primaryToken);
            }

            return exitCode;
        }
    }
}
