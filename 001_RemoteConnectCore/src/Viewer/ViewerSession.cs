/*
 * Drives the viewer side of one connection from the first HELLO to hang-up. Start attaches Handle
 * to the connection and sends the viewer's own HELLO. Handle deals with the plaintext handshake
 * frames: HELLO, PairChallenge, PairResult, SessionInit and ErrorMessage. Once SessionInit has
 * established the secure session, Encrypted frames are opened and HandleSession routes them to the
 * listener. Outgoing traffic from then on goes through SendSealed, which drops frames until the
 * session exists and after closing starts. Fail and Close both set _closing, and the connection's
 * Closed event stops the ping timer and reports OnClosed.
 */
using RemoteConnect.Core.Crypto;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Core.Transport;

namespace RemoteConnect.Core.Viewer;

/// <summary>The viewer end of one encrypted connection.
/// The agreement key is unknown at construction — the host's HELLO introduces it — so the secure
/// session can't be created until the host is accepted. Everything that happens on the host's
/// schedule (pairing, display lists, frames, chat) comes back through the listener; every method
/// marked as a no-op default exists so a viewer that doesn't care about that channel ignores it
/// silently instead of throwing.</summary>
public sealed class ViewerSession
{
    public interface IListener
    {
        void OnAwaitingApproval(string hostName, bool passwordAvailable) { }
        void OnPairFailed(string message) { }
        void OnStreaming(HostInfo host) { }
        void OnDisplays(DisplayListMessage message) { }
        void OnVideoConfig(VideoConfigMessage config) { }
        void OnVideoFrame(VideoPacket packet) { }
        void OnClipboard(string text) { }
        void OnHostState(HostStateMessage state) { }
        /// <summary>
        /// Receives whole milliseconds, truncated from the Pong round trip measured against the
        /// Ping's own timestamp.
        /// </summary>
        void OnLatency(long millis) { }
        void OnDiagnostics(string text) { }
        void OnFileStatus(FileStatusMessage status) { }
        void OnFileRequestResult(FileRequestResultMessage result) { }
        /// <summary>
        /// Gets the decrypted FileStart, FileData and FileEnd frames undecoded, so the listener
        /// parses their payloads itself.
        /// </summary>
        void OnIncomingFileFrame(WireFrame frame) { }
        void OnFailed(string message) { }
        void OnClosed(Exception? error) { }
    }

    /// <summary>
    /// Built from either a HELLO or a PairChallenge, and stored only after AcceptHost checks that
    /// DeviceId matches SigningKey; IsWindowsHost compares Platform to "windows".
    /// </summary>
    public sealed record HostInfo(string DeviceId, string Name, byte[] AgreementKey, byte[] SigningKey, string Platform);

    /// <summary>How often the viewer measures round-trip latency.</summary>
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(2);

    private readonly FrameConnection _connection;
    private readonly DeviceIdentity _identity;
    private readonly string? _expectedDeviceId;
    private readonly byte[]? _knownSigningKey;
    private readonly IListener _listener;
    private readonly SecureSession _secure = new(SessionRole.Viewer);
    private readonly object _sendLock = new();

    /// <summary>
    /// Set by AcceptHost; its SigningKey is the key SessionInit is verified against, and any later
    /// HELLO or challenge that passes the checks replaces it.
    /// </summary>
    private volatile HostInfo? _host;
    /// <summary>
    /// The latest accepted challenge; SubmitPassword does nothing until one has arrived.
    /// </summary>
    private volatile PairChallengeMessage? _challenge;
    /// <summary>
    /// Copied from VideoConfig; while true, every VideoFrame triggers a VideoAck back to the host.
    /// </summary>
    private volatile bool _acksFrames;
    private volatile bool _isStreaming;
    /// <summary>
    /// Once true, SendSealed drops every frame and a second Close does nothing.
    /// </summary>
    private volatile bool _closing;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can let OnFailed fire at most once.
    /// </summary>
    private int _failed;
    private Timer? _pingTimer;
    /// <summary>
    /// Starts at construction time, so SinceLastHeard counts from creation until the first frame
    /// arrives.
    /// </summary>
    private long _lastHeard = Environment.TickCount64;

