/*
 * Runs one host-side connection from its first frame to teardown. The connection's frame callback
 * feeds each inbound frame into one dispatcher, which holds a single shared lock while it moves
 * the peer through four stages: hello; admission by trust store, brief allowance, owner approval
 * or password proof; the exchange of signed session inits; and then encrypted session frames. An
 * authorized flag set at admission gates session init and encrypted frames, and the secure
 * session's established state gates several outbound reports. Delayed tasks and a timer close
 * connections that stay silent, unanswered or unopened. The media source pushes video and host
 * state back through a nested sink and event handlers, which take the same lock before sending.
 * Declares host session states, string codes reported for failed file transfers, and contracts for
 * delivering video and receiving or sending files.
 */
using System.Text;
using RemoteConnect.Core.Crypto;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Core.Transport;

namespace RemoteConnect.Core.Host;

/// <summary>
/// One accepted connection on the host side: runs the admission handshake, waits
/// for the owner's approval unless the sender is already trusted, encrypts, and
/// drives the video stream. Host session frames: <c>WireFrame</c>.
/// </summary>
public sealed class HostSession
{
    /// <summary>
    /// How long an approval request may stay unanswered before it is refused.
    /// </summary>
    public static readonly TimeSpan ApprovalTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long a just-accepted connection may stay silent before the hello —
    /// connections that never admit anyone would otherwise wait forever.
    /// </summary>
    public static readonly TimeSpan DefaultHandshakeTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long an admitted connection may stay silent before it's declared dead.
    /// </summary>
    public static readonly TimeSpan DefaultSilenceLimit = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Bad passwords allowed on one connection before it's told to give up; the
    /// per-device <c>PasswordAttemptLimiter</c> is what stops it coming back for
    /// another.
    /// </summary>
    public const int MaxPasswordAttempts = 5;

    /// <summary>
    /// How much video may queue unsent before the sender is treated as too slow
    /// for the real-time stream and handled by the keyframe-rollback rule:
    /// frames beyond this are dropped and the host asks the
    /// capture pipeline for a keyframe instead of letting delay accumulate.
    /// </summary>
    public const long VideoBacklogLimit = 4 * 1024 * 1024;

    /// <summary>
    /// Raised with AwaitingApproval from the hello path and with Streaming from session init, both
    /// while the gate is held, and with Closed from teardown after the gate is released.
    /// </summary>
    public event Action<HostSessionEvent>? StateChanged;
    public event Action<string>? Log;

    private readonly FrameConnection _connection;
    private readonly DeviceIdentity _identity;
    private readonly TrustStore _trustStore;
    /// <summary>
    /// Null means no access password: the challenge then says passwords are off, any pair proof is
    /// refused, and an unattended host rejects outright.
    /// </summary>
    private readonly string? _passwordVerifier;
    private readonly IHostMedia _media;
    /// <summary>
    /// Consulted only when a hello is neither trusted nor briefly allowed and no password is set.
    /// </summary>
    private readonly Func<bool> _canPrompt;
    /// <summary>
    /// Its established state decides whether Close sends a disconnect, whether clipboard and lock
    /// state are reported, and whether teardown grants a brief allowance.
    /// </summary>
    private readonly SecureSession _secure = new(SessionRole.Host);
    private readonly PasswordAttemptLimiter _passwordLimiter;
    private readonly TimeSpan _handshakeTimeout;
    private readonly TimeSpan _silenceLimit;
    /// <summary>
    /// One lock for all handshake and session state, taken by the inbound handler, the UI calls,
    /// the timers and the media callbacks; Monitor locks are re-entrant, so Reject can lock again
    /// from inside Handle.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Written with Interlocked so the liveness timer can read it without taking the gate.
    /// </summary>
    private long _lastReceived = Environment.TickCount64;
    private Timer? _livenessTimer;
    /// <summary>
    /// True only when the hello matched a trust-store entry, so EndIfNoLongerTrusted never ends
    /// sessions admitted by brief allowance, approval or password.
    /// </summary>
    private bool _admittedAsTrusted;
    private bool _forgotten;
    /// <summary>
    /// Cleared only by Teardown, and checked by every delayed task and callback before it acts.
    /// </summary>
    private bool _alive = true;
    /// <summary>
    /// The first hello only; its signing key is the identity used for trust, limits and session
    /// verification for the whole connection.
    /// </summary>
    private HelloMessage? _peerHello;
    private byte[]? _pendingSalt;
    /// <summary>
    /// True from the challenge until a grant or refusal; Approve, Reject and the delayed pair-proof
    /// retry all test it under the gate, so the first decision wins and later ones do nothing.
    /// </summary>
    private bool _awaitingApproval;
    /// <summary>
    /// Set by either admission path; SessionInit and Encrypted frames are refused until it is set.
    /// </summary>
    private bool _authorized;
    /// <summary>
    /// Keeps the host's session init to a single send, whether admission or the peer's init reaches
    /// SendOurSessionInit first.
    /// </summary>
    private bool _sentSessionInit;
    /// <summary>
    /// Counts wrong passwords on this connection only, separate from the limiter's per-device
    /// record.
    /// </summary>
    private int _failedPasswordAttempts;
    private uint _displayId;
    private StreamSettings _settings = StreamSettings.Default;
    /// <summary>
    /// Lets SelectDisplay treat a reselect of the current display as a keyframe request rather than
    /// a restart.
    /// </summary>
    private bool _streamingStarted;
    /// <summary>
    /// Set when video is dropped for backlog and cleared by the next keyframe that is sent; the
    /// field below holds the tick of the last keyframe request made while dropping.
    /// </summary>
    private bool _droppingUntilKeyframe;
    private long _lastBacklogKeyframe;
    /// <summary>
    /// The viewer's opt-in to lock-state reports, taken afresh from every Quality message.
    /// </summary>
    private bool _reportsHostState;

