/*
 * Reversible sealing of secrets before they are written to disk.
 */
namespace RemoteConnect.Core.Crypto;

/// <summary>Protection for on-disk secrets.</summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] sealedData);
}