    public ViewerSession(FrameConnection connection, DeviceIdentity identity, string? expectedDeviceId,
        IListener listener, byte[]? knownSigningKey = null)
    {
        _connection = connection;
        _identity = identity;
        _expectedDeviceId = expectedDeviceId;
        _knownSigningKey = knownSigningKey;
        _listener = listener;
    }

    public bool IsStreaming => _isStreaming;
    /// <summary>
    /// Interlocked.Read keeps the 64-bit read whole against the read loop's writes; e.g. a tick
    /// count of 10000 with _lastHeard at 7500 gives 2.5 s.
    /// </summary>
    public TimeSpan SinceLastHeard =>
        TimeSpan.FromMilliseconds(Environment.TickCount64 - Interlocked.Read(ref _lastHeard));
    public HostInfo? Host => _host;
    public bool IsWindowsHost => _host?.Platform == "windows";

    public void Start()
    {
        // Subscribed before the connection starts, so a connection that drops at once still stops
        // pinging and reaches OnClosed.
        _connection.Closed += error =>
        {
            StopPinging();
            _isStreaming = false;
            _listener.OnClosed(error);
        };
        // Assigned before Start; frames that arrive without a handler are held by FrameConnection
        // anyway.
        _connection.OnFrame = HandleSafely;
        _connection.Start();
        // HELLO goes out in plaintext through the connection directly, because SendSealed would
        // drop it before the secure session exists.
        _connection.Send(ControlCoding.Frame(FrameType.Hello, _identity.HelloMessage()));
    }

    public void Close()
    {
        // Pinging stops even when Close is called a second time; after that, the _closing check
        // makes the call return.
        StopPinging();
        if (_closing) return;
        if (_isStreaming && _secure.IsEstablished)
        {
            // Each host runs one session at a time, so a client that hangs up quietly would hold the
            // host hostage for the keepalive timeout.
            SendSealed(WireFrame.Empty(FrameType.Disconnect));
            // Set only after the Disconnect frame is sealed and queued, because SendSealed refuses
            // to send anything once _closing is true.
            _closing = true;
            // Linger only until the queued frames have gone out. A fixed sleep here would stall
            // every hang-up by hundreds of milliseconds for no benefit.
            _ = Task.Run(async () =>
            {
                // The wait is capped at 500 ms and polls every 10 ms, so a stalled socket can't
                // keep the connection open indefinitely.
                var deadline = Environment.TickCount64 + 500;
                while (_connection.QueuedBytes > 0 && Environment.TickCount64 < deadline)
                    await Task.Delay(10).ConfigureAwait(false);
                _connection.Close();
            });
        }
        else
        {
            _closing = true;
            _connection.Close();
        }
    }

    public void SubmitPassword(string password)
    {
        var challenge = _challenge;
        // Without a challenge, or with an empty password, the call is silently ignored rather than
        // sending a proof.
        if (challenge == null || string.IsNullOrEmpty(password)) return;
        var shared = _identity.AgreementKey.SharedSecret(challenge.AgreementKey);
        // The transcript is the host's agreement key followed by the viewer's own public key,
        // binding the proof to both ends of this exchange.
        byte[] transcript = [.. challenge.AgreementKey, .. _identity.AgreementKey.PublicKey];
        var proof = Pairing.Proof(shared, challenge.Salt, Pairing.Verifier(password), transcript);
        // Sent unsealed, since pairing happens before any secure session exists.
        _connection.Send(ControlCoding.Frame(FrameType.PairProof, new PairProofMessage { Proof = proof }));
    }

    public void Send(IReadOnlyList<InputEvent> events)
    {
        // An empty batch sends nothing instead of an empty sealed frame.
        if (events.Count == 0) return;
        SendSealed(new WireFrame(FrameType.InputEvents, InputEventCodec.Encode(events)));
    }

    /// <summary>
    /// The cast is needed: an InputEvent[] argument would otherwise bind back to this params
    /// overload and recurse.
    /// </summary>
    public void Send(params InputEvent[] events) => Send((IReadOnlyList<InputEvent>)events);

    public void SelectDisplay(uint displayId) =>
        SendSealed(ControlCoding.Frame(FrameType.SelectDisplay, new SelectDisplayMessage { DisplayId = displayId }));

