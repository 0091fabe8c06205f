/*
 * Turns one TCP stream into a sequence of WireFrames in both directions. Start launches a read
 * loop and a write loop. The read loop feeds bytes to a WireFrameDecoder and dispatches each
 * complete frame under a lock. The write loop drains an unbounded channel of encoded frames onto
 * the stream. Send only encodes and enqueues, counting bytes not yet written in QueuedBytes.
 * Whichever comes first of Close, end of stream or an I/O error runs Finish, which cancels both
 * loops, closes the client and raises Closed once.
 */
using System.Net.Sockets;
using System.Threading.Channels;
using RemoteConnect.Core.Protocol;

namespace RemoteConnect.Core.Transport;

/// <summary>Framed, ordered, reliable messages over one TCP stream. Takes an already-open client,
/// so "who dialed" is the one thing the host and viewer don't share.</summary>
public sealed class FrameConnection : IDisposable
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly WireFrameDecoder _decoder = new();
    /// <summary>
    /// SingleReader holds because only WriteLoop reads, and the channel is unbounded so Send never
    /// blocks its caller.
    /// </summary>
    private readonly Channel<byte[]> _outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _cts = new();
    private readonly object _dispatchLock = new();
    private readonly Queue<WireFrame> _pending = new();
    private Action<WireFrame>? _onFrame;
    /// <summary>
    /// Grows on enqueue and shrinks after each write or failed enqueue, so it reads zero once
    /// everything queued has reached the socket.
    /// </summary>
    private long _queuedBytes;
    private int _started;
    private int _closed;

    public FrameConnection(TcpClient client)
    {
        _client = client;
        // Disabling Nagle's algorithm sends small frames such as input events at once instead of
        // batching them.
        _client.NoDelay = true;
        _stream = client.GetStream();
    }

    public string RemoteDescription => _client.Client.RemoteEndPoint?.ToString() ?? "?";
    public long QueuedBytes => Interlocked.Read(ref _queuedBytes);
    public event Action<Exception?>? Closed;

    public static async Task<FrameConnection> ConnectAsync(string host, int port, TimeSpan timeout,
        CancellationToken ct = default)
    {
        var client = new TcpClient();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Either the caller's token or the timeout cancels the connect; on any failure the client
        // is disposed before the exception is rethrown.
        linked.CancelAfter(timeout);
        try { await client.ConnectAsync(host, port, linked.Token).ConfigureAwait(false); }
        catch { client.Dispose(); throw; }
        return new FrameConnection(client);
    }

    /// <summary>Frames that arrive before this is attached are held, not lost — the host answers the
    /// handshake while the session object is still being built.</summary>
    public Action<WireFrame>? OnFrame
    {
        get { lock (_dispatchLock) return _onFrame; }
        set
        {
            lock (_dispatchLock)
            {
                _onFrame = value;
                // Held frames are drained in arrival order under the same lock Dispatch takes, so
                // a frame read meanwhile waits and can't overtake them. Setting null stops further
                // draining.
                while (_onFrame != null && _pending.Count > 0)
                    _onFrame(_pending.Dequeue());
            }
        }
    }

    public void Start()
    {
        // A second call is a no-op, so the loops never run twice.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(ReadLoop);
        _ = Task.Run(WriteLoop);
    }

    public void Send(WireFrame frame)
    {
        var bytes = frame.Encode();
        Interlocked.Add(ref _queuedBytes, bytes.Length);
        // TryWrite fails once Finish has completed the channel; the count is undone and the frame
        // is dropped silently.
        if (!_outgoing.Writer.TryWrite(bytes)) Interlocked.Add(ref _queuedBytes, -bytes.Length);
    }

    private async Task ReadLoop()
    {
        // A frame may span several reads or share one; the decoder accumulates bytes until TryRead
        // has a whole frame.
        var buffer = new byte[256 * 1024];
        Exception? error = null;
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var n = await _stream.ReadAsync(buffer, _cts.Token).ConfigureAwait(false);
                // A zero-byte read means the peer closed the stream, which ends with Finish(null).
                if (n == 0) break;
                _decoder.Append(buffer.AsSpan(0, n));
                while (_decoder.TryRead(out var frame)) Dispatch(frame);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { error = e; }
        Finish(error);
    }

    private void Dispatch(WireFrame frame)
    {
        lock (_dispatchLock)
        {
            // The handler runs on the read loop's thread while holding the lock, so a slow handler
            // delays reading further frames.
            if (_onFrame is { } handler) handler(frame);
            else _pending.Enqueue(frame);
        }
    }

    private async Task WriteLoop()
    {
        try
        {
            await foreach (var bytes in _outgoing.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
            {
                await _stream.WriteAsync(bytes, _cts.Token).ConfigureAwait(false);
                // The count falls only after WriteAsync completes, which is what
                // ViewerSession.Close waits on before closing.
                Interlocked.Add(ref _queuedBytes, -bytes.Length);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Finish(e); }
    }

    public void Close() => Finish(null);

    private void Finish(Exception? error)
    {
        // Only the first caller proceeds, so Closed is raised once whichever loop or caller
        // finishes first.
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        _cts.Cancel();
        _outgoing.Writer.TryComplete();
        try { _client.Close(); } catch { }
        Closed?.Invoke(error);
    }

    public void Dispose() => Close();
}
