/*
 * Returns the string SID of the Windows user logged on to the session from
 * SessionManagement.GetSessionId, which SiteDataManager uses as the per-user key.
 */
namespace BelvoVik.Tac.ClientServices.Core.Validation
{
	using System;
	using System.ComponentModel;
	using System.Runtime.InteropServices;
	using BelvoVik.Tac.ClientServices.Common.Core.Native;

	internal static class UserManager
	{
		/// <summary>
		/// Throws Win32Exception if the token query fails, and returns null when the token data
		/// can't be read or converted.
		/// </summary>
		public static string GetCurrentUserUniqueId()
		{
			IntPtr token;
			if (!SessionManagement.WTSQueryUserToken(SessionManagement.GetSessionId(), out token))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error(), "User token query failed.");
			}

			try
			{
				uint tokenInformationLength;

				// This call passes no buffer only to learn the needed size; its return value is
				// ignored.
				NativeMethods.GetTokenInformation(token, NativeMethods.TOKEN_INFORMATION_CLASS.TokenUser,
					IntPtr.Zero, 0, out tokenInformationLength);

				// Sizes of 0 or 256 KB and above skip the allocation and lead to a null result.
				if (tokenInformationLength > 0 && tokenInformationLength < 1024 * 256)
				{
					IntPtr tokenInfo = Marshal.AllocHGlobal((int)tokenInformationLength);

					try
					{
						if (NativeMethods.GetTokenInformation(token, NativeMethods.TOKEN_INFORMATION_CLASS.TokenUser,
							tokenInfo, tokenInformationLength, out tokenInformationLength))
						{
							NativeMethods.TOKEN_USER tokenUser = (NativeMethods.TOKEN_USER)Marshal.PtrToStructure(tokenInfo, typeof(NativeMethods.TOKEN_USER));
							IntPtr sidPtr = IntPtr.Zero;

							if (NativeMethods.ConvertSidToStringSid(tokenUser.User.Sid, out sidPtr))
							{
								// The string is copied out before LocalFree releases the native
								// buffer.
								var sid = Marshal.PtrToStringAuto(sidPtr);
								NativeMethods.LocalFree(sidPtr);
								return sid;
							}
						}
					}
					finally
					{
						Marshal.FreeHGlobal(tokenInfo);
					}
				}
			}
			finally
			{
				if (token != IntPtr.Zero)
				{
					NativeMethods.CloseHandle(token);
				}
			}

			return null;
		}
	}
}
