// Portal stand-in: the site's side of the protocol (the real portal is a server that is not to be
// had). It holds a site key and a certificate issued by the stand-in TAC CA (stubs/pki), writes the
// settings.xml entry that approves the site (in place of the user's approval through the GUI),
// encrypts command parameters as a site does and decrypts the core's answers.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn.Portal
{
    public static class Site
    {
        /// <summary>The site's Guid: the name of the key its parameters' session keys are wrapped under.</summary>
        public const string Guid = "5B1C7F0E9D2A4E6B8C3D1F2A4B6C8D0E";

        /// <summary>The salt the core appends to an answer before hashing it.</summary>
        public const string HashSalt = "REPLACE_WITH_RESPONSE_HASH_SALT";

        private static X509Certificate2 _certificate;

        /// <summary>The site certificate, with its private key.</summary>
        public static X509Certificate2 Certificate
        {
            get
            {
                if (_certificate == null)
                {
                    using (var stream = typeof(Site).Assembly.GetManifestResourceStream("site.pfx"))
                    using (var buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        _certificate = new X509Certificate2(buffer.ToArray(), string.Empty, X509KeyStorageFlags.Exportable);
                    }
                }

                return _certificate;
            }
        }

        /// <summary>
        /// Writes the entry that approves a site into settings.xml in the host folder, replacing any
        /// entry of the same address, in the format the core's SiteDataManager reads.
        /// </summary>
        public static void Approve(string hostFolder, string address, int approveState, DateTime approveDateUtc, int approvePeriod, string guid, byte[] certificate)
        {
            Directory.CreateDirectory(hostFolder);
            string path = Path.Combine(hostFolder, "settings.xml");
            var document = new XmlDocument();

            if (File.Exists(path))
            {
                document.Load(path);
            }

            if (document.SelectSingleNode("/root/users") == null)
            {
                document.LoadXml("<root><users /></root>");
            }

            XmlNode user = document.SelectSingleNode("/root/users/user[id='']")
                           ?? document.SelectSingleNode("/root/users").AppendChild(document.CreateElement("user"));
            XmlNode sites = user.SelectSingleNode("sites");

            if (sites == null)
            {
                user.AppendChild(document.CreateElement("id"));
                sites = user.AppendChild(document.CreateElement("sites"));
            }

            address = address.TrimEnd('/') + "/";

            foreach (XmlNode old in sites.SelectNodes("site[address='" + address + "']"))
            {
                sites.RemoveChild(old);
            }

            XmlElement site = document.CreateElement("site");
            Add(site, "guid", guid);
            Add(site, "address", address);
            Add(site, "approveDate", approveDateUtc.ToString("O"));
            Add(site, "approveState", approveState.ToString());
            Add(site, "approvePeriod", approvePeriod.ToString());
            site.AppendChild(document.CreateElement("cert")).AppendChild(document.CreateCDataSection(Convert.ToBase64String(certificate)));
            Add(site, "certRecheck", DateTime.UtcNow.ToString("O"));
            sites.AppendChild(site);
            document.Save(path);
        }

        private static void Add(XmlElement parent, string name, string text)
        {
            parent.AppendChild(parent.OwnerDocument.CreateElement(name)).InnerText = text;
        }

        /// <summary>
        /// Encrypts a text for the core: AES-256 under a new session key, the session key wrapped
        /// (AES key wrap) under the SHA-256 of the Guid, named by the Guid. Returns the Base64 of the XML.
        /// </summary>
        public static string Encrypt(string text, string guid)
        {
            using (var sessionKey = new RijndaelManaged { KeySize = 256 })
            using (var keyEncryptionKey = new RijndaelManaged())
            using (var sha256 = SHA256.Create())
            {
                keyEncryptionKey.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(guid));

                var encryptedKey = new EncryptedKey();
                encryptedKey.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256KeyWrapUrl);
                encryptedKey.KeyInfo.AddClause(new KeyInfoName(guid));
                encryptedKey.CipherData = new CipherData(EncryptedXml.EncryptKey(sessionKey.Key, keyEncryptionKey));

                var encryptedData = new EncryptedData();
                encryptedData.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url);
                encryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
                encryptedData.CipherData = new CipherData(new EncryptedXml().EncryptData(Encoding.UTF8.GetBytes(text), sessionKey));

                return Convert.ToBase64String(Encoding.UTF8.GetBytes(encryptedData.GetXml().OuterXml));
            }
        }

        /// <summary>
        /// The JSON a site sends as encrypted command parameters.
        /// </summary>
        public static string WrapParameters(string json, string guid = Guid)
        {
            return JsonConvert.SerializeObject(new { EncryptedData = Encrypt(json, guid), DataHash = Hash(json) });
        }

        /// <summary>
        /// Decrypts an EncryptedData XML that the core encrypted to the site certificate.
        /// </summary>
        public static string DecryptXml(string xml)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            var encryptedData = new EncryptedData();
            encryptedData.LoadXml(document.DocumentElement);

            EncryptedKey encryptedKey = null;

            foreach (object clause in encryptedData.KeyInfo)
            {
                encryptedKey = encryptedKey ?? (clause as KeyInfoEncryptedKey)?.EncryptedKey;
            }

            var rsa = (RSA)Certificate.PrivateKey;
            bool oaep = encryptedKey.EncryptionMethod.KeyAlgorithm == EncryptedXml.XmlEncRSAOAEPUrl;

            using (var sessionKey = new RijndaelManaged())
            {
                sessionKey.Key = EncryptedXml.DecryptKey(encryptedKey.CipherData.CipherValue, rsa, oaep);
                return Encoding.UTF8.GetString(new EncryptedXml().DecryptData(encryptedData, sessionKey));
            }
        }

        /// <summary>
        /// Decrypts an answer body {"EncryptedData": ..., "DataHash": ...} and checks its hash.
        /// </summary>
        public static string DecryptAnswer(string body)
        {
            var answer = JObject.Parse(body);
            string text = DecryptXml(Encoding.UTF8.GetString(Convert.FromBase64String((string)answer["EncryptedData"])));

            if (answer["DataHash"] != null && (string)answer["DataHash"] != Hash(text))
            {
                throw new InvalidDataException("The answer's DataHash does not match its content.");
            }

            return text;
        }

        /// <summary>
        /// The SHA-256 (upper-case hex) of the text with the salt appended.
        /// </summary>
        public static string Hash(string text)
        {
            using (var sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(text + HashSalt))).Replace("-", string.Empty);
            }
        }
    }
}
