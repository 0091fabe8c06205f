/*
 * Runs the service. Start loads the device identity and stores, then builds the lock monitor,
 * agents, tray bridge, updater, LAN listener and advertiser, and relay agent, in an order where
 * each part finds what it needs already built. Connections from the LAN listener and from the
 * relay both go to Accept, which admits one live HostSession at a time. Session state changes
 * drive the tray approval prompt through a pending token, and tray answers come back to the
 * session. A five-second heartbeat re-samples the lock state, pushes status to tray clients and
 * keeps tray helpers running. Fields shared across threads are guarded by _gate.
 */
using RemoteConnect.Core.Crypto;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Core.Host;
using RemoteConnect.Core.Transport;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Ipc;
using RemoteConnect.Windows.Interop;

namespace RemoteConnect.Windows.Service;

/// <summary>
/// The service's whole job once running: one trusted device at a time, reachable by both paths.
/// </summary>
internal sealed class HostRuntime : IDisposable
{
    private readonly object _gate = new();

    // Limits wrong password attempts; counts are per service process.
    private readonly PasswordAttemptLimiter _passwordLimiter = new(HostSession.MaxPasswordAttempts, 10);
    /// <summary>
    /// The last tray launch time per session ID, kept so a session gets a minute before another
    /// launch is tried there. It is written only by EnsureTrayRunning.
    /// </summary>
    private readonly Dictionary<uint, DateTime> _trayLaunches = new();
    /// <summary>
    /// Assigned in Start before any callback is wired. Rename replaces it under _gate.
    /// </summary>
    private DeviceIdentity _identity = null!;
    private TrustStore _trust = null!;
    private AccessPasswordStore _password = null!;
    private ConsoleLockMonitor _locks = null!;
    private AgentManager _agents = null!;
    private TrayBridge _trays = null!;
    private LanListener? _lan;
    private LanAdvertiser? _advertiser;
    private RelayAgent? _relay;
    private UpdateManager _updates = null!;
    /// <summary>
    /// The single admitted session. Accept replaces it, and it is cleared only when that same
    /// session ends.
    /// </summary>
    private HostSession? _active;
    /// <summary>
    /// The token of the approval prompt the trays are showing, or null when none is pending. A tray
    /// answer is acted on only if it carries this token.
    /// </summary>
    private string? _pendingToken;
    private bool _relayOnline;
    private Timer? _heartbeat;

    public void Start()
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        // Keys and device ID come from the data directory. A saved computer name, if present,
        // replaces the name while keeping both keys.
        _identity = DeviceIdentity.LoadOrCreate(AppPaths.DataDir, Environment.MachineName, DpapiProtector.Instance);
        var saved = ComputerName.Load();
        if (saved != null)
        {
            _identity = new DeviceIdentity(_identity.AgreementKey, _identity.SigningKey, saved);
        }

        // The trust and password stores must exist before any connection arrives, because Accept
        // hands them to each new session.
        ReloadStores();
        Log.Info($"device ID {DeviceIdentity.Format(_identity.DeviceId)} ({_identity.DeviceName})");
        _locks = new ConsoleLockMonitor();
        // Sampled once so the published lock state is current before the monitor is handed to the
        // agents and trays.
        _locks.Refresh();

        _agents = new AgentManager(_locks);
        _agents.StatusChanged += BroadcastStatus;
        _agents.Start();

        // The trays ask for the published lock state on demand through this delegate.
        _trays = new TrayBridge { ConsoleLockedNow = () => _locks.Locked };
        _trays.ApprovalAnswered += OnApprovalAnswered;
        _trays.DisconnectRequested += () => Active?.Close();
        _trays.ReloadRequested += () =>
        {
            ReloadStores();
            BroadcastStatus();
        };
        _trays.ClientsChanged += BroadcastStatus;
        _updates = new UpdateManager();
        _updates.Changed += BroadcastStatus;
        _trays.CheckUpdateRequested += () => _updates.CheckAsync();
        _trays.NameRequested += Rename;
        _trays.InstallUpdateRequested += () => _updates.InstallAsync(true);
        _trays.Start();

        // Needs _trays: the locker works through the tray helpers.
        _agents.Media.Locker = new ConsoleLocker(_agents, _trays, _locks);

