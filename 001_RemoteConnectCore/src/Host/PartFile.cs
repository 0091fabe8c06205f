/*
 * Keeps an incoming file's bytes in a part file and, on Commit, closes it and moves it into the
 * target folder under a name no file or folder there holds, returning that name. Discard closes
 * the stream and deletes the part instead. Both route their file-system work through the optional
 * asUser wrapper via Run.
 */
namespace RemoteConnect.Core.Host;

/// <summary>
/// One file written to a <c>.part</c> beside its destination. <see cref="Commit"/> moves it into place under a name not yet
/// taken. Where <c>asUser</c> is given, it runs the file-system work of <see cref="Commit"/> and <see cref="Discard"/>.
/// </summary>
public sealed class PartFile(string folder, string name, FileStream stream, string partPath, Action<Action>? asUser)
    : IIncomingFile
{
    /// <summary>The host folder to write into.</summary>
    private readonly string _folder = folder;

    /// <summary>The name the file came in with, before collisions are checked.</summary>
    private readonly string _name = name;

    /// <summary>The file being written, open on the <c>.part</c> path.</summary>
    private readonly FileStream _stream = stream;

    /// <summary>The <c>.part</c> path being written to, for <see cref="Commit"/>/<see cref="Discard"/> to move/delete it.</summary>
    private readonly string _partPath = partPath;

    /// <summary>The asUser setter passed to the constructor, for <see cref="Commit"/> and <see cref="Discard"/> to run their FileSystem work under.</summary>
    private readonly Action<Action>? _asUser = asUser;

    /// <summary>Run <paramref name="action"/> through the setter if there is one, otherwise directly.</summary>
    private void Run(Action action)
    {
        if (_asUser is null) action();
        else _asUser(action);
    }

    /// <summary>Write the next piece of its bytes.</summary>
    public void Write(ReadOnlySpan<byte> data) => _stream.Write(data);

    /// <summary>Close, then move the part into place under the first free name; returns the name it took.</summary>
    public string Commit()
    {
        // Disposing first flushes buffered bytes to the part and releases its handle before the
        // move.
        _stream.Dispose();
        var saved = _name;
        Run(() =>
        {
            // Counts caught collisions only: five are retried, and a sixth IOException, or one
            // where the destination doesn't exist, leaves Commit.
            int tries = 0;
            while (true)
            {
                // Each attempt asks Unique again, testing both files and folders, so a name taken
                // since the last try is passed over.
                saved = FileNames.Unique(_name, candidate =>
                    File.Exists(Path.Combine(_folder, candidate)) || Directory.Exists(Path.Combine(_folder, candidate)));
                // The destination appearing between the Exists check inside Unique's loop and the Move itself makes File.Move throw IOException; try the next candidate instead. Bounded, so a name with no free candidate fails the copy rather than looping indefinitely.
                try { File.Move(_partPath, Path.Combine(_folder, saved)); break; }
                catch (IOException) when (tries < 5 && File.Exists(Path.Combine(_folder, saved))) { }
                tries++;
            }
        });
        // The returned name can differ from the incoming one when a collision forced another
        // candidate.
        return saved;
    }

    /// <summary>The copy didn't finish — take down whatever was written.</summary>
    public void Discard()
    {
        _stream.Dispose();
        // The stream is closed before the delete, and any failure, including one from the wrapper,
        // is swallowed so Discard does not throw.
        try { Run(() => File.Delete(_partPath)); } catch { }
    }
}
