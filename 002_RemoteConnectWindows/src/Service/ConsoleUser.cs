/*
 * Runs file operations as the user signed in at the console instead of as the service. ConsoleUser
 * gets that session's token and impersonates it. UserDownloadsStore resolves received-file paths
 * under that user's Downloads folder and keeps the token alive inside each TokenFile until the
 * transfer commits or is discarded. UserCopiedFiles reads the paths the session agent reports,
 * opening each file as the user. When nobody is signed in at the console, Token throws
 * FileStoreException, which the copied-files path turns into an empty list.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using RemoteConnect.Core.Host;
using RemoteConnect.Windows.Interop;

namespace RemoteConnect.Windows.Service;

/// <summary>
/// The person at the screen, not the service. The service is SYSTEM, so anything it
/// writes or copies lands in
/// <c>C:\Windows\System32\config\systemprofile\Desktop</c>, which nobody looks at. Files
/// and copied files belong in the logged-on user's own folders.
/// </summary>
internal static class ConsoleUser
{
    /// <summary>
    /// Not readonly because SHGetKnownFolderPath takes the ID by ref.
    /// </summary>
    private static Guid _downloads = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>
    /// The console session's token, or a <see cref="FileStoreException"/> if nobody is
    /// logged in there. The caller owns it and must dispose it.
    /// </summary>
    public static Microsoft.Win32.SafeHandles.SafeAccessTokenHandle Token()
    {
        var session = Native.WTSGetActiveConsoleSessionId();
        // WTSGetActiveConsoleSessionId returns uint.MaxValue when no session is attached to the
        // console.
        if (session == uint.MaxValue || !Native.WTSQueryUserToken(session, out var handle))
            throw new FileStoreException(FileTransferError.NoUser, "no one is signed in at the screen", null);
        return new(handle);
    }

    public static T Run<T>(Func<Microsoft.Win32.SafeHandles.SafeAccessTokenHandle, T> action)
    {
        using var token = Token();
        // The same token is also handed to the action, for calls such as Downloads that need it as
        // a handle. It is disposed when the action returns or throws.
        return WindowsIdentity.RunImpersonated(token, () => action(token));
    }

    /// <summary>For paths handed to another process (the URL opener).</summary>
    public static string Downloads(Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token)
    {
        // A nonzero HRESULT falls back to Downloads under the UserProfile folder that Environment
        // reports. On success, the shell-allocated string is copied and then freed with
        // FreeCoTaskMem.
        if (SHGetKnownFolderPath(ref _downloads, 0, token.DangerousGetHandle(), out var path) != 0)
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        try { return Marshal.PtrToStringUni(path)!; }
        finally { Marshal.FreeCoTaskMem(path); }
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);
}

/// <summary>
/// The logged-on user's Downloads. The files are written through <see cref="PartFile"/>,
/// re-impersonating the user for each file system operation of a transfer. Closing the
/// stream is a file system operation too, so the context has to survive disposal.
/// </summary>
internal sealed class UserDownloadsStore : IFileStore
{
    /// <summary>
    /// Segments are joined onto the Downloads root in order, so the path ["Photos", "2"] gives
    /// Downloads\Photos\2.
    /// </summary>
    private static string PathIn(
        Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token, IReadOnlyList<string> path) =>
        path.Aggregate(ConsoleUser.Downloads(token), Path.Combine);

    public bool Exists(IReadOnlyList<string> path) => ConsoleUser.Run(token =>
    {
        var full = PathIn(token, path);
        return File.Exists(full) || Directory.Exists(full);
    });

    public void MakeFolder(IReadOnlyList<string> path) => ConsoleUser.Run(token => Directory.CreateDirectory(PathIn(token, path)));

    public IIncomingFile Create(IReadOnlyList<string> folder, string name, ulong size)
    {
        // Not in a using. On success, ownership of the token passes to the returned TokenFile,
        // which disposes it on Commit or Discard; only a failure here disposes it.
        var token = ConsoleUser.Token();
        try
        {
            return WindowsIdentity.RunImpersonated(token, () =>
            {
                var dir = PathIn(token, folder);
                Directory.CreateDirectory(dir);

                var drive = new DriveInfo(Path.GetPathRoot(dir)!);
                // A size above long.MaxValue is compared as long.MaxValue, so the cast cannot turn
                // negative.
                if (drive.AvailableFreeSpace < (long)Math.Min(size, long.MaxValue))
                    throw new FileStoreException(FileTransferError.DiskFull);

                // A dot-prefixed random name in the target folder. PartFile receives both this
                // temporary path and the final name.
                var temp = Path.Combine(dir, $".{Guid.NewGuid():N}.obdanex-part");
                // stop Explorer showing a half-received file
                var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                try { File.SetAttributes(temp, FileAttributes.Hidden); }
                catch { /* the file can be visible while it is being written */ }
                // The callback lets PartFile re-impersonate the user for its later file
                // operations, including closing the stream.
                return new TokenFile(
                    new PartFile(dir, name, stream, temp, action => WindowsIdentity.RunImpersonated(token, action)),
                    token);
            });
        }
        catch
        {
            token.Dispose();
            throw;
        }
    }

    /// <summary>Writes the bytes and renames as the user; releases the token when done with it.</summary>
    private sealed class TokenFile(
        IIncomingFile inner, Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token) : IIncomingFile
    {
        public void Write(ReadOnlySpan<byte> data) => inner.Write(data);

        public string Commit()
        {
            // The finally releases the token whether the commit succeeds or throws; Discard does
            // the same.
            try { return inner.Commit(); }
            finally { token.Dispose(); }
        }

        public void Discard()
        {
            try { inner.Discard(); }
            finally { token.Dispose(); }
        }
    }
}

/// <summary>
/// Files the logged-on user has copied, for the other side to paste. The agent running
/// in the user's session reports the copied paths; they are read as that user.
/// </summary>
internal sealed class UserCopiedFiles(AgentManager agents) : ICopiedFiles
{
    public async Task<IReadOnlyList<OutgoingFile>> CollectAsync()
    {
        var paths = await agents.CopiedFilesAsync();
        // When nothing has been copied, this returns before a console token is needed.
        if (paths.Count == 0) return [];

        // each file is opened as the user again when it is read
        try
        {
            // The outer Run impersonates while the paths are expanded. Each open is wrapped in its
            // own Run because it happens later, when the file is read.
            return ConsoleUser.Run(_ => OutgoingFiles.Expand(paths, open => ConsoleUser.Run(_ => open())));
        }
        catch (FileStoreException)
        {
            // No signed-in user means nothing to offer; other exceptions still reach the caller.
            return [];
        }
    }
}