    /// <summary>
    /// The last screen-lock state sent — lock and unlock are told once, not on
    /// every host-state change.
    /// </summary>
    private bool? _reportedLocked;

    /// <summary>
    /// Null when no file store was given: incoming file frames are then ignored and the video
    /// config does not offer receiving.
    /// </summary>
    private readonly FileReceiver? _files;
    /// <summary>
    /// Null disables FileRequest handling and the SendsFiles flag in the video config.
    /// </summary>
    private readonly ICopiedFiles? _copied;
    private readonly FileSender _outgoing;
    private bool _collectingCopiedFiles;

    /// <summary>
    /// Sent as the refusal message when there is no password and no one to prompt.
    /// </summary>
    public const string UnattendedRejection =
        "No one is at this computer to accept the connection. Set an access password on it for unattended access.";

    /// <param name="canPrompt">
    /// Whether someone at this computer can answer an approval prompt —
    /// prompting someone who isn't there would mean queueing a dialog for nobody.
    /// </param>
    public HostSession(FrameConnection connection, DeviceIdentity identity, TrustStore trustStore,
        string? passwordVerifier, IHostMedia media, Func<bool> canPrompt,
        PasswordAttemptLimiter? passwordLimiter = null, TimeSpan? handshakeTimeout = null,
        TimeSpan? silenceLimit = null, IFileStore? files = null, ICopiedFiles? copied = null)
    {
        _copied = copied;
        // Outgoing transfers are sent through SendSealed, so their frames are encrypted like every
        // other session frame.
        _outgoing = new FileSender(SendSealed);
        _outgoing.Log += line => Log?.Invoke(line);
        if (files is not null)
        {
            _files = new FileReceiver(files);
            _files.Log += line => Log?.Invoke(line);
        }
        // Without a shared limiter, each session builds its own, and that one can only see
        // failures from this connection.
        _passwordLimiter = passwordLimiter ?? new PasswordAttemptLimiter(MaxPasswordAttempts, 10);
        _handshakeTimeout = handshakeTimeout ?? DefaultHandshakeTimeout;
        _silenceLimit = silenceLimit ?? DefaultSilenceLimit;
        _connection = connection;
        _identity = identity;
        _trustStore = trustStore;
        _passwordVerifier = passwordVerifier;
        _media = media;
        _canPrompt = canPrompt;
    }

    /// <summary>
    /// Read under the gate because Teardown clears the flag from the connection's Closed event.
    /// </summary>
    public bool IsAlive { get { lock (_gate) return _alive; } }
    /// <summary>
    /// Falls back to a fixed name before any hello has arrived.
    /// </summary>
    public string PeerName { get { lock (_gate) return _peerHello?.DeviceName ?? "Unknown device"; } }

    public void Start()
    {
        // Both handlers are attached before the connection starts, so no early frame or close is
        // missed; Teardown runs only from this Closed event.
        _connection.Closed += _ => Teardown();
        _connection.OnFrame = Handle;
        _connection.Start();

        // A socket that connects and then says nothing would otherwise sit
        // here forever, holding a descriptor and a receive loop.
        _ = Task.Delay(_handshakeTimeout).ContinueWith(_ =>
        {
            // Checks only that a hello arrived; after that, the approval timeout and
            // RequireSessionSoon bound the wait.
            lock (_gate)
                if (!_alive || _peerHello is not null) return;
            Log?.Invoke($"admission: no hello within {_handshakeTimeout.TotalSeconds:0} s — closing");
            _connection.Close();
        });
    }

