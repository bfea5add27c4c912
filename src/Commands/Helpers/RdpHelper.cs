using BelvoVik.Tac.ClientServices.Common.Core.Native;
using System;
using System.Security.Cryptography;
using System.Text;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Helpers
{
    /// <summary>
    /// Helps encrypting passwords for the rdp file.
    /// </summary>
    internal class RdpHelper
    {
        #region Internal methods

        /// <summary>
        /// Encrypt password to be used in rdp file.
        /// Can be used for public and basic license rdp file requests.
        /// </summary>
        public static string GetRdpPasswordEncrypted(string pwd)
        {
            if (String.IsNullOrEmpty(pwd))
            {
                return pwd;
            }

            string resultPwdRaw = null;

            SessionManagement.RunCodeAsCurrentInteractiveUser((_) =>
            {
                resultPwdRaw = EncryptRdpPassword(pwd);
            });

            return resultPwdRaw;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Protects the password for the current user and returns it as a hex string.
        /// </summary>
        private static string EncryptRdpPassword(string pwd)
        {

            byte[] protectedPassword = ProtectedData.Protect(System.Text.Encoding.Unicode.GetBytes(pwd), null, DataProtectionScope.CurrentUser);

            var sb = new StringBuilder(protectedPassword.Length * 2);
            foreach (byte currentByte in protectedPassword)
                sb.Append(currentByte.ToString("X2"));

            return sb.ToString();
        }

        #endregion
    }
}
