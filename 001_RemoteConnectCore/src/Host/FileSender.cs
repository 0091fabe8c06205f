/*
 * Turns copied paths into a flat list of entries and streams them to the viewer as frames under
 * flow control. OutgoingFiles walks the paths into OutgoingFile records, each with its relative
 * folder, size and opener. FileSender queues them as Items, and Pump sends a FileStart, FileData
 * chunks and a FileEnd for each, in queue order. Pump stops when unconfirmed bytes or files reach
 * their limits. Handle, fed by the viewer's status messages, updates acknowledgements, drops
 * settled items and calls Pump again, and ConnectionLost closes open streams and empties the
 * queue.
 */
using RemoteConnect.Core.Protocol;
namespace RemoteConnect.Core.Host;

/// <summary>
/// Sends files and folders to the viewer. Frames go out through <c>send</c>. Only a window of unconfirmed bytes and a
/// bounded number of unconfirmed files are in flight at once. The viewer's status messages move the window on.
/// </summary>
public sealed class FileSender(Action<WireFrame> send) : IDisposable
{
    /// <summary>The most bytes sent and not yet confirmed by the viewer.</summary>
    public const ulong Window = 2UL * 1024 * 1024;

    /// <summary>The most files being sent and not yet confirmed by the viewer.</summary>
    public const int MaxUnconfirmed = 128;

    private readonly Action<WireFrame> _send = send;
    /// <summary>
    /// Items stay in enqueue order and Pump takes the first eligible one, so earlier files are read
    /// out before later ones begin.
    /// </summary>
    private readonly List<Item> _items = [];
    /// <summary>
    /// Ids keep counting across Enqueue calls and ConnectionLost, so a late status for a dropped
    /// item matches nothing in Handle.
    /// </summary>
    private uint _nextId = 1;
    private uint _nextGroup = 1;

    /// <summary>A file that couldn't be read or saved.</summary>
    public event Action<string>? Log;

    /// <summary>Whether any file is still waiting or being sent.</summary>
    public bool IsBusy => _items.Any(i => i.State is State.Waiting or State.Sending);

    /// <summary>Queue <paramref name="files"/> as one group and start sending.</summary>
    public void Enqueue(IEnumerable<OutgoingFile> files)
    {
        // Every file from one call shares this group number, which goes to the viewer in each
        // FileStart.
        uint group = _nextGroup++;
        foreach (OutgoingFile file in files) _items.Add(new Item(_nextId++, file, group));
        Pump();
    }

    /// <summary>The viewer's word on a file: saved, failed, or how much of it has arrived.</summary>
    public void Handle(FileStatusMessage status)
    {
        Item? item = _items.FirstOrDefault(i => i.Id == status.Id);
        // Unknown ids and items already saved, failed or cancelled are ignored, so a repeated or
        // late status changes nothing.
        if (item is null || item.State is not (State.Waiting or State.Sending)) return;
        switch (status.State)
        {
            case "saved":
                item.Acknowledged = item.File.Size;
                Finish(item, State.Saved);
                break;
            case "failed":
                Log?.Invoke("the viewer couldn't save \"" + item.File.Name + "\": " + status.Error);
                Finish(item, State.Failed);
                break;
            default:
                // Any other state is read as progress; Max keeps a smaller Received arriving out
                // of order from moving the acknowledgement back.
                item.Acknowledged = Math.Max(item.Acknowledged, status.Received);
                break;
        }
        // Removing settled items here frees their bytes and their slot under MaxUnconfirmed before
        // Pump runs again. Items failed inside Pump stay listed until the next status, though Pump
        // no longer counts them.
        _items.RemoveAll(i => i.State is State.Saved or State.Failed or State.Cancelled);
        Pump();
    }

    /// <summary>The connection is gone: close every open file and forget the queue.</summary>
    public void ConnectionLost()
    {
        // Nothing will call Finish for these items any more, so their streams are closed here.
        foreach (Item item in _items) item.Stream?.Dispose();
        _items.Clear();
    }

    /// <inheritdoc/>
    public void Dispose() => ConnectionLost();

    private static void Finish(Item item, State state)
    {
        item.State = state;
        item.Stream?.Dispose();
        item.Stream = null;
    }

