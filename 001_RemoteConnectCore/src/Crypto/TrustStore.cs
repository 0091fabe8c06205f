/*
 * Keeps paired peers in a dictionary keyed by device id. The dictionary is loaded once in the
 * constructor by unprotecting a file through ISecretProtector, and the whole map is re-protected
 * and rewritten after every Trust, Remove or Clear. Brief approvals live only in memory, keyed by
 * the base64 of a signing key, each with a UTC expiry. Every public member takes the same lock, so
 * lookups, changes and file writes never interleave.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteConnect.Core.Crypto;

/// <summary>Long-term peer keys + brief approvals.</summary>
public sealed class TrustStore
{
    public sealed class Peer
    {
        [JsonPropertyName("deviceID")] public string DeviceId { get; set; } = "";
        [JsonPropertyName("deviceName")] public string DeviceName { get; set; } = "";
        [JsonPropertyName("agreementKey")] public byte[] AgreementKey { get; set; } = [];
        [JsonPropertyName("signingKey")] public byte[] SigningKey { get; set; } = [];
        [JsonPropertyName("pairedAt")] public DateTimeOffset PairedAt { get; set; }
        [JsonPropertyName("platform")] public string? Platform { get; set; }
    }

    private readonly string _path;
    private readonly ISecretProtector _protector;
    private readonly object _lock = new();
    private Dictionary<string, Peer> _peers;
    /// <summary>
    /// Expired entries are never pruned; they stay here and simply fail the expiry check. Only
    /// Clear empties this map.
    /// </summary>
    private readonly Dictionary<string, DateTime> _briefApprovals = new(); // base64(key) -> expiry

    public TrustStore(string directory, ISecretProtector protector)
    {
        _path = Path.Combine(directory, "trusted-peers.bin");
        _protector = protector;
        _peers = Load();
    }

    private Dictionary<string, Peer> Load()
    {
        if (!File.Exists(_path)) return new();
        try
        {
            var plain = _protector.Unprotect(File.ReadAllBytes(_path));
            return JsonSerializer.Deserialize<Dictionary<string, Peer>>(plain) ?? new();
        }
        catch { return new(); } // corrupted/undecryptable store -> empty
    }

    public void AllowBriefly(byte[] signingKey, TimeSpan? duration = null)
    {
        // Approving the same key again replaces its expiry. With the default, a call at 10:00 UTC
        // stays valid until 10:15 UTC.
        lock (_lock) _briefApprovals[Convert.ToBase64String(signingKey)] =
            DateTime.UtcNow + (duration ?? TimeSpan.FromMinutes(15));
    }

    public bool IsBrieflyAllowed(byte[] signingKey)
    {
        lock (_lock)
            return _briefApprovals.TryGetValue(Convert.ToBase64String(signingKey), out var expiry)
                   && expiry > DateTime.UtcNow;
    }

    public Peer? FindBySigningKey(byte[] signingKey)
    {
        lock (_lock)
            return _peers.Values.FirstOrDefault(p => p.SigningKey.AsSpan().SequenceEqual(signingKey));
    }

    public IReadOnlyList<Peer> All
    {
        // Returns a copied snapshot, newest pairing first, so callers can iterate without holding
        // the lock.
        get { lock (_lock) return [.. _peers.Values.OrderByDescending(p => p.PairedAt)]; }
    }

    public void Trust(string deviceId, string deviceName, byte[] agreementKey, byte[] signingKey, string? platform)
    {
        lock (_lock)
        {
            // Re-trusting an existing device id replaces its entry and resets PairedAt.
            _peers[deviceId] = new Peer
            {
                DeviceId = deviceId, DeviceName = deviceName,
                AgreementKey = agreementKey, SigningKey = signingKey,
                PairedAt = DateTimeOffset.UtcNow, Platform = platform,
            };
            // The in-memory change is already made, so if Persist throws, memory and disk disagree
            // until the next successful write.
            Persist();
        }
    }

    public void Remove(string deviceId)
    {
        lock (_lock) { _peers.Remove(deviceId); Persist(); }
    }

    public void Clear()
    {
        // Unlike Remove, this also drops every brief approval.
        lock (_lock) { _peers = new(); _briefApprovals.Clear(); Persist(); }
    }

    private void Persist()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        AtomicFile.Write(_path, _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(_peers)));
    }
}
