using System.Security.Cryptography;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    /// <summary>
    /// Rijndael (AES) that does not depend on the platform's crypto service providers being present or allowed.
    /// </summary>
    /// <remarks>
    /// It is a Rijndael, so that XML encryption takes it as an AES key-encryption key.
    /// </remarks>
    internal sealed class OwnRijndaelCryptoServiceProvider : Rijndael
    {
        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            using (var algorithm = CreateAlgorithm())
            {
                return algorithm.CreateEncryptor(rgbKey, rgbIV);
            }
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            using (var algorithm = CreateAlgorithm())
            {
                return algorithm.CreateDecryptor(rgbKey, rgbIV);
            }
        }

        public override void GenerateKey()
        {
            KeyValue = RandomBytes(KeySizeValue / 8);
        }

        public override void GenerateIV()
        {
            IVValue = RandomBytes(BlockSizeValue / 8);
        }

        private RijndaelManaged CreateAlgorithm()
        {
            return new RijndaelManaged
            {
                BlockSize = BlockSizeValue,
                FeedbackSize = FeedbackSizeValue,
                Mode = ModeValue,
                Padding = PaddingValue
            };
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];

            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(bytes);
            }

            return bytes;
        }
    }
}
