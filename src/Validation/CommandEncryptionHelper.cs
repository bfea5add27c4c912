using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using BelvoVik.Tac.ClientServices.Core.Utils;

namespace BelvoVik.Tac.ClientServices.Core.Validation
{
    /// <summary>
    /// Encrypts texts for a site and decrypts the texts a site sends, with XML encryption.
    /// </summary>
    internal static class CommandEncryptionHelper
    {
        /// <summary>
        /// Encrypts the text for the site: the text under a new AES-256 session key, the session key
        /// under the RSA key of the site certificate.
        /// </summary>
        /// <returns>The XML of the EncryptedData element.</returns>
        public static string Encrypt(string text, SiteEntry siteEntry)
        {
            var rsa = (RSA)siteEntry.CertificateObj.PublicKey.Key;

            using (var sessionKey = new OwnRijndaelCryptoServiceProvider())
            {
                var encryptedKey = new EncryptedKey();
                encryptedKey.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSAOAEPUrl);
                encryptedKey.CipherData = new CipherData(EncryptedXml.EncryptKey(sessionKey.Key, rsa, true));

                var encryptedData = new EncryptedData();
                encryptedData.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url);
                encryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
                encryptedData.CipherData = new CipherData(new EncryptedXml().EncryptData(Encoding.UTF8.GetBytes(text), sessionKey));

                return encryptedData.GetXml().OuterXml;
            }
        }

        /// <summary>
        /// Decrypts what the site sent: the Base64 of an EncryptedData element whose session key is
        /// wrapped under the key named by the site's Guid, which is the SHA-256 of that Guid.
        /// </summary>
        /// <exception cref="SecurityException">The site entry is not valid now.</exception>
        public static string Decrypt(string base64EncryptedXml, SiteEntry siteEntry)
        {
            if (siteEntry == null)
            {
                throw new ArgumentNullException("siteEntry");
            }

            if (!siteEntry.IsValidEntry())
            {
                throw new SecurityException("The site entry of \"" + siteEntry.Address + "\" is not valid now.");
            }

            var document = new XmlDocument();
            document.XmlResolver = null;
            document.PreserveWhitespace = true;
            document.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(base64EncryptedXml)));

            var encryptedData = new EncryptedData();
            encryptedData.LoadXml(document.DocumentElement);

            using (var keyEncryptionKey = new OwnRijndaelCryptoServiceProvider())
            using (var sha256 = new OwnSha256CryptoServiceProvider())
            {
                keyEncryptionKey.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(siteEntry.Guid));

                var encryptedXml = new OwnEncryptedXml(document);
                encryptedXml.AddKeyNameMapping(siteEntry.Guid, keyEncryptionKey);

                using (SymmetricAlgorithm sessionKey = encryptedXml.GetDecryptionKey(encryptedData, null))
                {
                    if (sessionKey == null)
                    {
                        throw new CryptographicException("The encrypted data holds no key for this site.");
                    }

                    return Encoding.UTF8.GetString(encryptedXml.DecryptData(encryptedData, sessionKey));
                }
            }
        }
    }
}