    /// <summary>
    /// Loops, recomputing the window each pass, until nothing is eligible or a limit is hit. With
    /// the 2 MiB window and 64 KiB buffer, a 5 MiB file sends 32 chunks and returns; a status with
    /// Received of 1 MiB then lets 16 more out.
    /// </summary>
    private void Pump()
    {
        byte[] buffer = new byte[65536];
        while (true)
        {
            ulong inFlight = 0;
            int unconfirmed = 0;
            foreach (Item sending in _items.Where(i => i.State == State.Sending))
            {
                // Min guards the unsigned subtraction: an acknowledgement past what was sent
                // counts as zero in flight instead of wrapping.
                inFlight += sending.Sent - Math.Min(sending.Sent, sending.Acknowledged);
                // Folders and files that have sent everything but await the viewer's word still
                // count here.
                unconfirmed++;
            }

            // A Sending file still short of its size is picked again here, so a file held by the
            // window resumes before any waiting item starts.
            Item? next = _items.FirstOrDefault(i => i.State == State.Waiting
                || i.State == State.Sending && !i.File.IsDirectory && !i.FinishedSending);
            if (next is null) return;

            if (next.State == State.Waiting)
            {
                // These limits gate only new items; a file already started continues under the
                // byte window alone. A waiting item held here also holds every item behind it.
                if (unconfirmed >= MaxUnconfirmed || inFlight >= Window) return;
                Exception? openError = null;
                if (!next.File.IsDirectory)
                {
                    try { next.Stream = next.File.Open?.Invoke() ?? throw new IOException("no way to read it"); }
                    catch (Exception e) { openError = e; }
                }
                // FileStart goes out even when the open failed, so the viewer knows the id before
                // the cancelling FileEnd.
                next.State = State.Sending;
                _send(ControlCoding.Frame(FrameType.FileStart, new FileStartMessage
                {
                    Id = next.Id,
                    Name = next.File.Name,
                    Size = next.File.Size,
                    Folder = next.File.Folder.Count == 0 ? null : next.File.Folder.ToList(),
                    Group = next.Group,
                    Directory = next.File.IsDirectory ? true : null,
                }));
                // A folder sends no data and no FileEnd; it stays Sending, counted as unconfirmed,
                // until the viewer reports on it.
                if (next.File.IsDirectory) continue;
                if (openError is not null)
                {
                    Log?.Invoke("can't read \"" + next.File.Name + "\": " + openError.Message);
                    _send(ControlCoding.Frame(FrameType.FileEnd, new FileEndMessage { Id = next.Id, Cancelled = true }));
                    next.FinishedSending = true;
                    Finish(next, State.Failed);
                    continue;
                }
            }

            // The window is checked before each chunk, so one chunk can push inFlight up to 64 KiB
            // minus one byte past Window.
            while (next.Sent < next.File.Size && inFlight < Window)
            {
                // Reads stop at the size recorded during the walk, so bytes added to the file
                // after it was listed are not sent.
                int want = (int)Math.Min((ulong)buffer.Length, next.File.Size - next.Sent);
                int read;
                try { read = next.Stream!.Read(buffer, 0, want); }
                catch (Exception e) { Log?.Invoke("can't read \"" + next.File.Name + "\": " + e.Message); read = 0; }
                // A zero read before the size is reached means the file shrank or the read threw
                // (reported like an open failure); the viewer gets a cancelled FileEnd.
                if (read == 0)
                {
                    _send(ControlCoding.Frame(FrameType.FileEnd, new FileEndMessage { Id = next.Id, Cancelled = true }));
                    next.FinishedSending = true;
                    Finish(next, State.Failed);
                    break;
                }
                _send(new WireFrame(FrameType.FileData, FileData.Encode(next.Id, buffer.AsSpan(0, read))));
                next.Sent += (ulong)read;
                inFlight += (ulong)read;
            }

            if (next.State == State.Sending)
            {
                // Still short of its size means the window filled, and Pump waits for the next
                // status. A zero-length file reaches here at once and ends with no data frames.
                if (next.Sent != next.File.Size) return;
                _send(ControlCoding.Frame(FrameType.FileEnd, new FileEndMessage { Id = next.Id }));
                next.FinishedSending = true;
                next.Stream?.Dispose();
                next.Stream = null;
            }
        }
    }

