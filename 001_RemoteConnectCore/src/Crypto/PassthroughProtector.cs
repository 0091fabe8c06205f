/*
 * The ISecretProtector that leaves stored key files unsealed, passing the bytes through as they
 * are.
 */
namespace RemoteConnect.Core.Crypto;

/// Returns the data unchanged.
public sealed class PassthroughProtector : ISecretProtector
{
    public static readonly PassthroughProtector Instance = new();

    public byte[] Protect(byte[] plain) => plain;

    public byte[] Unprotect(byte[] sealedData) => sealedData;
}
