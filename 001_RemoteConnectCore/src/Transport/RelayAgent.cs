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
/// 该类角色：被连接的一方（受控端 / host / agent）的中继客户端。
/// 主动连出到中继服务器、注册后一直挂着等"玩家来了"：收到 RelayIncoming 就反拨一条连接去
/// 把那个会话的 host 一端塞进已有的 ClientSession 状态机。整个 host 类从此不知道自己被NAT挡住了。
///
/// 与 RelayClient 的关系：RelayClient 由玩家（客户端）使用 → 控制连接 + 直连 + 回退中继一次性拨通；
/// RelayAgent 由受控端使用 → 一条控制连接注册等入站、每个入站会话再反拨一条数据连接。
/// 两边写成两个类而不是一个，是因为它们的生命周期不同：RelayClient 一次性，RelayAgent 需要自动重连（NAT 条目会过期）。
/// </summary>
public sealed class RelayAgent : IDisposable
{
    private readonly string _serverHost;
    private readonly int _serverPort;
    private readonly Func<RelayRegisterMessage> _register;     // 每次注册重发（续租/访问码轮换都经此读当前值）
    private FrameConnection? _control;
    /// <summary>
    /// Used as a concurrent set, since only the keys matter; it lets Dispose reach dial-backs that
    /// have not paired yet.
    /// </summary>
    private readonly ConcurrentDictionary<FrameConnection, byte> _pendingDials = new();  // 还在等 RelayJoined 的反拨
    private readonly CancellationTokenSource _cts = new();
    private readonly Func<CancellationToken, Task<FrameConnection>> _connectControl;
    private readonly TimeSpan _retryDelay;
    private readonly Func<byte[], byte[]>? _sign;              // 对注册挑战签名；为 null 时不应答挑战

    /// <summary>
    /// 收到反拨连接（已发出 join、还没被对端碰过）。接住它、交给 ClientSession.AttachConnection。
    /// 必须尽快订阅——订阅时它就可能已经收到 RelayJoined 帧并被回填。
    /// </summary>
    public event Action<FrameConnection>? IncomingConnection;

    /// <summary>已注册到中继=true，掉线=false；设备列表据此变绿/灰。</summary>
    public event Action<bool>? StatusChanged;

    /// <summary>传输事件日志（"registered with relay ..." / 反拨失败 ...）。</summary>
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

    /// <summary>启动控制循环（fire-and-forget）。失败很常见：服务器没开 / 没公网 / 防火墙——退避重试，绝不抛到调用方。</summary>
    public void Start() => _ = Task.Run(ControlLoop);

    /// <summary>受控端改了昵称 / 电量等 → 立刻重发一次注册帧让授权端看到最新，不必等下次重连。</summary>
    public void Reregister() => _control?.Send(ControlCoding.Frame(FrameType.RelayRegister, _register()));

    /// <summary>收不到任何帧多久就认定死了。TCP keepalive 默认约 2 小时、host 在省电时没有空闲流量来触发它，两边会变成"互相等在读"。</summary>
    private const long SilenceLimitMs = 65_000;

    /// <summary>
    /// 维持与中继服务器的控制连接。
    /// 连接可能静默死亡——NAT 映射会悄悄过期。靠连接关闭回调之外再加静默超时，才不会永远以为自己已注册。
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

        // 反拨连接在收到 RelayJoined 之前没有任何会话可以接它。
        // 30 秒没配上就丢掉——玩家那边会拨空，由玩家重连，比在这里堆积连接好；
        // 但丢之前主动关掉，否则服务器那端的 session 会晾到它自己的超时。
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

        // 等 RelayJoined 的期限只对**配对**阶段成立。一旦配上就不再 Close，否则正在跑的会话会被一起掐掉。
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
