/*
 * Secrets sealed with the Windows data protection API: the machine-wide scope for the service's
 * identity, trust and password files, the user's scope for the viewer's own store.
 */
using System.Security.Cryptography;
using RemoteConnect.Core.Crypto;

namespace RemoteConnect.Windows.Infrastructure;

internal sealed class DpapiProtector(DataProtectionScope scope) : ISecretProtector
{
    public static readonly DpapiProtector Instance = new(DataProtectionScope.LocalMachine);

    public byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, null, scope);

    public byte[] Unprotect(byte[] sealedData) => ProtectedData.Unprotect(sealedData, null, scope);
}

internal static class UserDpapiProtector
{
    public static readonly DpapiProtector Instance = new(DataProtectionScope.CurrentUser);
}