    private string PeerLabel
    {
        get
        {
            // Read without the lock; callers here read it while already holding the gate.
            var hello = _peerHello;
            if (hello is null) return "unknown device";
            // Device name followed by the formatted device ID derived from the hello's signing
            // key.
            return hello.DeviceName + " (" + DeviceIdentity.Format(DeviceIdentity.DeviceIdFor(hello.SigningKey)) + ")";
        }
    }

    /// <summary>
    /// Admission is not a session: a connection that admits the sender and then
    /// never opens one is holding a seat and a capture loop for nothing, and no
    /// idempotent side effect sits on that path to kill the connection for us.
    /// </summary>
    private void RequireSessionSoon() => _ = Task.Delay(_handshakeTimeout).ContinueWith(_ =>
    {
        // With the default timeout, a peer granted admission must have finished the session-init
        // exchange within 10 s or it is closed.
        lock (_gate)
        {
            // Returns without closing if the session has already ended or the secure session was
            // established in the meantime.
            if (!_alive || _secure.IsEstablished) return;
            Log?.Invoke($"admission: {PeerLabel} admitted but never opened the session — closing");
        }
        _connection.Close();
    });

    /// <summary>
    /// The trust store just lost entries. A session admitted as trusted must not
    /// outlive its entry: forgetting a device has to get it out the door now, not
    /// whenever it next happens to reconnect.
    /// </summary>
    public void EndIfNoLongerTrusted(TrustStore trust)
    {
        lock (_gate)
        {
            // Does nothing once the session is dead, for sessions not admitted from the trust
            // store, and while the store still holds the signing key.
            if (!_alive || !_admittedAsTrusted || _peerHello is not { } hello
                || trust.FindBySigningKey(hello.SigningKey) is not null)
                return;
            _forgotten = true;   // the disconnect path must not also grant a brief allowance
            Log?.Invoke($"session: {PeerLabel} forgotten — disconnecting");
        }
        // Called after the gate is released, and Close takes it again to send the disconnect.
        Close();
    }

    /// <summary>Local close (tray item / app quit). Sends a best-effort disconnect first.</summary>
    public void Close()
    {
        // A sealed disconnect can only go out once the session is established; before that, the
        // socket is just closed.
        lock (_gate)
        {
            if (_secure.IsEstablished)
                SendSealed(WireFrame.Empty(FrameType.Disconnect));
        }
        _connection.Close();
    }

    // Called by the UI on the approval prompt.
    public void Approve(bool alwaysAllow)
    {
        // Checked under the gate, so an approval that comes after a timeout, a decline or a
        // teardown is ignored.
        lock (_gate)
        {
            if (!_awaitingApproval || _peerHello is null) return;
            // Always-allow stores a permanent trust entry; otherwise a brief allowance lets the
            // same device back in at hello without a prompt for as long as the allowance lasts.
            if (alwaysAllow)
                Trust(_peerHello);
            else
                _trustStore.AllowBriefly(_peerHello.SigningKey);
            Log?.Invoke($"admission: {PeerLabel} accepted at this computer{(alwaysAllow ? " (always allow)" : "")}");
            Grant();
        }
    }

    /// <summary>
    /// Uses Reject, which does nothing when no request is pending.
    /// </summary>
    public void Decline() => Reject("declined");

    private void Teardown()
    {
        lock (_gate)
        {
            // The alive check makes repeated Closed events harmless.
            if (!_alive) return;
            _alive = false;
            _awaitingApproval = false;
            _livenessTimer?.Dispose();
            _livenessTimer = null;
            // A real connection always leaves the sender a brief allowance to
            // come back — the old one may still be dead on the other end. But a
            // device that never opened a session (or was forgotten) doesn't.
            if (_secure.IsEstablished && !_forgotten && _peerHello is not null)
                _trustStore.AllowBriefly(_peerHello.SigningKey);
            if (_secure.IsEstablished)
                Log?.Invoke($"session: {PeerLabel} ended");
            // A session that couldn't finish its transfers shouldn't leave their
            // half-done files behind — the staging folder is the one place on
            // this machine a transfer writes.
            _files?.DiscardAll();
            // And shouldn't strand the waiter: the viewer never gets the
            // transfer's end flag on a dead connection.
            _outgoing.ConnectionLost();
        }
        // Media handlers are removed and capture stopped after the gate is released, then Closed
        // is reported.
        _media.HostStateChanged -= OnHostStateChanged;
        _media.ClipboardChanged -= OnClipboardChanged;
        _media.Stop();
        StateChanged?.Invoke(new HostSessionEvent(HostSessionState.Closed, PeerName));
    }

