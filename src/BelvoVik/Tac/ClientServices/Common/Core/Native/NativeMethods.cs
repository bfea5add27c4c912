/*
 * Declares the Windows API entry points, constants, enums and struct layouts that the token and
 * process code uses. SessionManagement gets and duplicates the console user's token. ProcessHelper
 * builds an environment block and a STARTUPINFO, starts a process with CreateProcessAsUser, waits
 * for it and reads its exit code. The caller owns each handle or block these calls return and
 * releases it with CloseHandle, DestroyEnvironmentBlock or LocalFree. SetLastError lets callers
 * read Marshal.GetLastWin32Error after a false return.
 */
using System;
using System.Runtime.InteropServices;

namespace BelvoVik.Tac.ClientServices.Common.Core.Native
{
    /// <summary>
    /// Token, profile, handle and process calls of the Windows API.
    /// </summary>
    internal static class NativeMethods
    {
        public const uint TOKEN_ASSIGN_PRIMARY = 0x0001;
        public const uint TOKEN_ALL_ACCESS = 0x000F01FF;
        public const int PI_NOUI = 1;
        public const uint CREATE_NO_WINDOW = 0x08000000;
        /// <summary>
        /// Needed whenever lpEnvironment comes from CreateEnvironmentBlock, whose block is Unicode.
        /// ProcessHelper sets it only when it holds such a block.
        /// </summary>
        public const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        /// <summary>
        /// Tells process creation to use wShowWindow; without this flag the SW_HIDE in the struct
        /// is not applied.
        /// </summary>
        public const int STARTF_USESHOWWINDOW = 0x00000001;
        public const short SW_HIDE = 0;
        /// <summary>
        /// WaitForSingleObject returns this when the process handle is signalled, that is, when the
        /// process exited within the timeout.
        /// </summary>
        public const uint WAIT_OBJECT_0 = 0;

        /// <summary>
        /// The values come from declaration order, 0 to 3, and must match the native enum, so the
        /// members must not be reordered.
        /// </summary>
        public enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous,
            SecurityIdentification,
            SecurityImpersonation,
            SecurityDelegation
        }

        /// <summary>
        /// A primary duplicate is what CreateProcessAsUser takes, and an impersonation duplicate is
        /// what WindowsIdentity impersonates.
        /// </summary>
        public enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation
        }

        /// <summary>
        /// The values are implicit from TokenUser = 1 onward, so each member's position fixes the
        /// class number passed to GetTokenInformation.
        /// </summary>
        public enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ProfileInfo
        {
            public int dwSize;
            public int dwFlags;
            public string lpUserName;
            public string lpProfilePath;
            public string lpDefaultPath;
            public string lpServerName;
            public string lpPolicyPath;
            public IntPtr hProfile;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STARTUPINFO
        {
            /// <summary>
            /// ProcessHelper sets this to Marshal.SizeOf of the struct. The Unicode CharSet makes
            /// the string fields marshal as wide strings, to match CreateProcessAsUserW.
            /// </summary>
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool RevertToSelf();

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(
            IntPtr hExistingToken,
            uint dwDesiredAccess,
            IntPtr lpTokenAttributes,
            SECURITY_IMPERSONATION_LEVEL impersonationLevel,
            TOKEN_TYPE tokenType,
            out IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool GetTokenInformation(
            IntPtr tokenHandle,
            TOKEN_INFORMATION_CLASS tokenInformationClass,
            IntPtr tokenInformation,
            uint tokenInformationLength,
            out uint returnLength);

        /// <summary>
        /// Windows allocates the returned string, and it is released with LocalFree after it has
        /// been read.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool ConvertSidToStringSid(IntPtr pSid, out IntPtr ptrSid);

        /// <summary>
        /// The W entry point is bound explicitly. ProcessHelper builds lpCommandLine as the quoted
        /// program path, then a space, then the arguments.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CreateProcessAsUser(
            IntPtr hToken,
            string lpApplicationName,
            string lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("userenv.dll", EntryPoint = "LoadUserProfileW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LoadUserProfile(IntPtr hToken, ref ProfileInfo lpProfileInfo);

        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool UnloadUserProfile(IntPtr hToken, IntPtr hProfile);

        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// ProcessHelper casts its int timeout to uint, so -1 becomes 4294967295, which the API
        /// treats as waiting without limit.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        /// <summary>
        /// ProcessHelper reads this only after a WAIT_OBJECT_0 wait, so the value is the process's
        /// final exit code and not a still-running marker.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);
    }
}