    public void SendFileFrame(WireFrame frame)
    {
        var t = frame.Type;
        // Only the five file frame types may pass; anything else throws instead of being sealed
        // and sent.
        if (t != FrameType.FileRequest && t != FrameType.FileStart && t != FrameType.FileData && t != FrameType.FileEnd && t != FrameType.FileCancel)
            throw new ArgumentException("not a file frame", nameof(frame));
        SendSealed(frame);
    }
    public void SendClipboard(string text) =>
        SendSealed(ControlCoding.Frame(FrameType.Clipboard, new ClipboardMessage { Text = text }));
    public void SendQuality(QualityMessage quality) =>
        SendSealed(ControlCoding.Frame(FrameType.Quality, quality));

    public void SpecialAction(string action) =>
        SendSealed(ControlCoding.Frame(FrameType.SpecialAction, new SpecialActionMessage { Action = action }));

    private void SendSealed(WireFrame frame)
    {
        if (_closing || !_secure.IsEstablished) return;
        // Sealing and queueing under one lock makes frames enter the outgoing queue in the order
        // they were sealed, even when the ping timer, video acks and input arrive from different
        // threads.
        lock (_sendLock) { _connection.Send(_secure.Seal(frame)); }
    }

    private void HandleSafely(WireFrame frame)
    {
        // Any exception from decoding or handling becomes a Fail carrying its message, or
        // "Connection error" when the message is empty, so nothing propagates into the read loop.
        try { Handle(frame); }
        catch (Exception e) { Fail(string.IsNullOrEmpty(e.Message) ? "Connection error" : e.Message); }
    }

    private void Handle(WireFrame frame)
    {
        // Liveness is refreshed before decoding, so even a frame that then fails to parse counts
        // as hearing from the host.
        Interlocked.Exchange(ref _lastHeard, Environment.TickCount64);
        switch (frame.Type)
        {
            case FrameType.Hello:
            {
                var hello = ControlCoding.Decode<HelloMessage>(frame.Payload);
                AcceptHost(new HostInfo(hello.DeviceId, hello.DeviceName, hello.AgreementKey, hello.SigningKey, hello.Platform));
                break;
            }
            case FrameType.PairChallenge:
            {
                var challenge = ControlCoding.Decode<PairChallengeMessage>(frame.Payload);
                // If the host fails the checks, AcceptHost has already called Fail, and the
                // challenge is neither stored nor shown.
                if (!AcceptHost(new HostInfo(challenge.HostDeviceId, challenge.HostName, challenge.AgreementKey,
                        challenge.SigningKey, challenge.Platform))) return;
                _challenge = challenge;
                _listener.OnAwaitingApproval(challenge.HostName, challenge.PasswordEnabled);
                break;
            }
            case FrameType.PairResult:
            {
                var result = ControlCoding.Decode<PairResultMessage>(frame.Payload);
                // A successful result does nothing here; streaming begins only when SessionInit
                // arrives.
                if (!result.Success) _listener.OnPairFailed(result.Message ?? "declined");
                break;
            }
            case FrameType.SessionInit:
            {
                // A SessionInit before any host has been accepted fails the connection, since
                // there is no signing key to verify it with.
                if (_host is not { } host) { Fail("Unexpected session start"); break; }
                _secure.Establish(ControlCoding.Decode<SessionInitMessage>(frame.Payload), host.SigningKey);
                // The reply is sent unsealed with the viewer's own signing key; only after it is
                // queued is the session marked as streaming.
                _connection.Send(ControlCoding.Frame(FrameType.SessionInit, _secure.SessionInit(_identity.SigningKey)));
                _isStreaming = true;
                // Pinging starts only once sealed sends are possible, because each ping goes
                // through SendSealed.
                StartPinging();
                _listener.OnStreaming(host);
                break;
            }
            case FrameType.ErrorMessage:
                Fail(ControlCoding.Decode<ErrorMessage>(frame.Payload).Message);
                break;
            default:
                // Frame types not listed above, apart from Encrypted, are ignored; opened frames
                // are routed by HandleSession.
                if (frame.Type == FrameType.Encrypted) HandleSession(_secure.Open(frame));
                break;
        }
    }

    private bool AcceptHost(HostInfo info)
    {
        // Re-derive rather than trust the claimed id, and hold the expected id to it: a stranger's
        // HELLO has to prove it's the computer the viewer was asked to connect to.
        if (DeviceIdentity.DeviceIdFor(info.SigningKey) != info.DeviceId
            || _expectedDeviceId != null && info.DeviceId != _expectedDeviceId
            || _knownSigningKey != null && !_knownSigningKey.AsSpan().SequenceEqual(info.SigningKey))
        {
            Fail("This isn't the computer you asked for");
            return false;
        }
        // When neither an expected id nor a known key is given, only the id-to-key consistency
        // check applies, so any self-consistent host is accepted.
        _host = info;
        return true;
    }

