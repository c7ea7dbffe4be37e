using System;
using System.Security.Cryptography;

namespace Encore.Encryption
{
    public enum EncryptionAlgorithm
    {
        Rijndael,
        Aes
    }

    /// <summary>
    /// Rijndael with a 128-bit block is AES, so both algorithms use the same cipher (CBC, PKCS7)
    /// and what one encrypts the other decrypts.
    /// </summary>
    public abstract class CryptoTransformer
    {
        public byte[] IV { get; set; }

        protected byte[] Transform(byte[] data, byte[] key, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = PadToLegalSize(key, aes.LegalKeySizes[0]);
                aes.IV = PadToLegalSize(IV, aes.LegalBlockSizes[0]);
                using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    return transform.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// A key or IV shorter than the cipher takes is padded with zero bytes to the next legal size.
        /// </summary>
        private static byte[] PadToLegalSize(byte[] value, KeySizes legalSizes)
        {
            int bits = legalSizes.MinSize;
            while (bits < value.Length * 8 && bits < legalSizes.MaxSize)
            {
                bits += Math.Max(legalSizes.SkipSize, 1);
            }
            byte[] padded = new byte[bits / 8];
            Array.Copy(value, padded, Math.Min(value.Length, padded.Length));
            return padded;
        }
    }

    public class Encryptor : CryptoTransformer
    {
        public Encryptor(EncryptionAlgorithm algorithm)
        {
        }

        public byte[] Encrypt(byte[] data, byte[] key)
        {
            return Transform(data, key, true);
        }
    }

    public class Decryptor : CryptoTransformer
    {
        public Decryptor(EncryptionAlgorithm algorithm)
        {
        }

        public byte[] Decrypt(byte[] data, byte[] key)
        {
            return Transform(data, key, false);
        }
    }
}
