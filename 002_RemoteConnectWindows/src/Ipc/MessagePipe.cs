/*
 * Carries typed messages over a stream. Send builds each frame and queues it, WriteLoop writes
 * queued frames one at a time, and ReadLoop parses incoming frames and raises Message. Handlers
 * should be attached before Start, since a frame read with no Message subscriber is dropped.
 * Close, reached from either loop or from the owner, runs once and raises Closed.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Threading.Channels;
using RemoteConnect.Core.Protocol;

namespace RemoteConnect.Windows.Ipc;

/// <summary>
/// A pipe as framed messages: a big-endian length, one type byte, then the payload.
/// Writes are serialized through a queue (<c>Stream</c> is not safe for two writers),
/// and a read that fails closes the pipe, which is how either side learns the other
/// went away.
/// </summary>
internal sealed class MessagePipe : IDisposable
{
    private readonly Stream _stream;
    private readonly Channel<byte[]> _outgoing = Channel.CreateUnbounded<byte[]>(
        new() { SingleReader = true });
    private readonly CancellationTokenSource _cts = new();
    private int _closed;

    public event Action<byte, byte[]>? Message;
    public event Action? Closed;

    public MessagePipe(Stream stream) => _stream = stream;

    public void Start()
    {
        _ = Task.Run(ReadLoop);
        _ = Task.Run(WriteLoop);
    }

    public void Send(byte type, byte[] payload)
    {
        var frame = new byte[5 + payload.Length];
        // The length counts the type byte plus the payload, so a 3-byte payload gives a length of
        // 4 and an 8-byte frame.
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)(1 + payload.Length));
        frame[4] = type;
        payload.CopyTo(frame, 5);
        // After Close completes the channel, TryWrite returns false and the frame is silently
        // dropped.
        _outgoing.Writer.TryWrite(frame);
    }

    public void SendJson<T>(byte type, T value) => Send(type, JsonSerializer.SerializeToUtf8Bytes(value));

    /// <summary>
    /// A payload that deserializes to null, such as the JSON literal null, is rejected as
    /// malformed.
    /// </summary>
    public static T ReadJson<T>(byte[] payload) =>
        JsonSerializer.Deserialize<T>(payload) ?? throw new MalformedFrameException("empty " + typeof(T).Name);

    private async Task ReadLoop()
    {
        var header = new byte[5];
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                await _stream.ReadExactlyAsync(header, _cts.Token);
                var length = BinaryPrimitives.ReadUInt32BigEndian(header);
                // A length of zero would leave no type byte, and the 64 MiB cap keeps a corrupt
                // header from allocating a huge buffer.
                if (length < 1 || length > 64 * 1024 * 1024) throw new MalformedFrameException("bad pipe frame");
                var payload = new byte[length - 1];
                await _stream.ReadExactlyAsync(payload, _cts.Token);
                // Handlers run on the read loop, so a slow one delays the next read and one that
                // throws closes the pipe.
                Message?.Invoke(header[4], payload);
            }
        }
        catch (Exception)
        {
            // either side closing is not an error worth reporting
        }
        Close();
    }

    private async Task WriteLoop()
    {
        try
        {
            await foreach (var frame in _outgoing.Reader.ReadAllAsync(_cts.Token))
            {
                await _stream.WriteAsync(frame, _cts.Token);
                // Each frame is flushed on its own, so a message is not held in a buffer.
                await _stream.FlushAsync(_cts.Token);
            }
        }
        catch (Exception)
        {
            Close();
        }
    }

    public void Close()
    {
        // Makes Close idempotent across both loops and the owner, so Closed is raised at most
        // once.
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        _cts.Cancel();
        _outgoing.Writer.TryComplete();
        try { _stream.Dispose(); } catch { /* already closed */ }
        Closed?.Invoke();
    }

    public void Dispose() => Close();

    /// <summary>Message types between the tray and the service: 1–7 from the tray, 101 and up from the service.</summary>
    public static class TrayMessages
    {
        public const byte Hello = 1, ApprovalResponse = 2, DisconnectRequest = 3, ReloadConfiguration = 4,
            CheckForUpdate = 5, InstallUpdate = 6, RenameHost = 7;

        public const byte Status = 101, Approval = 102, ApprovalDismissed = 103, LockRequest = 104;
    }
}

/// <summary>What the agent needs to know at start.</summary>
internal sealed record AgentStart(uint DisplayId, int MaxFrameRate, int Bitrate, int MaxLongEdge, bool HideCursor = false);
