/*
 * Declares host session states, string codes reported for failed file transfers, and contracts for
 * delivering video and receiving or sending files.
 */
using RemoteConnect.Core.Protocol;

namespace RemoteConnect.Core.Host;

public enum HostSessionState { AwaitingApproval, Streaming, Closed }

public static class FileTransferError
{
    public const string DiskFull = "diskFull";
    public const string NoUser = "noUser";
    public const string TooMany = "tooMany";
    public const string Failed = "failed";
}

public interface IVideoSink
{
    void Config(VideoConfigMessage config);
    void Packet(VideoPacket packet);
}

public interface IFileStore
{
    bool Exists(IReadOnlyList<string> path);
    void MakeFolder(IReadOnlyList<string> path);
    IIncomingFile Create(IReadOnlyList<string> folder, string name, ulong size);
}

/// <summary>
/// A file received through IFileStore.Create with a declared size. Data arrives through Write, and
/// the transfer ends with Commit, which returns a string, or with Discard.
/// </summary>
public interface IIncomingFile
{
    void Write(ReadOnlySpan<byte> data);
    string Commit();
    void Discard();
}

public interface ICopiedFiles
{
    Task<IReadOnlyList<OutgoingFile>> CollectAsync();
}
