/*
 * Wraps BouncyCastle's ML-KEM-768 so that callers trade only byte arrays. Keypair makes a fresh
 * pair, and Encaps takes a public key and gives a ciphertext together with a shared secret. Decaps
 * gives that same secret back from the ciphertext and the secret key. Each call builds its own
 * generator or KEM object from the one shared parameter set, so no state carries between calls.
 */
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Altalix.Core.Security
{
    /// <summary>
    /// ML-KEM-768 (FIPS 203) from BouncyCastle. Keys travel as their raw encodings: a 1184-byte
    /// public key and a 2400-byte secret key.
    /// </summary>
    public static class Kyber768
    {
        private static readonly MLKemParameters Parameters = MLKemParameters.ml_kem_768;

        public static (byte[] publicKey, byte[] secretKey) Keypair()
        {
            var generator = new MLKemKeyPairGenerator();
            generator.Init(new MLKemKeyGenerationParameters(new SecureRandom(), Parameters));
            var pair = generator.GenerateKeyPair();

            var pk = (MLKemPublicKeyParameters)pair.Public;
            var sk = ((MLKemPrivateKeyParameters)pair.Private)
                .WithPreferredFormat(MLKemPrivateKeyParameters.Format.EncodingOnly);

            return (pk.GetEncoded(), sk.GetEncoded());
        }

        public static (byte[] ciphertext, byte[] sharedSecret) Encaps(byte[] publicKey)
        {
            var encapsulator = new MLKemEncapsulator(Parameters);
            encapsulator.Init(MLKemPublicKeyParameters.FromEncoding(Parameters, publicKey));

            // Sizes come from the encapsulator: for ML-KEM-768 a 1088-byte ciphertext and a
            // 32-byte shared secret.
            byte[] ciphertext = new byte[encapsulator.EncapsulationLength];
            byte[] sharedSecret = new byte[encapsulator.SecretLength];
            encapsulator.Encapsulate(ciphertext, 0, ciphertext.Length, sharedSecret, 0, sharedSecret.Length);

            return (ciphertext, sharedSecret);
        }

        public static byte[] Decaps(byte[] ciphertext, byte[] secretKey)
        {
            var decapsulator = new MLKemDecapsulator(Parameters);
            decapsulator.Init(MLKemPrivateKeyParameters.FromEncoding(Parameters, secretKey));

            byte[] sharedSecret = new byte[decapsulator.SecretLength];
            // ML-KEM decapsulation doesn't throw on a changed or mismatched ciphertext: it yields
            // a different secret, so the mismatch only shows when what that secret protects fails
            // to decrypt.
            decapsulator.Decapsulate(ciphertext, 0, ciphertext.Length, sharedSecret, 0, sharedSecret.Length);

            return sharedSecret;
        }
    }
}
