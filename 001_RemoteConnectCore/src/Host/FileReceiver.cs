/*
 * The receiving side of file transfers. FileStart opens a file through the IFileStore (or makes a
 * folder), FileData appends to it, and FileEnd commits it under a free name or discards it. Each
 * step answers with FileStatus messages: progress every ProgressStep bytes so the sender's window
 * moves on, then "saved" or "failed" with a FileTransferError code. A group's top-level folder
 * gets a name nothing in the store holds yet, so a second copy of "Photos" lands in "Photos (2)".
 */
using RemoteConnect.Core.Protocol;

namespace RemoteConnect.Core.Host;

/// <summary>A store failure that carries the FileTransferError code reported to the sender.</summary>
public sealed class FileStoreException(string code, string? message = null, Exception? inner = null)
    : Exception(message ?? code, inner)
{
    public string Code { get; } = code;
}

/// <summary>Picks a name that is not taken: "a.txt", then "a (2).txt", "a (3).txt" ...</summary>
public static class FileNames
{
    public static string Unique(string name, Func<string, bool> taken)
    {
        if (!taken(name)) return name;
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var n = 2; ; n++)
        {
            var candidate = $"{stem} ({n}){extension}";
            if (!taken(candidate)) return candidate;
        }
    }
}

public sealed class FileReceiver(IFileStore store)
{
    /// <summary>Files open at once; more are refused with TooMany.</summary>
    public const int MaxOpen = FileSender.MaxUnconfirmed;

    /// <summary>Bytes between progress reports.</summary>
    public const ulong ProgressStep = 256 * 1024;

    private readonly Dictionary<uint, Incoming> _open = [];
    /// <summary>Per group, the top-level folder name sent and the name it was given here.</summary>
    private readonly Dictionary<(uint Group, string Folder), string> _topFolders = [];

    public event Action<string>? Log;

    public IEnumerable<FileStatusMessage> Handle(WireFrame frame)
    {
        switch (frame.Type)
        {
            case FrameType.FileStart:
                return [Start(ControlCoding.Decode<FileStartMessage>(frame.Payload))];
            case FrameType.FileData:
            {
                var (id, data) = FileData.Decode(frame.Payload);
                return Data(id, data) is { } status ? [status] : [];
            }
            case FrameType.FileEnd:
                return End(ControlCoding.Decode<FileEndMessage>(frame.Payload)) is { } end ? [end] : [];
            default:
                return [];
        }
    }

    /// <summary>The connection is gone: no open file is kept.</summary>
    public void DiscardAll()
    {
        foreach (var incoming in _open.Values) incoming.File.Discard();
        _open.Clear();
        _topFolders.Clear();
    }

    private FileStatusMessage Start(FileStartMessage start)
    {
        try
        {
            var path = (start.Folder ?? []).Append(start.Name).ToList();
            if (path.Any(part => part is "" or "." or ".." || part.IndexOfAny(['/', '\\', ':']) >= 0))
                throw new FileStoreException(FileTransferError.Failed, "bad name \"" + start.Name + "\"");
            if (path.Count > 1 || start.Directory == true)
            {
                var key = (start.Group, path[0]);
                if (!_topFolders.TryGetValue(key, out var top))
                    _topFolders[key] = top = FileNames.Unique(path[0], name => store.Exists([name]));
                path[0] = top;
            }
            if (start.Directory == true)
            {
                store.MakeFolder(path);
                return Status(start.Id, "saved", 0);
            }
            if (_open.Count >= MaxOpen)
                throw new FileStoreException(FileTransferError.TooMany, "too many files at once");
            _open[start.Id] = new Incoming(store.Create(path[..^1], path[^1], start.Size), start.Name, start.Size);
            return Status(start.Id, "started", 0);
        }
        catch (Exception e)
        {
            return Failed(start.Id, start.Name, e);
        }
    }

    private FileStatusMessage? Data(uint id, byte[] data)
    {
        if (!_open.TryGetValue(id, out var incoming)) return null;
        try
        {
            if (incoming.Received + (ulong)data.Length > incoming.Size)
                throw new FileStoreException(FileTransferError.Failed, "more data than announced");
            incoming.File.Write(data);
            incoming.Received += (ulong)data.Length;
        }
        catch (Exception e)
        {
            _open.Remove(id);
            incoming.File.Discard();
            return Failed(id, incoming.Name, e);
        }
        if (incoming.Received - incoming.Reported < ProgressStep) return null;
        incoming.Reported = incoming.Received;
        return Status(id, "receiving", incoming.Received);
    }

    private FileStatusMessage? End(FileEndMessage end)
    {
        if (!_open.Remove(end.Id, out var incoming)) return null;
        if (end.Cancelled)
        {
            incoming.File.Discard();
            Log?.Invoke("transfer of \"" + incoming.Name + "\" cancelled by the sender");
            return null;
        }
        try
        {
            if (incoming.Received != incoming.Size)
                throw new FileStoreException(FileTransferError.Failed, "file ended early");
            var saved = incoming.File.Commit();
            Log?.Invoke("received \"" + saved + "\"");
            return Status(end.Id, "saved", incoming.Received);
        }
        catch (Exception e)
        {
            incoming.File.Discard();
            return Failed(end.Id, incoming.Name, e);
        }
    }

    private FileStatusMessage Failed(uint id, string name, Exception e)
    {
        Log?.Invoke("can't receive \"" + name + "\": " + e.Message);
        var code = e is FileStoreException store ? store.Code : FileTransferError.Failed;
        return new FileStatusMessage { Id = id, State = "failed", Error = code };
    }

    private static FileStatusMessage Status(uint id, string state, ulong received) =>
        new() { Id = id, State = state, Received = received };

    private sealed class Incoming(IIncomingFile file, string name, ulong size)
    {
        public IIncomingFile File { get; } = file;
        public string Name { get; } = name;
        public ulong Size { get; } = size;
        public ulong Received;
        public ulong Reported;
    }
}
