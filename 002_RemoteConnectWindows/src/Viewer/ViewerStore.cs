/*
 * Keeps the viewer's local state in one per-user folder: an identity and trust list built at
 * construction, a settings file of user-chosen names and last-use times, and a protector-encrypted
 * map of unlock passwords. The constructor creates the folder and loads both files, falling back
 * to empty maps when either can't be read. Each mutator changes the in-memory copy and then
 * rewrites that whole file. Write failures are only logged, so memory and disk can differ until
 * the next successful save.
 */
using System.Text.Json;
using RemoteConnect.Core.Crypto;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Tray;

namespace RemoteConnect.Windows.Viewer;

/// <summary>A computer we can reach, with a friendlier name if we made one.</summary>
internal sealed record Computer(string DeviceId, string Name, string Platform)
{
    /// <summary>
    /// Exact, case-sensitive match: a platform reported as "Windows" gives false.
    /// </summary>
    public bool IsWindows => Platform == "windows";
}

/// <summary>
/// Everything the viewer remembers: its identity, the computers it was paired with, and
/// what it calls each of them. Peers learn a computer's name on every connection, so a
/// name we rename survives reconnects: we keep our own map and prefer it.
/// </summary>
internal sealed class ViewerStore
{
    public static string Directory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DuoRemotes", "Viewer");

    public string ThumbnailDirectory => Path.Combine(Directory, "thumbnails");

    public DeviceIdentity Identity { get; }
    public TrustStore Trust { get; }

    public ViewerStore(ISecretProtector? protector = null)
    {
        protector ??= RemoteConnect.Windows.Infrastructure.UserDpapiProtector.Instance;
        _protector = protector;
        System.IO.Directory.CreateDirectory(Directory);
        var ownName = FriendlyName.ForCurrentUser() ?? Environment.MachineName;
        Identity = DeviceIdentity.LoadOrCreate(Directory, ownName, protector);
        Trust = new TrustStore(Directory, protector);
        try
        {
            // A missing or malformed file lands in the catch; a file holding just null
            // deserializes to null, hence the fallback.
            _settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(_settingsPath)) ?? new Settings();
        }
        catch (Exception)
        {
            _settings = new Settings();
        }
        try
        {
            // Decrypt first, then parse; a missing file and one the protector can't open both
            // leave an empty map.
            _unlock = JsonSerializer.Deserialize<Dictionary<string, string>>(
                protector.Unprotect(File.ReadAllBytes(_unlockPath))) ?? new Dictionary<string, string>();
        }
        catch (Exception)
        {
            _unlock = new Dictionary<string, string>();
        }
    }

    // ---------------------------------------------- unlock passwords -------

    private readonly ISecretProtector _protector;
    private Settings _settings;
    /// <summary>
    /// Field initializers run before the constructor body, so these paths are ready when it reads
    /// the files.
    /// </summary>
    private readonly string _settingsPath = Path.Combine(Directory, "settings.json");
    private readonly string _unlockPath = Path.Combine(Directory, "unlock.bin");
    private Dictionary<string, string> _unlock;

    public bool HasUnlockPassword(string deviceId) => _unlock.ContainsKey(deviceId);

    public string? UnlockPassword(string deviceId) => _unlock.GetValueOrDefault(deviceId);

    public void SetUnlockPassword(string deviceId, string? password)
    {
        // Null or empty clears the entry; the whole map is then re-encrypted and written, not just
        // this device.
        if (string.IsNullOrEmpty(password)) _unlock.Remove(deviceId);
        else _unlock[deviceId] = password;
        // Encrypted on disk.
        try
        {
            File.WriteAllBytes(_unlockPath,
                _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(_unlock)));
        }
        catch (Exception ex) { Log.Warn($"unlock passwords not saved: {ex.Message}"); }
    }

    // ---------------------------------------------------------------- names

    public IReadOnlyList<Computer> Computers =>
        Trust.All
            .OrderByDescending(p => _settings.LastUsed.GetValueOrDefault(p.DeviceId, p.PairedAt))
            .Select(p => new Computer(p.DeviceId, NameFor(p.DeviceId, p.DeviceName), p.Platform))
            .ToList();

    /// <summary>
    /// A name set through Rename wins; otherwise the name the computer reports for itself is used,
    /// which may be null.
    /// </summary>
    public string NameFor(string deviceId, string? ownName) =>
        _settings.Names.GetValueOrDefault(deviceId) ?? ownName;

    public void Rename(string deviceId, string name)
    {
        // Blank or whitespace-only input removes the override so NameFor falls back to the
        // computer's own name; otherwise "  Office  " is stored as "Office".
        if (string.IsNullOrWhiteSpace(name)) _settings.Names.Remove(deviceId);
        else _settings.Names[deviceId] = name.Trim();
        Save();
    }

    public void MarkUsed(string deviceId)
    {
        // UTC time of last use; the computer list sorts on it newest first, using the pairing time
        // for computers never used.
        _settings.LastUsed[deviceId] = DateTimeOffset.UtcNow;
        Save();
    }

    /// <summary>Remove a computer from this list and forget its key.</summary>
    public void Forget(string deviceId)
    {
        Trust.Remove(deviceId);
        _settings.Names.Remove(deviceId);
        _settings.LastUsed.Remove(deviceId);
        Save();
        // Only rewrites the encrypted file when there was a password to drop.
        if (HasUnlockPassword(deviceId)) SetUnlockPassword(deviceId, null);
        // File.Delete raises no error for a missing file; the catch covers a missing folder or a
        // file in use.
        try { File.Delete(Path.Combine(ThumbnailDirectory, deviceId + ".png")); }
        catch (Exception) { /* not cached */ }
    }

    private void Save()
    {
        try { File.WriteAllText(_settingsPath, JsonSerializer.Serialize(_settings)); }
        catch (Exception ex) { Log.Warn($"viewer settings not saved: {ex.Message}"); }
    }

    private sealed class Settings
    {
        /// <summary>
        /// Public setters let System.Text.Json fill these; a key absent from the file keeps the
        /// empty default.
        /// </summary>
        public Dictionary<string, string> Names { get; set; } = new();
        public Dictionary<string, DateTimeOffset> LastUsed { get; set; } = new();
    }
}