    /// <summary>
    /// Per-file progress; State starts as Waiting, the enum's first value.
    /// </summary>
    private sealed class Item(uint id, OutgoingFile file, uint group)
    {
        public State State;
        public ulong Sent;
        public ulong Acknowledged;
        public Stream? Stream;
        /// <summary>
        /// Set once FileEnd has gone out, so Pump stops choosing the item while the viewer's
        /// confirmation is pending.
        /// </summary>
        public bool FinishedSending;

        public uint Id { get; } = id;
        public OutgoingFile File { get; } = file;
        public uint Group { get; } = group;
    }

    private enum State
    {
        Waiting,
        Sending,
        Saved,
        Failed,
        Cancelled,
    }
}

/// <summary>Files named by path.</summary>
public sealed class FixedCopiedFiles(params string[] paths) : ICopiedFiles
{
    /// <summary>Everything the named paths hold, flattened.</summary>
    public Task<IReadOnlyList<OutgoingFile>> CollectAsync() =>
        Task.FromResult<IReadOnlyList<OutgoingFile>>(OutgoingFiles.Expand(paths));
}

/// <summary>
/// One entry bound for the viewer — a file or a folder, at a path relative to where the copy began (<see cref="Folder"/>),
/// with <see cref="Open"/> handing back the file's contents (left <c>null</c> for a folder) and <see cref="Size"/> its size.
/// </summary>
public sealed record OutgoingFile(
    IReadOnlyList<string> Folder,
    string Name,
    ulong Size,
    bool IsDirectory,
    Func<Stream>? Open);

/// <summary>Walk the paths being copied — files, never links — into what the viewer will receive.</summary>
public static class OutgoingFiles
{
    /// <summary>
    /// Everything the copied paths hold, flattened. Links are skipped, and so are nested items marked <c>Hidden</c> or
    /// <c>System</c>. A folder holding nothing that's kept still comes through as an empty folder.
    /// Files are opened through <paramref name="asUser"/> where it's given, and directly when it's left unset.
    /// </summary>
    public static List<OutgoingFile> Expand(IEnumerable<string> paths, Func<Func<Stream>, Stream>? asUser = null)
    {
        List<OutgoingFile> entries = [];
        // Each named path starts at the top level with an empty folder list.
        foreach (string path in paths) Walk(path, [], entries, asUser);
        return entries;
    }

    private static void Walk(string path, List<string> folder, List<OutgoingFile> entries,
        Func<Func<Stream>, Stream>? asUser)
    {
        FileSystemInfo item = Directory.Exists(path)
            ? new DirectoryInfo(path)
            : new FileInfo(path);
        if (!item.Exists || item.LinkTarget is not null) return;
        // The hidden and system test applies only below the top level, so a path picked directly
        // is kept even if hidden.
        if (folder.Count > 0 && (item.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) return;
        string name = item.Name; // as the host's name for it, not the path it was picked from
        switch (item)
        {
            case DirectoryInfo directory:
            {
                // A depth ceiling bounds the walk; a folder at that depth is simply left out of what a copy picks up.
                if (folder.Count >= 63) return;
                FileSystemInfo[] children;
                try { children = directory.GetFileSystemInfos(); }
                catch { children = []; } // can't read the folder at all
                // Sorting by name, ignoring case, fixes the send order within each folder.
                List<FileSystemInfo> held = children.Where(child => child.LinkTarget is null
                    && (child.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                    .OrderBy(child => child.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                // Only a folder with nothing kept gets its own entry; otherwise its path reaches
                // the viewer through its children's Folder lists.
                if (held.Count == 0) entries.Add(new OutgoingFile(folder, name, 0, true, null));
                // A fresh list per folder: entries of one folder share it, and deeper calls copy
                // it rather than change it.
                List<string> nested = [..folder, name];
                foreach (FileSystemInfo child in held) Walk(child.FullName, nested, entries, asUser);
                break;
            }
            case FileInfo file:
            {
                string source = file.FullName;
                // The share flags let the file be read while other programs still write to or
                // delete it.
                Stream OpenAsIs() => new FileStream(source, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                // Length is taken now and becomes the exact byte count Pump sends. With asUser
                // set, opening goes through it, and only when Pump starts the file.
                entries.Add(new OutgoingFile(folder, name, (ulong)file.Length, false,
                    asUser is null ? OpenAsIs : () => asUser(OpenAsIs)));
                break;
            }
        }
    }
}
