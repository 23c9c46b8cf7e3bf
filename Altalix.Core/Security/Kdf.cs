using System;
using System.Security.Cryptography;

namespace Altalix.Core.Security
{
    public static class Kdf
    {
        /// <summary>
        /// HKDF (RFC 5869) with SHA-256. A null salt counts as no salt.
        /// </summary>
        public static byte[] HkdfSha256(byte[] ikm, byte[]? salt, byte[]? info, int length)
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, length, salt ?? Array.Empty<byte>(), info ?? Array.Empty<byte>());
        }
    }
}
