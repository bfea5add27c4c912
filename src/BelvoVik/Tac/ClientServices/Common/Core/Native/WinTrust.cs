/*
 * Declares WinVerifyTrust and a managed WINTRUST_DATA layout for checking one file's Authenticode
 * signature with no UI and no revocation checks. A WinTrustData is built from a path and an
 * optional handle, then passed by reference to WinVerifyTrust, which can write its state handle
 * back into it. It must then be disposed to free the unmanaged file info. With the default Verify
 * action the API keeps state, and a second call with StateAction set to Close releases it.
 */
using System;
using System.Runtime.InteropServices;

namespace BelvoVik.Tac.ClientServices.Common.Core.Native
{
    /// <summary>
    /// The WinVerifyTrust call of the Windows API, for the Authenticode signature of a file.
    /// </summary>
    internal static class WinTrust
    {
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_UICONTEXT_EXECUTE = 0;

        /// <summary>
        /// What WinVerifyTrust does with the state it keeps between calls.
        /// </summary>
        internal enum WinTrustDataStateAction : uint
        {
            Ignore = 0,
            Verify = 1,
            Close = 2,
            AutoCache = 3,
            AutoCacheFlush = 4
        }

        /// <summary>
        /// The codes WinVerifyTrust returns.
        /// </summary>
        internal enum WinVerifyTrustResult : uint
        {
            /// <summary>
            /// Any value other than Success means the file did not verify. The named codes are
            /// HRESULTs, held as uint.
            /// </summary>
            Success = 0,
            TRUST_E_PROVIDER_UNKNOWN = 0x800B0001,
            TRUST_E_ACTION_UNKNOWN = 0x800B0002,
            TRUST_E_SUBJECT_FORM_UNKNOWN = 0x800B0003,
            TRUST_E_SUBJECT_NOT_TRUSTED = 0x800B0004,
            TRUST_E_NOSIGNATURE = 0x800B0100,
            CERT_E_EXPIRED = 0x800B0101,
            CERT_E_UNTRUSTEDROOT = 0x800B0109,
            CERT_E_CHAINING = 0x800B010A,
            CERT_E_REVOKED = 0x800B010C,
            TRUST_E_EXPLICIT_DISTRUST = 0x800B0111,
            TRUST_E_BAD_DIGEST = 0x80096010,
            CRYPT_E_SECURITY_SETTINGS = 0x80092026
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            /// <summary>
            /// The native API reads the struct's size from this first field, so it is computed from
            /// the marshalled layout.
            /// </summary>
            public uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            public IntPtr FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// The WINTRUST_DATA of one file, with its WINTRUST_FILE_INFO in unmanaged memory until disposed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class WinTrustData : IDisposable
        {
            /// <summary>
            /// These private fields are never read in managed code and exist only for marshalling.
            /// Their order, not their names, must match WINTRUST_DATA.
            /// </summary>
            private uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
            private IntPtr PolicyCallbackData = IntPtr.Zero;
            private IntPtr SIPClientData = IntPtr.Zero;
            private uint UIChoice = WTD_UI_NONE;
            private uint RevocationChecks = WTD_REVOKE_NONE;
            private uint UnionChoice = WTD_CHOICE_FILE;
            /// <summary>
            /// Points to a CoTaskMem copy of WinTrustFileInfo, and is zero once disposed.
            /// </summary>
            private IntPtr FileInfoPointer;
            private WinTrustDataStateAction StateActionValue = WinTrustDataStateAction.Verify;
            private IntPtr StateData = IntPtr.Zero;
            private IntPtr URLReference = IntPtr.Zero;
            private uint ProvFlags = 0;
            private uint UIContext = WTD_UICONTEXT_EXECUTE;

            public WinTrustData(string fileName, IntPtr fileHandle)
            {
                var fileInfo = new WinTrustFileInfo();
                fileInfo.FilePath = Marshal.StringToCoTaskMemUni(fileName);
                fileInfo.FileHandle = fileHandle;
                // The managed fileInfo is not kept. The path pointer lives only in this unmanaged
                // copy, which Dispose reads back in order to free it.
                FileInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, FileInfoPointer, false);
            }

            /// <summary>
            /// Gets or sets what WinVerifyTrust does with its state on the next call.
            /// </summary>
            public WinTrustDataStateAction StateAction
            {
                get { return StateActionValue; }
                set { StateActionValue = value; }
            }

            public void Dispose()
            {
                // The zero check makes a second Dispose do nothing.
                if (FileInfoPointer != IntPtr.Zero)
                {
                    var fileInfo = (WinTrustFileInfo)Marshal.PtrToStructure(FileInfoPointer, typeof(WinTrustFileInfo));
                    Marshal.FreeCoTaskMem(fileInfo.FilePath);
                    Marshal.FreeCoTaskMem(FileInfoPointer);
                    FileInfoPointer = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Verifies the trust of the file that the data names, with the given action.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern WinVerifyTrustResult WinVerifyTrust(
            [In] IntPtr hwnd,
            [In] [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            [In, Out] WinTrustData pWVTData);
    }
}
