/*
 * Computes SHA-256 by forwarding to an owned SHA256Managed. The base HashAlgorithm calls HashCore
 * for each chunk, which feeds the inner instance and asks for no output copy. HashFinal closes the
 * inner instance with an empty final block and returns its digest, and Dispose disposes the inner
 * instance too.
 */
using System.Security.Cryptography;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    /// <summary>
    /// SHA-256 that does not depend on the platform's crypto service providers being present or allowed.
    /// </summary>
    internal sealed class OwnSha256CryptoServiceProvider : SHA256
    {
        private readonly SHA256Managed _algorithm = new SHA256Managed();

        public override void Initialize()
        {
            _algorithm.Initialize();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            _algorithm.TransformBlock(array, ibStart, cbSize, null, 0);
        }

        protected override byte[] HashFinal()
        {
            _algorithm.TransformFinalBlock(new byte[0], 0, 0);
            return _algorithm.Hash;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _algorithm.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
