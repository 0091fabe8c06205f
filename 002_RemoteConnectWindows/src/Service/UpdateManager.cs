/*
 * Keeps the service current from a signed release feed. A timer triggers CheckAsync, which fetches
 * and verifies the manifest, picks the release built for this process's architecture, and keeps it
 * in Available when it is newer than the running version. InstallAsync then fetches the manifest
 * again, downloads the file, checks its SHA-256 against the manifest, stages it in a new folder
 * under the data directory and starts it as a quiet setup. Both operations share one semaphore, so
 * a check and an install never overlap, and each state change goes through Set, which raises
 * Changed.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using RemoteConnect.Core.Update;
using RemoteConnect.Windows.Infrastructure;

namespace RemoteConnect.Windows.Service;

internal sealed class UpdateManager : IDisposable
{
    public enum State { Idle, Checking, UpToDate, Downloading, Installing, Failed }

    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(15);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Taken with a zero timeout, so a call that arrives while a check or install is running
    /// returns at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);
    private readonly Timer _timer;

    public UpdateManager()
    {
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RemoteConnect-Windows/" + AppPaths.Version);
        // The first check runs one minute after construction, then every 15 minutes. The task is
        // discarded because CheckAsync catches its own errors.
        _timer = new Timer(_ => _ = CheckAsync(), null, TimeSpan.FromMinutes(1), CheckInterval);
    }

    /// <summary>The release waiting to be installed, if the last check found one.</summary>
    public UpdateManifest.Release? Available { get; private set; }
    public State Current { get; private set; }
    public event Action? Changed;

    /// <summary>Check for a newer release. Safe to call any time.</summary>
    public async Task CheckAsync()
    {
        if (!await _busy.WaitAsync(0)) return;
        try
        {
            Set(State.Checking);
            var manifest = await FetchManifestAsync(_http);
            // Any process architecture other than x86, Arm64 included, gets the manifest's Windows
            // entry; an x86 process gets WindowsX86.
            var mine = ForThisPC(manifest);
            Available = mine is not null && UpdateManifest.IsNewer(mine.Version, AppPaths.Version) ? mine : null;
            Log.Info(Available is null ? "update check: up to date" : $"update available: {Available.Version}");
            // A found update leaves the state at Idle with Available set, rather than UpToDate.
            Set(Available is null ? State.UpToDate : State.Idle);
        }
        catch (Exception e)
        {
            Log.Warn("update check failed: " + e.Message);
            Set(State.Failed, e.Message);
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>The release built for this PC's architecture.</summary>
    public static UpdateManifest.Release? ForThisPC(UpdateManifest manifest) =>
        RuntimeInformation.ProcessArchitecture != Architecture.X86 ? manifest.Windows : manifest.WindowsX86;

    // the signed release feed; both requests bypass caches
    public static async Task<UpdateManifest> FetchManifestAsync(HttpClient http)
    {
        var feed = await http.GetByteArrayAsync(NoCache("https://obdanex.com/version.json"));
        var signature = await http.GetStringAsync(NoCache("https://obdanex.com/version.json.sig"));
        // The feed bytes go to UpdateManifest.Verify together with the signature and the embedded
        // key. An exception from either fetch or from Verify ends the calling check or install in
        // Failed.
        return UpdateManifest.Verify(feed, signature, UpdateManifest.ReleasePublicKey);
    }

    public static string ReopenMarker => Path.Combine(AppPaths.DataDir, "reopen-window");

    /// <summary>Download, verify against the signed manifest, then let the new installer take over.</summary>
    /// <param name="reopenWindow">the installer reopens the app's window once it has put the files in place</param>
    public async Task InstallAsync(bool reopenWindow = false)
    {
        // Does nothing when no release is on offer or when another check or install holds the
        // semaphore.
        if (Available is null || !await _busy.WaitAsync(0)) return;
        try
        {
            Set(State.Downloading);
            // the check and the install are different requests; the file is only good for
            // the release that was on offer when that one was checked
            var release = ForThisPC(await FetchManifestAsync(_http));
            // If the fresh manifest no longer offers a newer release, the offer is withdrawn and
            // nothing is downloaded.
            if (release is null || !UpdateManifest.IsNewer(release.Version, AppPaths.Version))
            {
                Available = null;
                Set(State.UpToDate);
                return;
            }
            Available = release;

            var bytes = await _http.GetByteArrayAsync(release.Url);
            // ToHexString yields upper-case hex, so the comparison ignores case and accepts a
            // lower-case hash in the manifest.
            if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("downloaded file does not match the signed manifest");

            var folder = FreshStagingDirectory();
            var path = Path.Combine(folder, "RemoteConnect.exe");
            // CreateNew fails if the name already exists, and FileShare.None keeps other handles
            // out while the bytes are written.
            await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await file.WriteAsync(bytes);
            // The staged file is read back and hashed again, so what gets started is what was
            // checked, not only what was downloaded.
            if (!Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path)))
                .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("staged file changed after download");

            Set(State.Installing);
            Log.Info($"installing update {release.Version} from {path}");
            // The semaphore is released as soon as the process has started. The state stays
            // Installing, since nothing here waits for the installer.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path,
                reopenWindow ? "--setup --quiet --reopen" : "--setup --quiet")
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder
            });
        }
        catch (Exception e)
        {
            Log.Error("update install failed", e);
            Set(State.Failed, e.Message);
        }
        finally
        {
            _busy.Release();
        }
    }

    private static string FreshStagingDirectory()
    {
        // Removes leftover staging folders. A reparse point is deleted without recursion, so only
        // the link goes and not the contents of its target, and any folder that cannot be deleted
        // is skipped.
        foreach (var folder in Directory.GetDirectories(AppPaths.DataDir, "update*"))
        {
            try
            {
                var old = new DirectoryInfo(folder);
                if (old.Attributes.HasFlag(FileAttributes.ReparsePoint)) old.Delete();
                else old.Delete(true);
            }
            catch (Exception)
            {
            }
        }

        var dir = new DirectoryInfo(Path.Combine(AppPaths.DataDir, "update-" + Guid.NewGuid().ToString("N")));
        dir.Create(Installer.ProtectedAcl(false));
        // Refresh reloads the attributes after creation, so the reparse-point check below sees the
        // directory as it now is.
        dir.Refresh();
        var owner = dir.GetAccessControl().GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
        var system = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
        var admins = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
        // The folder is used only if it is a real directory owned by SYSTEM or by the
        // Administrators group; otherwise the throw ends the install in Failed.
        if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint) || (owner != system && owner != admins))
            throw new IOException("update folder is not protected");
        return dir.FullName;
    }

    /// <summary>
    /// The value is whole Unix seconds, so two calls within the same second produce the same URL.
    /// </summary>
    private static string NoCache(string url) => $"{url}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
    /// <summary>
    /// A non-failing state passes no error, so Error is cleared. Changed runs on the thread that
    /// made the change, which for timer checks is a thread-pool thread.
    /// </summary>
    private void Set(State state, string? error = null) { Current = state; Error = error; Changed?.Invoke(); }
    public string? Error { get; private set; }

    public void Dispose() { _timer.Dispose(); _http.Dispose(); }
}