        _lan = new LanListener();
        _lan.Connection += connection => Accept(connection, "LAN");
        _lan.Start();

        // Built after the LAN listener because it advertises that listener's port.
        _advertiser = new LanAdvertiser(_identity.DeviceName, _identity.DeviceId, _lan.Port);
        _advertiser.Refresh(LocalAddresses.List());

        // The host and port come from splitting on ':'; only the first two parts are used.
        var endpoint = RelayServer().Split(':');
        // Being a factory, it reads _identity and the addresses each time it is called, so
        // Reregister after a rename sends the new name.
        _relay = new RelayAgent(endpoint[0], int.Parse(endpoint[1]), () => new RelayRegisterMessage
        {
            DeviceId = _identity.DeviceId,
            Name = _identity.DeviceName,
            LanAddresses = LocalAddresses.List(),
            LanPort = _lan.Port,
            MacAddresses = WakeOnLan.MacAddresses(),
            WakesNeighbors = true,
            SigningKey = _identity.SigningKey.PublicKey
        }, sign: _identity.SigningKey.Sign);
        _relay.Log += Log.Info;
        _relay.StatusChanged += online =>
        {
            _relayOnline = online;
            BroadcastStatus();
        };
        _relay.IncomingConnection += connection => Accept(connection, "relay");
        _relay.Start();

        // Re-apply the wake setup once the system has settled after start.
        _ = Task.Delay(TimeSpan.FromSeconds(20)).ContinueWith(_ => WakeSetup.Apply());
        // The first tick fires five seconds after start, then one follows every five seconds.
        _heartbeat = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

