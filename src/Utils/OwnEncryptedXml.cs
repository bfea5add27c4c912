using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Security.Policy;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    /// <summary>
    /// Own XML encryption.
    /// </summary>
    /// <remarks>
    /// https://msdn.microsoft.com/en-us/library/system.security.cryptography.xml.encryptedxml.getdecryptionkey(v=vs.110).aspx
    /// </remarks>
    class OwnEncryptedXml : EncryptedXml
    {
        #region Constructors

        /// <summary>
        /// Create a new instance of the System.Security.Cryptography.Xml.EncryptedXml class.
        /// </summary>
        /// <remarks>MSDN: Use this constructor when you do not want to decrypt encrypted sections but instead just want to traverse the tree.</remarks>
        public OwnEncryptedXml()
        {
        }

        /// <summary>
        /// Create a new instance of the System.Security.Cryptography.Xml.EncryptedXml class.
        /// </summary>
        /// <param name="document">The System.Xml.XmlDocument that represents the current XML context.</param>
        /// <remarks>MSDN: Use this constructor when you want to process the entire XML tree looking for encrypted sections. The parser stops on the first one it finds.</remarks>
        public OwnEncryptedXml(XmlDocument document)
            : base(document)
        {
        }

        /// <summary>
        /// Create a new instance of the System.Security.Cryptography.Xml.EncryptedXml class.
        /// </summary>
        /// <param name="document">The System.Xml.XmlDocument that represents the current XML context.</param>
        /// <param name="evidence">The System.Security.Policy.Evidence class used to make security decisions.</param>
        public OwnEncryptedXml(XmlDocument document, Evidence evidence)
            : base(document, evidence)
        {
        }

        #endregion

        public override SymmetricAlgorithm GetDecryptionKey(EncryptedData encryptedData, string symmetricAlgorithmUri)
        {
            if (encryptedData == null)
            {
                throw new ArgumentNullException("encryptedData");
            }

            // If there is no key info in the encrypted data, we assume it is not encrypted with a
            // symmetric key that we can retrieve from the key info clause. GetDecryptionKey returning null
            // means the symmetric key is not available.
            if (encryptedData.KeyInfo == null)
            {
                return null;
            }

            byte[] key = null;

            // Try to get a decryption key ...
            IEnumerator keyInfoEnum = encryptedData.KeyInfo.GetEnumerator();
            EncryptedKey ek = null;
            while (keyInfoEnum.MoveNext())
            {
                KeyInfoEncryptedKey kiEncryptedKey = keyInfoEnum.Current as KeyInfoEncryptedKey;
                if (kiEncryptedKey != null)
                {
                    ek = kiEncryptedKey.EncryptedKey;
                    break;
                }
            }

            if (ek != null)
            {
                key = DecryptEncryptedKey(ek);
                if (key == null)
                    throw new CryptographicException("Decryption key is missing.");
                var res = new OwnRijndaelCryptoServiceProvider();
                res.Key = key;
                return res;
            }

            return null;
        }
    }
}
