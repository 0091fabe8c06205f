/*
 * Holds an optional access password as a verifier string from Pairing.Verifier, not the password
 * itself. The verifier is kept protected on disk and read once at construction. Verifier is null
 * when no file exists or the file cannot be read.
 */
using System.Text;

namespace RemoteConnect.Core.Crypto;

/// <summary>Optional access password, persisted protected.</summary>
public sealed class AccessPasswordStore
{
    private readonly string _path;
    private readonly ISecretProtector _protector;

    public string? Verifier { get; private set; }

    public AccessPasswordStore(string directory, ISecretProtector protector)
    {
        _path = Path.Combine(directory, "access-password.bin");
        _protector = protector;
        try
        {
            Verifier = File.Exists(_path)
                ? Encoding.UTF8.GetString(_protector.Unprotect(File.ReadAllBytes(_path)))
                : null;
        }
        catch { Verifier = null; } // corrupted/undecryptable file -> treated as unset
    }

    public void Set(string password)
    {
        var verifier = Pairing.Verifier(password);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        AtomicFile.Write(_path, _protector.Protect(Encoding.UTF8.GetBytes(verifier)));
        // Updated only after the write succeeds, so a failed write keeps the previous value.
        Verifier = verifier;
    }

    public void Clear()
    {
        // File.Delete does not throw for a missing file, so clearing an unset password is
        // harmless.
        File.Delete(_path);
        Verifier = null;
    }
}
