/*
 * Defines the hook that seals and unseals stored identity key files, along with an implementation
 * that passes the bytes through as they are.
 */
namespace RemoteConnect.Core.Crypto;

/// Returns the data unchanged.
public sealed class PassthroughProtector : ISecretProtector
{
    public static readonly PassthroughProtector Instance = new();

    public byte[] Protect(byte[] plain) => plain;

    public byte[] Unprotect(byte[] sealedData) => sealedData;
}