    // ---- inbound frames ---------------------------------------------------

    private void Handle(WireFrame frame)
    {
        // Any traffic at all proves the peer is alive.
        Interlocked.Exchange(ref _lastReceived, Environment.TickCount64);
        // Any exception from decoding, the handshake, opening a sealed frame or handling a session
        // frame is logged and closes the connection.
        try
        {
            lock (_gate)
            {
                // Frame types not listed here are ignored. Hello, PairProof and SessionInit arrive
                // in plain form; after admission, everything else comes as Encrypted frames that
                // are opened and dispatched a second time.
                switch (frame.Type)
                {
                    case FrameType.Hello:
                        HandleHello(ControlCoding.Decode<HelloMessage>(frame.Payload));
                        break;
                    case FrameType.PairProof:
                        HandlePairProof(ControlCoding.Decode<PairProofMessage>(frame.Payload));
                        break;
                    case FrameType.SessionInit:
                        HandleSessionInit(ControlCoding.Decode<SessionInitMessage>(frame.Payload));
                        break;
                    case FrameType.Encrypted:
                        // An encrypted frame before admission counts as a protocol violation and
                        // closes the connection.
                        if (!_authorized) throw new HandshakeException("encrypted frame before authorization");
                        HandleSessionFrame(_secure.Open(frame));
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            Log?.Invoke($"closing session: {ex.Message}");
            _connection.Close();
        }
    }

    private void HandleHello(HelloMessage hello)
    {
        // Only version 1 is accepted, and the check comes before the duplicate check, so even a
        // repeated hello with another version closes the connection.
        if (hello.ProtocolVersion != ProtocolInfo.ProtocolVersion)
            throw new HandshakeException($"protocol version {hello.ProtocolVersion} not supported");
        // Repeated hellos are ignored, so the peer's identity cannot change mid-connection.
        if (_peerHello is not null) return;
        _peerHello = hello;

        // Trust-store membership is checked first; a brief allowance admits the peer too, but does
        // not mark it as trusted.
        var trusted = _trustStore.FindBySigningKey(hello.SigningKey) is not null;
        if (trusted || _trustStore.IsBrieflyAllowed(hello.SigningKey))
        {
            Log?.Invoke($"admission: {PeerLabel} admitted ("
                + (trusted ? "trusted device" : "recently allowed") + ")");
            _admittedAsTrusted = trusted;
            _authorized = true;
            // An admitted peer gets the host's hello and session init instead of a challenge, and
            // then has one handshake timeout to open the session.
            SendPlain(FrameType.Hello, _identity.HelloMessage());
            SendOurSessionInit();
            RequireSessionSoon();
            return;
        }

        Log?.Invoke($"admission: {PeerLabel} asks to connect");
        // A password alone is sufficient access: when the
        // computer is unattended but has one set, that's what the sender is
        // knocking for — it proves itself below instead of waiting on a person
        // who isn't there.
        if (_passwordVerifier is null && !_canPrompt())
        {
            // Set first because Reject returns early unless a request is pending.
            _awaitingApproval = true;
            Reject(UnattendedRejection);
            return;
        }
        // A fresh salt for each connection; CheckPairProof verifies the proof against it.
        _pendingSalt = Pairing.MakeSalt();
        _awaitingApproval = true;
        // PasswordEnabled tells the viewer whether sending a password proof is possible; without
        // it, the viewer can only wait for the person here.
        SendPlain(FrameType.PairChallenge, new PairChallengeMessage
        {
            HostDeviceId = _identity.DeviceId,
            HostName = _identity.DeviceName,
            AgreementKey = _identity.AgreementKey.PublicKey,
            SigningKey = _identity.SigningKey.PublicKey,
            Salt = _pendingSalt,
            PasswordEnabled = _passwordVerifier is not null,
            Platform = ProtocolInfo.Platform,
        });
        StateChanged?.Invoke(new HostSessionEvent(HostSessionState.AwaitingApproval, hello.DeviceName));

        // Don't keep a seat and a capture loop alive for an unanswered request.
        _ = Task.Delay(ApprovalTimeout).ContinueWith(_ => Reject("timeout"));
    }

    /// <summary>
    /// A wrong password comes back as a message, and each connection gets a few
    /// tries; the per-device limiter is what keeps a caller from simply opening
    /// new connections to try again.
    /// </summary>
    private void HandlePairProof(PairProofMessage message)
    {
        // A proof is refused unless a request is pending with a salt and a password is set, so a
        // proof sent on an approval-only challenge closes the connection.
        if (!_awaitingApproval || _peerHello is not { } hello || _pendingSalt is null || _passwordVerifier is null)
            throw new HandshakeException("unexpected pair proof");

        // Asked first and recorded against the device, so a caller who knocks
        // from a fresh connection each time gets no more than one who waits.
        var decision = _passwordLimiter.Check(hello.SigningKey);
        // The limiter decides before the password is even checked: wait, locked, or go ahead.
        switch (decision.Verdict)
        {
            case PasswordAttemptLimiter.Verdict.Wait:
                // The wait runs off the receive loop rather than blocking it —
                // parking the loop for a device's wait would let a handful of
                // waiting connections pin the server.
                _ = Task.Delay(decision.Delay).ContinueWith(_ =>
                {
                    try
                    {
                        // The retry runs back through HandlePairProof, so the limiter is asked
                        // again and may answer wait or locked once more; nothing happens if the
                        // request was settled meanwhile.
                        lock (_gate)
                            if (_alive && _awaitingApproval) HandlePairProof(message);
                    }
                    catch (Exception ex)
                    {
                        Log?.Invoke($"closing session: {ex.Message}");
                        _connection.Close();
                    }
                });
                return;
            case PasswordAttemptLimiter.Verdict.Locked:
                Log?.Invoke($"admission: password from {PeerLabel} refused — locked for {decision.Delay.TotalSeconds:0} s");
                Reject("too many attempts");
                return;
            // Any verdict other than Wait or Locked goes on to verify the proof.
            default:
                CheckPairProof(message, hello);
                return;
        }
    }

    private void CheckPairProof(PairProofMessage message, HelloMessage hello)
    {
        if (_pendingSalt is not { } salt || _passwordVerifier is not { } verifier)
            throw new HandshakeException("unexpected pair proof");

        // Both sides derive the same shared secret from the key-agreement keys; the transcript
        // puts the host's public key before the peer's, and the proof is checked against that
        // order.
        var sharedSecret = _identity.AgreementKey.SharedSecret(hello.AgreementKey);
        var transcript = _identity.AgreementKey.PublicKey.Concat(hello.AgreementKey).ToArray();
        if (!Pairing.Verify(message.Proof, sharedSecret, salt, verifier, transcript))
        {
            // With the limit at 5, wrong passwords one to four each get a "wrong password" result
            // and the connection stays open for another proof; the fifth is refused and closed, or
            // an earlier one if the limiter locks first.
            _failedPasswordAttempts++;
            var nowLocked = _passwordLimiter.RecordFailure(hello.SigningKey);
            Log?.Invoke($"admission: wrong password from {PeerLabel}"
                + (nowLocked ? " — passwords locked for a while" : ""));
            // The limiter bounds this across connections; the per-connection
            // count bounds it within one.
            if (nowLocked || _failedPasswordAttempts >= MaxPasswordAttempts)
            {
                Reject("too many attempts");
            }
            else
            {
                SendPlain(FrameType.PairResult, new PairResultMessage { Success = false, Message = "wrong password" });
            }
            return;
        }

        // Success clears the device's record in the limiter and stores permanent trust, so later
        // hellos from this key skip the password.
        _passwordLimiter.RecordSuccess(hello.SigningKey);
        Log?.Invoke($"admission: {PeerLabel} admitted by password (now trusted)");
        Trust(hello);
        Grant();
    }

    private void Trust(HelloMessage hello) =>
        _trustStore.Trust(hello.DeviceId, hello.DeviceName, hello.AgreementKey, hello.SigningKey, hello.Platform);

    /// <summary>
    /// Runs under the gate, called from Approve and CheckPairProof; clearing the salt and the
    /// pending flag makes any later proof a protocol error.
    /// </summary>
    private void Grant()
    {
        _awaitingApproval = false;
        _pendingSalt = null;
        _authorized = true;
        SendPlain(FrameType.PairResult, new PairResultMessage { Success = true });
        SendOurSessionInit();
        RequireSessionSoon();
    }

    private void Reject(string reason)
    {
        // Decided under the gate that also guards _awaitingApproval in
        // HandlePairProof, not by a racy flag read.
        lock (_gate)
        {
            // Reject may run from a timeout task, from the UI or from inside Handle, and the gate
            // is re-entrant for the last.
            if (!_awaitingApproval) return;                 // already closed, or the other end won
            _awaitingApproval = false;                      // so the other caller becomes a no-op
            Log?.Invoke($"admission: {PeerLabel} refused ({reason})");
            SendPlain(FrameType.PairResult, new PairResultMessage { Success = false, Message = reason });
        }
        // The connection is closed half a second after the refusal result has been handed to the
        // connection.
        _ = Task.Delay(500).ContinueWith(_ => _connection.Close());
    }

    private void SendOurSessionInit()
    {
        if (_sentSessionInit) return;
        _sentSessionInit = true;
        // Signed with the host's signing key; the viewer verifies it against the key from the
        // challenge or hello.
        SendPlain(FrameType.SessionInit, _secure.SessionInit(_identity.SigningKey));
    }

    // ---- encrypted session ------------------------------------------------

    private void HandleSessionInit(SessionInitMessage message)
    {
        // The peer's init is accepted only after admission and is verified against the signing key
        // from its hello.
        if (!_authorized || _peerHello is not { } hello)
            throw new HandshakeException("session init before authorization");
        _secure.Establish(message, hello.SigningKey);
        SendOurSessionInit();
        // Silence is counted from establishment, not from construction or from the last handshake
        // frame.
        Interlocked.Exchange(ref _lastReceived, Environment.TickCount64);
        // A connection that stops speaking is dead, but the OS may hold its
        // TCP side open for hours after the sender has gone. Close it rather
        // than keep capturing and encoding for nobody.
        _livenessTimer = new Timer(_ =>
        {
            // Compared outside the gate; only the close decision takes it.
            if (Environment.TickCount64 - Interlocked.Read(ref _lastReceived) <= (long)_silenceLimit.TotalMilliseconds)
                return;
            lock (_gate)
            {
                if (!_alive) return;
                Log?.Invoke($"session: {PeerLabel} silent for {_silenceLimit.TotalSeconds:0} s — closing");
            }
            _connection.Close();
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(Math.Min(5, Math.Max(0.2, _silenceLimit.TotalSeconds / 4.0))));
        Log?.Invoke($"session: {PeerLabel} connected");
        StateChanged?.Invoke(new HostSessionEvent(HostSessionState.Streaming, hello.DeviceName));
        // Runs under the gate; if there are no displays, the exception reaches Handle's catch and
        // closes the connection.
        StartStreaming();
    }

    private void StartStreaming()
    {
        var displays = _media.GetDisplays();
        if (displays.Count == 0) throw new InvalidOperationException("no displays to share");
        // Prefers the display marked main; otherwise the first one listed.
        var mainDisplay = displays.FirstOrDefault(d => d.IsMain) ?? displays[0];
        _displayId = mainDisplay.Id;
        SendControl(FrameType.DisplayList, new DisplayListMessage
        {
            Displays = displays.ToList(),
            Selected = mainDisplay.Id,
        });
        // Set before media start, so a SelectDisplay for this same display only requests a
        // keyframe.
        _streamingStarted = true;
        // Each start gets a new sink bound to this session; the same happens on display and
        // quality changes.
        _media.Start(_displayId, _settings, new Sink(this));
        // Hooked after Start, and only while the session is still alive: a
        // teardown that already ran must not leave a dead session's handlers
        // on the media.
        if (_alive)
        {
            _media.HostStateChanged += OnHostStateChanged;
            _media.ClipboardChanged += OnClipboardChanged;
        }
    }

    private void HandleSessionFrame(WireFrame frame)
    {
        switch (frame.Type)
        {
            case FrameType.InputEvents:
                _media.ApplyInput(InputEventCodec.Decode(frame.Payload));
                break;
            case FrameType.SelectDisplay:
            {
                var select = ControlCoding.Decode<SelectDisplayMessage>(frame.Payload);
                // Reselecting the streamed display only requests a keyframe; any other ID restarts
                // capture on that display without being checked against the list sent earlier.
                if (select.DisplayId == _displayId && _streamingStarted)
                {
                    _media.RequestKeyframe();
                    break;
                }
                _displayId = select.DisplayId;
                _media.Start(_displayId, _settings, new Sink(this));
                break;
            }
            case FrameType.Quality:
            {
                var q = ControlCoding.Decode<QualityMessage>(frame.Payload);
                // Rates and bitrates of zero or less, and null size or cursor fields, keep the
                // current values; for example, rate 0 with bitrate 8000000 changes only the
                // bitrate.
                var candidate = _settings with
                {
                    MaxFrameRate = q.MaxFrameRate > 0 ? q.MaxFrameRate : _settings.MaxFrameRate,
                    Bitrate = q.MaxBitrate > 0 ? q.MaxBitrate : _settings.Bitrate,
                    MaxLongEdge = q.MaxLongEdgePixels ?? _settings.MaxLongEdge,
                    HideCursor = q.HideCursor ?? _settings.HideCursor,
                };
                // Settings are compared by value, so a Quality message that changes nothing does
                // not restart capture.
                if (candidate != _settings)
                {
                    _settings = candidate;
                    _media.Start(_displayId, _settings, new Sink(this));
                }
                // A missing or false flag turns reporting off until a later Quality message turns
                // it on.
                _reportsHostState = q.ReportsHostState == true;
                if (!_reportsHostState) _reportedLocked = null;     // a viewer that opts in later is told the truth
                ReportHostState();
                break;
            }
            case FrameType.FileStart or FrameType.FileData or FrameType.FileEnd:
                if (_files is null) break;      // a viewer that never asked us to receive
                // One file frame can yield several statuses or none, and each one goes back
                // sealed.
                foreach (var status in _files.Handle(frame))
                    SendControl(FrameType.FileStatus, status);
                break;
            case FrameType.FileStatus:
                // Ours going out, the other way round: where the viewer's
                // transfers landed.
                _outgoing.Handle(ControlCoding.Decode<FileStatusMessage>(frame.Payload));
                break;
            case FrameType.FileRequest:
                SendCopiedFiles();
                break;
            case FrameType.Clipboard:
                _media.SetClipboard(ControlCoding.Decode<ClipboardMessage>(frame.Payload).Text);
                break;
            case FrameType.SpecialAction:
            {
                var action = ControlCoding.Decode<SpecialActionMessage>(frame.Payload).Action;
                // Diagnostics go back as raw UTF-8 text in their own frame type, not as a JSON
                // message; a null log sends nothing. Unknown actions are passed to the media as
                // given.
                if (action == "lockScreen")
                {
                    Log?.Invoke("viewer asked to lock the computer");
                    _media.LockScreen();
                }
                else if (action == "diagnostics")
                {
                    Log?.Invoke("viewer asked for diagnostics");
                    var log = _media.CollectDiagnostics();
                    if (log is not null)
                        SendSealed(new WireFrame(FrameType.Diagnostics, Encoding.UTF8.GetBytes(log)));
                }
                else
                    _media.PerformSpecialAction(action);
                break;
            }
            case FrameType.VideoAck:
                _media.VideoAcked(VideoAck.Decode(frame.Payload));
                break;
            case FrameType.Ping:
                // Echoes the ping payload unchanged in a sealed pong.
                SendSealed(new WireFrame(FrameType.Pong, frame.Payload));
                break;
            case FrameType.Disconnect:
                // The session is established by now, so teardown grants this peer a brief
                // allowance to return.
                _connection.Close();
                break;
        }
    }

    /// <summary>
    /// Sends the copied files, if any, and tells the viewer either way. No
    /// files is an outcome the viewer asked about, not silence: it would
    /// otherwise wait forever.
    /// </summary>
    /// <remarks>
    /// Read off the run loop, like everything else that touches the filesystem.
    /// One request at a time — asking again before the answer comes back would
    /// queue a second copy of everything behind the first.
    /// </remarks>
    private void SendCopiedFiles()
    {
        // Ignored without any reply when no source exists or a collection is already running.
        if (_copied is null || _collectingCopiedFiles) return;
        _collectingCopiedFiles = true;
        _ = Task.Run(async () =>
        {
            IReadOnlyList<OutgoingFile> files;
            try { files = await _copied.CollectAsync(); }
            catch (Exception ex)
            {
                Log?.Invoke($"can't read the copied files: {ex.Message}");
                // A read failure becomes an empty list, so the viewer still gets a result with the
                // noFiles error.
                files = [];
            }
            lock (_gate)
            {
                // Cleared under the gate before the alive check, so the next request can start
                // even if this result is dropped.
                _collectingCopiedFiles = false;
                if (!_alive) return;
                // Sizes are summed as unsigned 64-bit; for example, files of 10, 20 and 30 bytes
                // give Count 3, Size 60 and no error.
                var total = files.Aggregate(0UL, (sum, f) => sum + f.Size);
                Log?.Invoke($"sending {files.Count} copied item(s) to the viewer");
                SendControl(FrameType.FileRequestResult, new FileRequestResultMessage
                {
                    Count = files.Count,
                    Size = total,
                    Error = files.Count == 0 ? "noFiles" : null,
                });
                // Queued after the result message, so the viewer hears the count and size before
                // any file data.
                _outgoing.Enqueue(files);
            }
        });
    }

    private void OnClipboardChanged(string text)
    {
        lock (_gate)
        {
            // Media events can fire before the session is established or after teardown; those
            // changes are dropped.
            if (!_alive || !_secure.IsEstablished) return;
            SendControl(FrameType.Clipboard, new ClipboardMessage { Text = text });
        }
    }

    private void OnHostStateChanged()
    {
        lock (_gate) ReportHostState();
    }

    /// <summary>
    /// Tells an opted-in viewer whether the screen is locked, once per change.
    /// </summary>
    private void ReportHostState()
    {
        // Called from Quality handling and from media state events, both with the gate held.
        if (!_alive || !_reportsHostState || !_secure.IsEstablished) return;
        if (_media.ScreenLocked is not { } locked) return;  // a source that can't say reports nothing
        // For example, locked true is sent once, a second true is skipped, and the following false
        // is sent.
        if (locked == _reportedLocked) return;          // unchanged, or sent once already
        _reportedLocked = locked;
        SendControl(FrameType.HostState, new HostStateMessage
        {
            ScreenLocked = locked,
            CanLock = _media.CanLock ? true : null,
        });
    }

    // ---- media sink -------------------------------------------------------

    private sealed class Sink(HostSession session) : IVideoSink
    {
        /// <summary>
        /// Asks for a keyframe at most every two seconds while video is being
        /// dropped, so the stream resynchronises once the backlog drains.
        /// </summary>
        private void RequestKeyframeIfDue()
        {
            var now = Environment.TickCount64;
            // For example, with the last request at tick 10000, a packet at 11500 asks for nothing
            // and one at 12000 asks again.
            if (now - session._lastBacklogKeyframe < 2000) return;
            session._lastBacklogKeyframe = now;
            session._media.RequestKeyframe();
        }

        public void Config(VideoConfigMessage config)
        {
            // The media's video config is extended with this session's file capabilities before it
            // is sent.
            if (session._files is not null)
                config.ReceivesFolders = config.ReceivesFiles = true;
            if (session._copied is not null)
                config.SendsFiles = true;
            lock (session._gate)
                session.SendControl(FrameType.VideoConfig, config);
        }

        /// <summary>
        /// Runs on the media's thread and takes the session's gate before it touches the stream
        /// state.
        /// </summary>
        public void Packet(VideoPacket packet)
        {
            lock (session._gate)
            {
                if (!session._alive) return;
                // A real-time stream that's fallen too far behind is no longer
                // the screen. So keyframe rollback:
                // keyframes always go out, and the frames behind the backlog are
                // abandoned until the next keyframe.
                if (session._connection.QueuedBytes > VideoBacklogLimit && !packet.IsKeyframe)
                {
                    // Above 4 MiB queued (4,194,304 bytes), non-keyframes are dropped; keyframes
                    // are sent whatever the backlog.
                    session._droppingUntilKeyframe = true;
                    // Not on every frame that's skipped — this fires at the
                    // capture rate. At most one request every two seconds is
                    // enough to resynchronise once the queue drains.
                    RequestKeyframeIfDue();
                    return;
                }
                // Even after the backlog clears, delta frames stay dropped, because they build on
                // frames that were never sent; only a keyframe restarts the stream.
                if (session._droppingUntilKeyframe)
                {
                    if (!packet.IsKeyframe)
                    {
                        // Still dropping until a keyframe arrives — keep asking, paced.
                        RequestKeyframeIfDue();
                        return;
                    }
                    session._droppingUntilKeyframe = false;
                }
                session.SendSealed(new WireFrame(FrameType.VideoFrame, packet.Encode()));
            }
        }
    }

    // ---- sending helpers --------------------------------------------------

    private void SendPlain<T>(FrameType type, T message) =>
        _connection.Send(ControlCoding.Frame(type, message));

    /// <summary>Encrypts and sends a JSON control message.</summary>
    private void SendControl<T>(FrameType type, T message) =>
        SendSealed(ControlCoding.Frame(type, message));

    /// <summary>
    /// Used for all session traffic once established, including the file sender's frames.
    /// </summary>
    private void SendSealed(WireFrame frame) => _connection.Send(_secure.Seal(frame));
}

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
