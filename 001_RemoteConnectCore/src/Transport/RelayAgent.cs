/*
 * Keeps one control connection to the relay server, registers this machine on it, and rebuilds it
 * after a close, a failure or 65 seconds without any frame, waiting the retry delay between
 * attempts. Frames on that connection trigger three things: a dial-back per incoming session, a
 * wake-on-LAN burst, or a signed answer to a registration challenge. Each dial-back is a separate
 * connection that sends a host join and waits up to 30 seconds for RelayJoined before it is handed
 * to IncomingConnection subscribers or closed. Dispose cancels the loop and closes the control
 * connection and any dial-back still waiting to pair.
 */
using System.Collections.Concurrent;
using RemoteConnect.Core.Protocol;

namespace RemoteConnect.Core.Transport;

/// <summary>
/// The relay client of the side being connected to, the host.
/// It dials out to the relay server, registers, and then stays connected waiting for a viewer: on RelayIncoming it
/// dials back a connection that carries the host end of that session into the usual HostSession handshake, so the
/// host never needs to know it sits behind NAT.
///
/// Beside RelayDialer: the viewer uses RelayDialer once per connection (relay request, direct attempt, relay
/// fallback); the host uses RelayAgent, one control connection that registers and waits, and one dial-back data
/// connection per incoming session. They are two classes because their lifetimes differ: RelayDialer is one-shot,
/// RelayAgent reconnects on its own (NAT entries expire).
/// </summary>
public sealed class RelayAgent : IDisposable
{
    private readonly string _serverHost;
    private readonly int _serverPort;
    private readonly Func<RelayRegisterMessage> _register;     // called for every registration, so each one carries the current values
    private FrameConnection? _control;
    /// <summary>
    /// Used as a concurrent set, since only the keys matter; it lets Dispose reach dial-backs that
    /// have not paired yet.
    /// </summary>
    private readonly ConcurrentDictionary<FrameConnection, byte> _pendingDials = new();  // dial-backs still waiting for RelayJoined
    private readonly CancellationTokenSource _cts = new();
    private readonly Func<CancellationToken, Task<FrameConnection>> _connectControl;
    private readonly TimeSpan _retryDelay;
    private readonly Func<byte[], byte[]>? _sign;              // signs the registration challenge; when null, challenges go unanswered

    /// <summary>
    /// A dial-back connection has paired (its join is sent and the viewer has not used it yet). The subscriber takes
    /// it and hands it to a host session. Subscribe early: a connection may pair as soon as the agent starts.
    /// </summary>
    public event Action<FrameConnection>? IncomingConnection;

    /// <summary>True once registered with the relay, false when the link drops.</summary>
    public event Action<bool>? StatusChanged;

    /// <summary>Transport events for the log ("registered with relay ...", a failed dial-back ...).</summary>
    public event Action<string>? Log;

    public RelayAgent(string serverHost, int serverPort, Func<RelayRegisterMessage> register,
                      Func<CancellationToken, Task<FrameConnection>>? connectControl = null,
                      TimeSpan? retryDelay = null,
                      Func<byte[], byte[]>? sign = null)
    {
        _sign = sign;
        _serverHost = serverHost;
        _serverPort = serverPort;
        _register = register;
        // Without an injected connector, each attempt opens a new FrameConnection to the same host
        // and port with a 10-second connect timeout.
        _connectControl = connectControl ?? (ct => FrameConnection.ConnectAsync(serverHost, serverPort, TimeSpan.FromSeconds(10), ct));
        // The default wait between reconnect attempts is 5 seconds.
        _retryDelay = retryDelay ?? TimeSpan.FromSeconds(5);
    }

    /// <summary>Starts the control loop without waiting for it. Failures are common (server down, no internet, a
    /// firewall): the loop waits and retries, and never throws to the caller.</summary>
    public void Start() => _ = Task.Run(ControlLoop);

    /// <summary>The host's details changed, such as its name: sends the registration again at once, so viewers see
    /// the change without waiting for the next reconnect.</summary>
    public void Reregister() => _control?.Send(ControlCoding.Frame(FrameType.RelayRegister, _register()));

    /// <summary>How long without any frame before the link counts as dead. TCP keepalive defaults to about 2 hours,
    /// and an idle host sends nothing to trigger it, so both ends would otherwise sit waiting to read.</summary>
    private const long SilenceLimitMs = 65_000;

