using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BelvoVik.Tac.ClientServices.Common.Core.Utils
{
    /// <summary>
    /// Provides methods for verifying the public key token of an assembly against expected values.
    /// </summary>
    internal static class StrongNameValidator
    {
        /// <summary>
        /// Verifies the digital signature of a strong-named managed component without explicitly loading the file for signature verification.
        /// Ref: http://msdn.microsoft.com/en-us/library/vstudio/w93hkwtw.aspx
        /// </summary>
        /// <param name="wszFilePath">The wsz file path.</param>
        /// <param name="fForceVerification">if set to <c>true</c> [f force verification].</param>
        /// <param name="pfWasVerified">if set to <c>true</c> [pf was verified].</param>
        /// <returns>
        /// Valid:
        /// true: The strong name's signature was successfully verified.
        /// false: Could not verify the strong name's signature.
        /// </returns>
        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool StrongNameSignatureVerificationEx(string wszFilePath, bool fForceVerification, ref bool pfWasVerified);

        /// <summary>
        /// The Microsoft common language runtime token
        /// </summary>
        private static readonly Byte[] MsClrToken = { 0xb7, 0x7a, 0x5c, 0x56, 0x19, 0x34, 0xe0, 0x89 };

        /// <summary>
        /// The Microsoft .NET Framework token
        /// </summary>
        private static readonly Byte[] MsFxToken = { 0xb0, 0x3f, 0x5f, 0x7f, 0x11, 0xd5, 0x0a, 0x3a };

        /// <summary>
        /// The token for the JSON.NET library from Newtonsoft
        /// </summary>
        private static readonly Byte[] JsonToken = { 0x30, 0xAD, 0x4F, 0xE6, 0xB2, 0xA6, 0xAE, 0xED };

        /// <summary>
        /// Dictionary of the tokens for explicit assemblies. The tokens key the assembly name
        /// </summary>
        private static readonly Dictionary<string, Byte[]> ExpectedTokenDll = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { { "Newtonsoft.Json", JsonToken } };

        /// <summary>
        /// List of the tokens in Microsoft-signed libraries
        /// </summary>
        private static readonly List<Byte[]> ListOfExpectedTokens = new List<byte[]>();

        static StrongNameValidator()
        {
            //Add the tokens for the Microsoft-signed libraries to the array
            ListOfExpectedTokens.Add(MsClrToken);
            ListOfExpectedTokens.Add(MsFxToken);
        }

        /// <summary>
        /// Is the file signature valid?
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>
        /// true, if the was verified.. <c>false</c> otherwise.
        /// </returns>
        internal static bool IsValidStrongNameSignature(string filePath)
        {
            var pfWasVerified = false;
            return StrongNameSignatureVerificationEx(filePath, true, ref pfWasVerified);
        }

        /// <summary>
        /// Is the given assembly expected?
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <returns>
        ///   <c>true</c> if the assembly token matched an expected token <c>false</c> otherwise.
        /// </returns>
        internal static bool IsExpectedAssembly(Assembly assembly)
        {
            foreach (var expectedToken in ListOfExpectedTokens)
            {
                if (CheckToken(assembly, expectedToken))
                {
                    return true;
                }

                byte[] altToken;
                if (ExpectedTokenDll.TryGetValue(assembly.GetName().Name, out altToken))
                {
                    if (CheckToken(assembly, altToken))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks for a specific token in an assembly.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <param name="expectedToken">The expected token.</param>
        /// <returns>
        ///   <c>true</c> if [has token] [the specified assembly]; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">assembly;assembly</exception>
        private static bool CheckToken(Assembly assembly, Byte[] expectedToken)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException("assembly");
            }

            if (expectedToken == null)
            {
                throw new ArgumentNullException("expectedToken");
            }

            var assemblyToken = assembly.GetName().GetPublicKeyToken();
            if (assemblyToken == null)
            {
                return false;
            }

            if (assemblyToken.Length != expectedToken.Length)
            {
                return false;
            }

            for (var i = 0; i < assemblyToken.Length; i++)
            {
                if (assemblyToken[i] != expectedToken[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
