/*
 * Creates and loads the current user's key pair in the per-user folder. The public key is stored
 * as raw bytes, and the secret key is sealed with AES-GCM under a random 32-byte master key file
 * kept beside it. Every load calls EnsureKeys first, so the files appear on first use, and a
 * sealed secret key opens only with the master key that sealed it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Altalix.Core.Security;

namespace Altalix.Core.Storage
{
    public static class KeyStore
    {
        private static string Dir => AppState.CurrentUserRootDir;

        private static string SkFile => Path.Combine(Dir, "kyber768.sk.protected");
        private static string PkFile => Path.Combine(Dir, "kyber768.pk");
        private static string MasterKeyFile => Path.Combine(Dir, "keystore.master");

        public static void EnsureKeys()
        {
            Directory.CreateDirectory(Dir);

            // Only the two key files are checked: if either is missing, both are regenerated and
            // overwrite what was there, and an existing master key file is reused to seal the new
            // secret key.
            if (File.Exists(PkFile) && File.Exists(SkFile))
                return;

            var (pk, sk) = Kyber768.Keypair();

            File.WriteAllBytes(PkFile, pk);

            byte[] protectedSk = ProtectSecretKey(sk);
            File.WriteAllBytes(SkFile, protectedSk);

            EnsureMasterKeyPermissions();
        }

        public static byte[] LoadPublicKey()
        {
            EnsureKeys();
            byte[] pk = File.ReadAllBytes(PkFile);

            // The size check rejects truncated or foreign files: 1184 bytes is the only public key
            // length accepted here, and 2400 the only secret key length below.
            if (pk.Length != 1184)
                throw new Exception($"Public key length invalid: {pk.Length}");

            return pk;
        }

        public static byte[] LoadPrivateKey()
        {
            EnsureKeys();
            byte[] protectedSk = File.ReadAllBytes(SkFile);
            byte[] sk = UnprotectSecretKey(protectedSk);

            if (sk.Length != 2400)
                throw new Exception($"Secret key length invalid: {sk.Length}");

            return sk;
        }

        public static byte[] LoadKyberPublicKey() => LoadPublicKey();
        public static byte[] LoadKyberSecretKey() => LoadPrivateKey();

        public static void ResetKeys()
        {
            // Each delete swallows its own failure so the others still run. EnsureKeys then writes
            // a new pair and, when the master key file was removed, a new master key.
            try { if (File.Exists(PkFile)) File.Delete(PkFile); } catch { }
            try { if (File.Exists(SkFile)) File.Delete(SkFile); } catch { }
            try { if (File.Exists(MasterKeyFile)) File.Delete(MasterKeyFile); } catch { }

            EnsureKeys();
        }

        private static byte[] ProtectSecretKey(byte[] secretKey)
        {
            byte[] masterKey = GetOrCreateMasterKey();
            byte[] entropy = Entropy();
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] cipher = new byte[secretKey.Length];
            byte[] tag = new byte[16];

            using (var aesGcm = new AesGcm(masterKey, 16))
            {
                aesGcm.Encrypt(nonce, secretKey, cipher, tag, entropy);
            }

            // The layout is version byte 1, then nonce, tag and ciphertext; AES-GCM keeps the
            // ciphertext the same length as the plaintext. A 2400-byte secret key gives 1 + 12 +
            // 16 + 2400 = 2429 bytes.
            byte[] output = new byte[1 + 12 + 16 + cipher.Length];
            output[0] = 1; // version
            Buffer.BlockCopy(nonce, 0, output, 1, 12);
            Buffer.BlockCopy(tag, 0, output, 1 + 12, 16);
            Buffer.BlockCopy(cipher, 0, output, 1 + 12 + 16, cipher.Length);

            return output;
        }

        private static byte[] UnprotectSecretKey(byte[] protectedSk)
        {
            // 29 bytes is the header alone, so anything shorter cannot be parsed.
            if (protectedSk == null || protectedSk.Length < 1 + 12 + 16)
                throw new Exception("Protected secret key data is invalid.");

            byte version = protectedSk[0];
            if (version != 1)
                throw new Exception($"Unsupported protected secret key version: {version}");

            byte[] nonce = new byte[12];
            byte[] tag = new byte[16];
            byte[] cipher = new byte[protectedSk.Length - 1 - 12 - 16];

            Buffer.BlockCopy(protectedSk, 1, nonce, 0, 12);
            Buffer.BlockCopy(protectedSk, 1 + 12, tag, 0, 16);
            Buffer.BlockCopy(protectedSk, 1 + 12 + 16, cipher, 0, cipher.Length);

            byte[] plain = new byte[cipher.Length];
            byte[] masterKey = GetOrCreateMasterKey();
            byte[] entropy = Entropy();

            using (var aesGcm = new AesGcm(masterKey, 16))
            {
                // Throws a CryptographicException when the tag does not match, which happens if
                // the file, the master key or the Entropy text differs from the one used to seal
                // it.
                aesGcm.Decrypt(nonce, cipher, tag, plain, entropy);
            }

            return plain;
        }

        /// <summary>
        /// If the master key file is absent, a new one is made, so a secret key whose master key
        /// was lost fails in Decrypt rather than here.
        /// </summary>
        private static byte[] GetOrCreateMasterKey()
        {
            Directory.CreateDirectory(Dir);

            if (File.Exists(MasterKeyFile))
            {
                byte[] mk = File.ReadAllBytes(MasterKeyFile);
                if (mk.Length != 32)
                    throw new Exception($"Master key length invalid: {mk.Length}");

                return mk;
            }

            byte[] newMk = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(MasterKeyFile, newMk);
            EnsureMasterKeyPermissions();
            return newMk;
        }

        private static void EnsureMasterKeyPermissions()
        {
            try
            {
                if (File.Exists(MasterKeyFile))
                {
                    // Limits the file to owner read and write on Linux and macOS. On other
                    // systems, and on any error, the file keeps its default permissions.
                    if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
                    {
                        File.SetUnixFileMode(MasterKeyFile,
                            UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Passed to AES-GCM as associated data: it is not stored in the file but must match
        /// exactly at decryption.
        /// </summary>
        private static byte[] Entropy()
        {
            return System.Text.Encoding.UTF8.GetBytes("AltalixWin-Kyber768-KeyStore-v1");
        }
    }
}