    /// <summary>
    /// Keeps the control connection to the relay server up.
    /// The connection can die silently when a NAT mapping expires. A silence timeout on top of the close callback
    /// keeps the agent from believing forever that it is registered.
    /// </summary>
    private async Task ControlLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            // A new completion source is made for each attempt, so a Closed callback from an
            // earlier connection cannot end this attempt's wait.
            var closed = new TaskCompletionSource();
            try
            {
                var connection = await _connectControl(_cts.Token);
                _control = connection;
                // The frame callback and this loop both touch this captured 64-bit value, so every
                // access goes through Interlocked.
                var lastHeard = Environment.TickCount64;

                // The close handler is attached before Start, so a close that happens during
                // start-up still completes the wait.
                connection.Closed += _ => closed.TrySetResult();
                connection.OnFrame = frame =>
                {
                    // Any frame counts as a sign of life, not only heartbeat replies.
                    Interlocked.Exchange(ref lastHeard, Environment.TickCount64);
                    if (frame.Type == FrameType.RelayIncoming)
                    {
                        var incoming = ControlCoding.Decode<RelayIncomingMessage>(frame.Payload);
                        // The dial-back is not awaited, so a slow connect does not hold up
                        // handling of later frames on the control link.
                        _ = DialSession(incoming.SessionToken);
                    }
                    else if (frame.Type == FrameType.RelayWake)
                    {
                        var wake = ControlCoding.Decode<RelayWakeMessage>(frame.Payload);
                        var sent = WakeOnLan.Send(wake.MacAddresses);
                        Log?.Invoke($"waking a computer on this network ({sent} packet(s))");
                    }
                    else if (frame.Type == FrameType.RelayRegisterChallenge && _sign != null)
                    {
                        var c = ControlCoding.Decode<RelayRegisterChallengeMessage>(frame.Payload);
                        // The signed bytes are the fixed Context prefix followed by the server's
                        // nonce.
                        var proof = _sign(RelayRegisterProofMessage.Context.Concat(c.Nonce).ToArray());
                        connection.Send(ControlCoding.Frame(FrameType.RelayRegisterProof,
                            new RelayRegisterProofMessage { Signature = proof }));
                    }
                };
                // Handlers are set before Start so that no early frame arrives with no handler.
                connection.Start();
                // _register is called again on every connection, so each registration carries the
                // current values.
                connection.Send(ControlCoding.Frame(FrameType.RelayRegister, _register()));
                // Reported as registered once the register frame is sent, not when the server
                // answers.
                StatusChanged?.Invoke(true);
                Log?.Invoke($"registered with relay {_serverHost}:{_serverPort}");

                while (!closed.Task.IsCompleted)
                {
                    // Wakes every 20 seconds unless the connection closes first; a cancelled delay
                    // throws and is caught below.
                    var first = await Task.WhenAny(closed.Task, Task.Delay(TimeSpan.FromSeconds(20), _cts.Token));
                    if (first == closed.Task) break;

                    // Example: if the last frame came just after the check at t=0, the checks at
                    // 20, 40 and 60 s pass, and the check at 80 s (80 > 65) closes the link.
                    if (Environment.TickCount64 - Interlocked.Read(ref lastHeard) > SilenceLimitMs)
                    {
                        Log?.Invoke("relay connection went silent; reconnecting");
                        connection.Close();
                        break;
                    }
                    // The heartbeat goes out only while the link is not silent, and it gives the
                    // server a reason to answer.
                    connection.Send(WireFrame.Empty(FrameType.RelayHeartbeat));
                }
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Log?.Invoke($"relay connection failed: {ex.Message}");
            }

            // Reached after a close, a silence timeout or a failure, so false is also reported
            // when registration never succeeded.
            StatusChanged?.Invoke(false);
            // Cancellation during the retry wait ends the loop instead of reconnecting.
            try { await Task.Delay(_retryDelay, _cts.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task DialSession(string token)
    {
        FrameConnection relay;
        // Each session gets a new TCP connection to the relay's address; the control connection is
        // never reused for session data.
        try { relay = await FrameConnection.ConnectAsync(_serverHost, _serverPort, TimeSpan.FromSeconds(10), _cts.Token); }
        catch (Exception ex)
        {
            Log?.Invoke($"relay dial-back failed: {ex.Message}");
            return;
        }

        // Until RelayJoined arrives, no session can take the dial-back.
        // One not paired within 30 seconds is dropped: the viewer's dial then fails and the viewer reconnects, which
        // beats piling up connections here. It is closed first, or the server's end would wait for its own timeout.
        var joined = 0;
        // Tracked until it pairs or closes, so Dispose can close it.
        _pendingDials[relay] = 0;

        // Removal on close keeps failed dial-backs from piling up in the set.
        relay.Closed += error => _pendingDials.TryRemove(relay, out _);
        relay.OnFrame = frame =>
        {
            if (frame.Type != FrameType.RelayJoined) return;
            // The exchange makes the hand-off happen only once, even if RelayJoined arrives twice.
            if (Interlocked.Exchange(ref joined, 1) == 1) return;
            // The handler is cleared before the hand-off, so later frames go only to whatever
            // handler the receiver installs.
            relay.OnFrame = null;
            _pendingDials.TryRemove(relay, out _);
            IncomingConnection?.Invoke(relay);
        };
        relay.Start();
        relay.Send(ControlCoding.Frame(FrameType.RelayJoin,
            new RelayJoinMessage { SessionToken = token, Role = "host" }));

        // The deadline for RelayJoined applies only while pairing. A paired connection is not closed, or the running
        // session would be cut off with it.
        try { await Task.Delay(TimeSpan.FromSeconds(30), _cts.Token); }
        catch (OperationCanceledException) { }
        // Paired connections are left alone; only an unpaired one is closed, including when
        // Dispose cancelled the wait early.
        if (Volatile.Read(ref joined) == 0) relay.Close();
    }

    public void Dispose()
    {
        // Cancellation comes first, so the control loop stops and does not reconnect after
        // _control is closed.
        _cts.Cancel();
        _control?.Close();
        // Paired connections were already removed from the set, so this closes only dial-backs
        // still waiting for RelayJoined.
        foreach (var pending in _pendingDials.Keys) pending.Close();
    }
}
