/*
 * Wraps BouncyCastle's X25519 and Ed25519 primitives as small key classes. AgreementKey computes
 * shared secrets for key exchange, SigningKey produces signatures, and the static Verify checks a
 * signature against a raw public key. Both key types can be generated from one shared SecureRandom
 * or rebuilt from the bytes that Raw returns, so a stored key comes back as the same key. Hkdf
 * turns a raw shared secret into fixed-length keys with HKDF over SHA-256.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace RemoteConnect.Core.Crypto
{
    public static class Curve25519
    {
        private static readonly SecureRandom Random = new();

        public sealed class AgreementKey
        {
            private readonly X25519PrivateKeyParameters _key;

            /// <summary>
            /// Reads 32 bytes starting at offset 0 of raw, the same form that Raw returns.
            /// </summary>
            public AgreementKey(byte[] raw) => _key = new X25519PrivateKeyParameters(raw, 0);

            private AgreementKey(X25519PrivateKeyParameters key) => _key = key;

            public static AgreementKey Generate() => new(new X25519PrivateKeyParameters(Random));

            public byte[] Raw => _key.GetEncoded();

            public byte[] PublicKey => _key.GeneratePublicKey().GetEncoded();

            public byte[] SharedSecret(byte[] peerPublicKey)
            {
                // X25519 public keys are exactly 32 bytes, so any other length is refused before
                // BouncyCastle parses it.
                if (peerPublicKey.Length != 32)
                    throw new CryptographicException("bad X25519 public key length");

                var agreement = new X25519Agreement();
                agreement.Init(_key);
                var secret = new byte[agreement.AgreementSize];
                agreement.CalculateAgreement(new X25519PublicKeyParameters(peerPublicKey, 0), secret, 0);
                return secret;
            }
        }

        public sealed class SigningKey
        {
            private readonly Ed25519PrivateKeyParameters _key;

            public SigningKey(byte[] seed) => _key = new Ed25519PrivateKeyParameters(seed, 0);

            private SigningKey(Ed25519PrivateKeyParameters key) => _key = key;

            public static SigningKey Generate() => new(new Ed25519PrivateKeyParameters(Random));

            /// <summary>
            /// Raw is the 32-byte Ed25519 seed, which is what the seed constructor accepts.
            /// </summary>
            public byte[] Raw => _key.GetEncoded();

            public byte[] PublicKey => _key.GeneratePublicKey().GetEncoded();

            public byte[] Sign(byte[] message)
            {
                var signer = new Ed25519Signer();
                signer.Init(true, _key);
                signer.BlockUpdate(message, 0, message.Length);
                return signer.GenerateSignature();
            }
        }

        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            // Wrong key or signature lengths return false instead of throwing, so callers treat
            // them as a failed check.
            if (publicKey.Length != 32 || signature.Length != 64)
                return false;

            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }

        public static byte[] Hkdf(byte[] sharedSecret, byte[] salt, byte[] info, int length = 32) =>
            HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, length, salt, info);
    }
}