    private void HandleSession(WireFrame frame)
    {
        switch (frame.Type)
        {
            case FrameType.DisplayList:
                _listener.OnDisplays(ControlCoding.Decode<DisplayListMessage>(frame.Payload));
                break;
            case FrameType.VideoConfig:
            {
                var config = ControlCoding.Decode<VideoConfigMessage>(frame.Payload);
                // AcksFrames is nullable, and a missing value counts as false.
                _acksFrames = config.AcksFrames == true;
                _listener.OnVideoConfig(config);
                break;
            }
            case FrameType.VideoFrame:
            {
                var packet = VideoPacket.Decode(frame.Payload);
                // Ack first, render second — the host measures this session off the ack, and the
                // ack clock must not wait on the (comparatively slow) render.
                if (_acksFrames) SendSealed(new WireFrame(FrameType.VideoAck, VideoAck.Encode(packet.PresentationTimeMicros)));
                _listener.OnVideoFrame(packet);
                break;
            }
            case FrameType.Clipboard:
                _listener.OnClipboard(ControlCoding.Decode<ClipboardMessage>(frame.Payload).Text);
                break;
            case FrameType.HostState:
                _listener.OnHostState(ControlCoding.Decode<HostStateMessage>(frame.Payload));
                break;
            case FrameType.FileStatus:
                _listener.OnFileStatus(ControlCoding.Decode<FileStatusMessage>(frame.Payload));
                break;
            case FrameType.FileRequestResult:
                _listener.OnFileRequestResult(ControlCoding.Decode<FileRequestResultMessage>(frame.Payload));
                break;
            case FrameType.FileStart:
            case FrameType.FileData:
            case FrameType.FileEnd:
                _listener.OnIncomingFileFrame(frame);
                break;
            // The token is our own monotonic timestamp; the host just bounces it back.
            case FrameType.Pong when frame.Payload.Length == 8:
            {
                // The payload is the Stopwatch timestamp StartPinging wrote, so GetElapsedTime
                // gives the round trip; e.g. 0.0374 s becomes 37 ms after truncation. Pongs of any
                // other length are ignored.
                var sent = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(frame.Payload);
                _listener.OnLatency((long)System.Diagnostics.Stopwatch.GetElapsedTime(sent).TotalMilliseconds);
                break;
            }
            case FrameType.Diagnostics:
                // Diagnostics arrive as raw UTF-8 text rather than JSON.
                _listener.OnDiagnostics(System.Text.Encoding.UTF8.GetString(frame.Payload));
                break;
            case FrameType.ErrorMessage:
                Fail(ControlCoding.Decode<ErrorMessage>(frame.Payload).Message);
                break;
            case FrameType.Disconnect:
                // Closing here makes the connection raise Closed with no error, so the listener
                // gets OnClosed(null) rather than OnFailed.
                _connection.Close();
                break;
        }
    }

    // Latency + liveness

    private void StartPinging()
    {
        // The timer swap takes the same lock as the timer's sends, so a restart can't interleave
        // with a ping being sealed.
        lock (_sendLock)
        {
            _pingTimer?.Dispose();
            // A zero due time sends the first ping immediately, then one every PingInterval.
            _pingTimer = new Timer(_ =>
            {
                var b = new byte[8];
                System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(b, System.Diagnostics.Stopwatch.GetTimestamp());
                SendSealed(new WireFrame(FrameType.Ping, b));
            }, null, TimeSpan.Zero, PingInterval);
        }
    }

    private void StopPinging()
    {
        // Nulling the field lets StartPinging and StopPinging be called repeatedly in any order.
        lock (_sendLock) { _pingTimer?.Dispose(); _pingTimer = null; }
    }

    private void Fail(string message)
    {
        // Only the first failure reaches the listener, but every call still marks the session
        // closing and closes the connection.
        if (Interlocked.Exchange(ref _failed, 1) == 0)
            _listener.OnFailed(message);
        _closing = true;
        _connection.Close();
    }
}