        // This marker shows that the host actually started.
        try
        {
            File.WriteAllText(AppPaths.HealthMarker, AppPaths.Version);
        }
        catch (Exception e)
        {
            Log.Warn("health marker: " + e.Message);
        }
    }

    /// <summary>
    /// Read under _gate because Accept and OnSessionState replace _active from connection threads.
    /// </summary>
    private HostSession? Active
    {
        get { lock (_gate) return _active; }
    }

    /// <summary>
    /// Change this PC's name from the tray settings: the relay registration, the advertised
    /// LAN name and the status all follow.
    /// </summary>
    private void Rename(string requested)
    {
        var clean = ComputerName.Clean(requested);
        // Clean returns null for a name it rejects. An unchanged name does nothing.
        if (clean == null || clean == _identity.DeviceName) return;

        ComputerName.Save(clean);
        lock (_gate)
        {
            _identity = new DeviceIdentity(_identity.AgreementKey, _identity.SigningKey, clean);
        }

        Log.Info("computer renamed to " + clean);
        // Called after the new identity is in place, so the registration factory and the
        // advertiser both pick up the new name.
        _relay!.Reregister();
        _advertiser!.Rename(clean, LocalAddresses.List());
        BroadcastStatus();
    }

    private static string RelayServer()
    {
        try
        {
            // The registry value overrides the relay endpoint only if it is a string containing
            // ':'. A missing value or a failed read falls back to the default below.
            if (Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\RemoteConnect", "RelayServer", null) is string value
                && value.Contains(':'))
            {
                return value;
            }
        }
        catch (Exception)
        {
        }

        return Core.Viewer.RelayServer.DefaultEndpoint;
    }

    private void ReloadStores()
    {
        TrustStore trust;
        lock (_gate)
        {
            // The stores are re-read from the data directory and the old instances are replaced. A
            // running session keeps the trust store it was built with.
            _trust = new TrustStore(AppPaths.DataDir, DpapiProtector.Instance);
            _password = new AccessPasswordStore(AppPaths.DataDir, DpapiProtector.Instance);
            trust = _trust;
        }

        // Checked after the lock is released. The running session is ended if its device is no
        // longer in the reloaded trust list.
        Active?.EndIfNoLongerTrusted(trust);
    }

    // --- incoming connections ----------------------------------------------------------

    private void Accept(FrameConnection connection, string via)
    {
        lock (_gate)
        {
            // A session counts as busy only while it is alive, so a dead session left in _active
            // is replaced without waiting for its Ended event.
            if (_active is { IsAlive: true })
            {
                Log.Info($"refusing {via} connection from {connection.RemoteDescription}: busy");
                // Closing right after Send could lose the answer; give it time to go out.
                connection.Send(ControlCoding.Frame(FrameType.ErrorMessage, new ErrorMessage { Message = "busy" }));
                connection.Start();
                _ = Task.Delay(500).ContinueWith(_ => connection.Close());
                return;
            }

            // Each session gets the trust store and password verifier current at this moment.
            // Local approval is possible only while a tray can show a prompt.
            var session = new HostSession(
                connection,
                _identity,
                _trust,
                _password.Verifier,
                _agents.Media,
                canPrompt: () => _trays.CanPrompt,
                passwordLimiter: _passwordLimiter,
                files: new UserDownloadsStore(),
                copied: new UserCopiedFiles(_agents));
            session.Log += m => Log.Info("session: " + m);
            // The session is captured so that a late Ended event from a replaced session cannot
            // clear the newer one.
            session.StateChanged += e => OnSessionState(session, e);
            _active = session;
            Log.Info("incoming " + via + " connection from " + connection.RemoteDescription);
            // Started only after its handlers are attached, so no early state change is missed.
            session.Start();
        }
    }

    private void OnSessionState(HostSession session, HostSessionEvent e)
    {
        Log.Info($"session {e.State}: {e.PeerName}");
        switch (e.State)
        {
            case HostSessionState.AwaitingApproval:
                // Each prompt gets a new random token that overwrites any earlier one, so answers
                // to older prompts are ignored.
                var token = Guid.NewGuid().ToString("N");
                lock (_gate) _pendingToken = token;
                // The tray countdown matches the session's own approval timeout, in whole seconds.
                _trays.RequestApproval(new TrayApprovalRequest(token, e.PeerName, (int)HostSession.ApprovalTimeout.TotalSeconds));
                break;
            case HostSessionState.Streaming:
            case HostSessionState.Closed:
                string? pending;
                lock (_gate)
                {
                    pending = _pendingToken;
                    _pendingToken = null;
                    // Cleared only if _active is still this session, which leaves any newer
                    // session alone.
                    if (e.State == HostSessionState.Closed && ReferenceEquals(_active, session)) _active = null;
                }

                // Going active or ending removes any prompt still on screen, for example when the
                // session ends before the user answers.
                if (pending != null) _trays.DismissApproval(pending);
                break;
        }

        // Every state change refreshes the status, which shows a peer name only once no prompt is
        // pending.
        BroadcastStatus();
    }

    private void OnApprovalAnswered(TrayApprovalResponse response)
    {
        HostSession? session;
        lock (_gate)
        {
            if (response.Token != _pendingToken) return; // late click on an expired prompt
            session = _active;
        }

        Log.Info("approval answered: " + (response.Approve ? "accept" : "decline")
                                       + (response.AlwaysAllow ? " (always)" : ""));
        // Acts on the session that is active when the answer arrives; the token check above ties
        // the answer to its prompt.
        if (response.Approve) session?.Approve(response.AlwaysAllow);
        else session?.Decline();
    }

    public void OnSessionChange(SessionChangeKind kind, int sessionId)
    {
        Log.Info($"session change: {kind} (session {sessionId})");
        // Lock and unlock events count only for the console session. Events from other sessions
        // still reach the refresh below.
        var console = (int)Native.WTSGetActiveConsoleSessionId();
        switch (kind)
        {
            case SessionChangeKind.Lock when sessionId == console:
                _trays.ConsoleLocked = true;
                _locks.NoteLockEvent(true);
                break;
            case SessionChangeKind.Unlock when sessionId == console:
                _trays.ConsoleLocked = false;
                _locks.NoteLockEvent(false);
                _updates.CheckAsync();
                break;
            case SessionChangeKind.ConsoleChanged:
                // A console switch clears the recorded event, leaving the WTS and LogonUI signals
                // to decide for the new console session.
                _trays.ConsoleLocked = false;
                _locks.NoteLockEvent(null);
                _agents.OnSessionChange();
                break;
        }

        // Re-sampled for every kind of change, including the kinds the switch ignores.
        _locks.Refresh();
        BroadcastStatus();
    }

    // --- housekeeping ------------------------------------------------------------------

    private void Tick()
    {
        _locks.Refresh();
        BroadcastStatus();
        EnsureTrayRunning();
        // Adapters come and go; people move between networks.
        _advertiser!.Refresh(LocalAddresses.List());
    }

    /// <summary>Start the tray only where none is running: the console session, plus any
    /// other active session.</summary>
    private void EnsureTrayRunning()
    {
        var console = Native.WTSGetActiveConsoleSessionId();
        var sessions = Native.ActiveSessions();
        // The console session comes first, even if ActiveSessions does not list it. uint.MaxValue
        // means no console session and is skipped.
        if (console != uint.MaxValue && !sessions.Contains(console)) sessions.Insert(0, console);

        // After an update, reopen the window in the first session that has no client yet.
        if (File.Exists(UpdateManager.ReopenMarker))
        {
            // Only the first session that accepts the launch gets the window. The marker is
            // deleted then, so later ticks do not reopen it.
            foreach (var s in sessions.Where(s => !_trays.HasClientInSession(s)))
            {
                try
                {
                    AgentManager.LaunchAsUserInSession(s, "--open");
                    File.Delete(UpdateManager.ReopenMarker);
                    // This also counts as a tray launch, so the loop below waits a minute before
                    // launching in that session.
                    _trayLaunches[s] = DateTime.UtcNow;
                    Log.Info($"reopened the window in session {s} after an update");
                    break;
                }
                catch (Exception e)
                {
                    // Expected while the session has no usable token; a later tick retries.
                    Log.Info($"window not reopened in session {s}: {e.Message}");
                }
            }
        }

        foreach (var s in sessions)
        {
            if (_trays.HasClientInSession(s)) continue;
            // For example, a tray launched 40 s ago that has not connected is left alone; at 60 s
            // another launch is tried.
            if (_trayLaunches.TryGetValue(s, out var last) && DateTime.UtcNow - last < TimeSpan.FromMinutes(1))
                continue; // give a fresh tray time to connect

            // Stamped before the launch, so a failed launch also waits a minute before the next
            // try.
            _trayLaunches[s] = DateTime.UtcNow;
            try
            {
                AgentManager.LaunchAsUserInSession(s, "--tray");
                Log.Info($"started tray in session {s}");
            }
            catch (Exception e)
            {
                Log.Info($"tray not started in session {s}: {e.Message}");
            }
        }
    }

    private void BroadcastStatus()
    {
        // Status events can fire during Start before the tray bridge exists. Broadcasting is
        // skipped until then.
        if (_trays == null) return;
        ServiceStatus status;
        lock (_gate)
        {
            var active = _active;
            // Built under _gate so the identity, stores, session and pending token form one
            // consistent snapshot. The broadcast itself runs after the lock is released.
            status = new ServiceStatus(
                _identity.DeviceId,
                _identity.DeviceName,
                _relayOnline,
                _password.Verifier != null,
                _trust.All.Count,
                active is { IsAlive: true } && _pendingToken == null ? active.PeerName : null,
                _agents.IsRunning,
                _agents.Status?.Capture ?? "—",
                _agents.Status?.Encoder ?? "—",
                AppPaths.Version,
                _updates?.Available?.Version,
                _updates?.Current.ToString() ?? "Idle",
                _updates?.Error,
                NameChosen: ComputerName.Load() != null);
        }

        _trays.Broadcast(status);
    }

    public void Dispose()
    {
        // The heartbeat goes first so no new ticks start. The updater, the active session, both
        // network paths, the trays, the agents and the lock monitor follow. A field is still null
        // if Start stopped early, and its step is then skipped.
        Action?[] steps =
        [
            _heartbeat == null ? null : _heartbeat.Dispose,
            _updates == null ? null : _updates.Dispose,
            () => Active?.Close(),
            _relay == null ? null : _relay.Dispose,
            _advertiser == null ? null : _advertiser.Dispose,
            _lan == null ? null : _lan.Dispose,
            _trays == null ? null : _trays.Dispose,
            _agents == null ? null : _agents.Dispose,
            _locks == null ? null : _locks.Dispose
        ];
        foreach (var step in steps)
        {
            try
            {
                // A failing step is logged and the remaining steps still run.
                step?.Invoke();
            }
            catch (Exception e)
            {
                Log.Info("shutdown step failed: " + e.Message);
            }
        }
    }
}
