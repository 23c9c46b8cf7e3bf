using System;
using System.Security.Cryptography;

namespace Altalix.Core.Security
{
    public static class Crypto
    {
        private const int IvLength = 12;
        private const int TagLength = 16;

        /// <summary>
        /// AES-GCM with a fresh 12-byte IV. The 16-byte tag is appended to the ciphertext.
        /// </summary>
        public static (string cipherB64, string ivB64) EncryptAesGcm(byte[] key, byte[] plain)
        {
            byte[] iv = RandomNumberGenerator.GetBytes(IvLength);
            byte[] output = new byte[plain.Length + TagLength];

            using (var aesGcm = new AesGcm(key, TagLength))
            {
                aesGcm.Encrypt(iv, plain, output.AsSpan(0, plain.Length), output.AsSpan(plain.Length));
            }

            return (Convert.ToBase64String(output), Convert.ToBase64String(iv));
        }

        /// <summary>
        /// Throws when the key is wrong or the ciphertext or IV was changed.
        /// </summary>
        public static byte[] DecryptAesGcm(byte[] key, string cipherB64, string ivB64)
        {
            byte[] input = Convert.FromBase64String(cipherB64);
            byte[] iv = Convert.FromBase64String(ivB64);

            if (input.Length < TagLength)
                throw new Exception("Ciphertext is too short.");

            int plainLength = input.Length - TagLength;
            byte[] plain = new byte[plainLength];

            using (var aesGcm = new AesGcm(key, TagLength))
            {
                aesGcm.Decrypt(iv, input.AsSpan(0, plainLength), input.AsSpan(plainLength), plain);
            }

            return plain;
        }
    }
}
