/*
 * Produces the values checked when pairing a viewer: a random salt, a hashed password verifier,
 * and an HMAC proof that binds a transcript to the session's shared secret and the pairing secret.
 */
using System.Security.Cryptography;
using System.Text;

namespace RemoteConnect.Core.Crypto;

public static class Pairing
{
    public static byte[] MakeSalt() => RandomNumberGenerator.GetBytes(16);

    /// Recorded on the host at pairing. The raw password never persists.
    public static string Verifier(string password) =>
        Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes("remoteconnect-access:" + password)));

    /// Host pairing proof over the transcript, keyed by the shared secret and the pairing secret.
    public static byte[] Proof(byte[] sharedSecret, byte[] salt, string secret, byte[] transcript)
    {
        // The pairing secret goes into the HKDF info, so a different secret, salt or shared secret
        // yields a different 32-byte HMAC key.
        var key = Curve25519.Hkdf(sharedSecret, salt, Encoding.UTF8.GetBytes("remoteconnect-pair:" + secret));
        return HMACSHA256.HashData(key, transcript);
    }

    public static bool Verify(byte[] proof, byte[] sharedSecret, byte[] salt, string secret, byte[] transcript) =>
        CryptographicOperations.FixedTimeEquals(Proof(sharedSecret, salt, secret, transcript), proof);
}
