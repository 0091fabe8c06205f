using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Interop;
using RemoteConnect.Windows.Ipc;
using RemoteConnect.Windows.Ui;

namespace RemoteConnect.Windows.Service;

/// <summary>
/// The service's end of the pipe the tray program connects to. It relays prompts and status to
/// whichever tray instances are up — there is one per logged-on user — and reports their answers
/// back. It owns no session logic, only transport onto and off the pipe.
/// </summary>
internal sealed class TrayBridge : IDisposable
{
    /// <summary>
    /// A tray instance and the session it is attached to.
    /// </summary>
    private sealed record Client(MessagePipe Pipe, uint SessionId);

    private readonly List<Client> _clients = new();
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cts = new();
    private TrayApprovalRequest? _pendingApproval;
    public volatile bool ConsoleLocked;

    private const uint MbTopmost = 0x00040000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientSessionId(SafePipeHandle pipe, out uint sessionId);

    /// <summary>True while the console is locked right now.</summary>
    public Func<bool>? ConsoleLockedNow;

    /// <summary>
    /// Where the user may be looking: every active session but the console's, plus the console
    /// while it is unlocked.
    /// </summary>
    private HashSet<uint> PromptSessions()
    {
        uint console = Native.WTSGetActiveConsoleSessionId();
        var sessions = Native.ActiveSessions().Where(s => s != console).ToHashSet();
        if (!ConsoleLocked && ConsoleLockedNow?.Invoke() != true && console != uint.MaxValue)
            sessions.Add(console);
        return sessions;
    }

    /// <summary>True when some connected tray is attached to this session.</summary>
    public bool HasClientInSession(uint session)
    {
        lock (_gate) return _clients.Any(c => c.SessionId == session);
    }

    /// <summary>True when a tray is connected from a session a prompt would reach.</summary>
    public bool CanPrompt
    {
        get
        {
            var sessions = PromptSessions();
            lock (_gate) return _clients.Any(c => sessions.Contains(c.SessionId));
        }
    }

    public event Action<TrayApprovalResponse>? ApprovalAnswered;
    public event Action? DisconnectRequested;
    public event Action? ReloadRequested;
    public event Action? CheckUpdateRequested;
    public event Action? InstallUpdateRequested;
    public event Action<string>? NameRequested;

    /// <summary>Fired when a tray connects or disconnects, so status can be pushed right away.</summary>
    public event Action? ClientsChanged;

    public void Start() => Task.Run(AcceptLoop);

    private async Task AcceptLoop()
    {
        // The tray runs in the users' sessions, so the pipe has to let authenticated users into
        // a LocalSystem-owned pipe.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));

        while (!_cts.IsCancellationRequested)
        {
            NamedPipeServerStream? stream = null;
            try
            {
                stream = NamedPipeServerStreamAcl.Create("RemoteConnect-Tray",
                    PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
                await stream.WaitForConnectionAsync(_cts.Token);
                GetNamedPipeClientSessionId(stream.SafePipeHandle, out var session);
                Attach(new Client(new MessagePipe(stream), session));
            }
            catch (OperationCanceledException)
            {
                stream?.Dispose();
                break;
            }
            catch (Exception e)
            {
                stream?.Dispose();
                Log.Warn("tray pipe accept failed: " + e.Message);
                await Task.Delay(1000);
            }
        }
    }

    private void Attach(Client client)
    {
        client.Pipe.Message += (type, payload) => OnMessage(client, type, payload);
        client.Pipe.Closed += () =>
        {
            lock (_gate) _clients.Remove(client);
            ClientsChanged?.Invoke();
        };

        lock (_gate) _clients.Add(client);
        client.Pipe.Start();
        Log.Info($"tray connected from session {client.SessionId}");

        // A tray that connects while a prompt is open still has to see it.
        var pending = _pendingApproval;
        if (pending != null && PromptSessions().Contains(client.SessionId))
            client.Pipe.SendJson(MessagePipe.TrayMessages.Approval, pending);

        ClientsChanged?.Invoke();
    }

    private void OnMessage(Client client, byte type, byte[] payload)
    {
        try
        {
            switch (type)
            {
                case MessagePipe.TrayMessages.ApprovalResponse:
                    // An answer from a session no prompt went to is stale or impossible — drop it
                    // rather than let some other session decide this host's prompt.
                    if (!PromptSessions().Contains(client.SessionId) &&
                        client.SessionId != Native.WTSGetActiveConsoleSessionId())
                    {
                        Log.Warn($"ignoring approval from inactive session {client.SessionId}");
                        break;
                    }
                    ApprovalAnswered?.Invoke(MessagePipe.ReadJson<TrayApprovalResponse>(payload));
                    break;
                case MessagePipe.TrayMessages.DisconnectRequest:
                    DisconnectRequested?.Invoke();
                    break;
                case MessagePipe.TrayMessages.ReloadConfiguration:
                    ReloadRequested?.Invoke();
                    break;
                case MessagePipe.TrayMessages.CheckForUpdate:
                    CheckUpdateRequested?.Invoke();
                    break;
                case MessagePipe.TrayMessages.RenameHost:
                    NameRequested?.Invoke(MessagePipe.ReadJson<string>(payload) ?? "");
                    break;
                case MessagePipe.TrayMessages.InstallUpdate:
                    InstallUpdateRequested?.Invoke();
                    break;
            }
        }
        catch (Exception e)
        {
            Log.Warn($"bad tray message {type}: {e.Message}");
        }
    }

    /// <summary>
    /// Asks the tray in <paramref name="session"/> to lock to the secure desktop, which only that
    /// user's tray can do. False when there is no tray there — the caller locks directly instead.
    /// </summary>
    public bool RequestLock(uint session)
    {
        lock (_gate)
        {
            var client = _clients.FirstOrDefault(c => c.SessionId == session);
            if (client is null) return false;
            client.Pipe.Send(MessagePipe.TrayMessages.LockRequest, Array.Empty<byte>());
            return true;
        }
    }

    public void Broadcast(ServiceStatus status)
    {
        lock (_gate)
            foreach (var client in _clients)
                client.Pipe.SendJson(MessagePipe.TrayMessages.Status, status);
    }

    /// <summary>
    /// A tray notifies into its own session, which is where the person is. When no tray is
    /// attached in that session the service cannot reach the desktop through the pipe, so it asks
    /// with WTSSendMessage instead, which delivers into any session the service can address.
    /// </summary>
    public void RequestApproval(TrayApprovalRequest request)
    {
        _pendingApproval = request;

        // Every session a prompt would reach at once.
        var sessions = PromptSessions();
        List<uint> noTray;
        lock (_gate)
        {
            foreach (var client in _clients.Where(c => sessions.Contains(c.SessionId)))
                client.Pipe.SendJson(MessagePipe.TrayMessages.Approval, request);
            noTray = sessions.Where(s => !_clients.Any(c => c.SessionId == s)).ToList();
        }
        foreach (var session in noTray)
            AskWithMessageBox(session, request);
    }

    private void AskWithMessageBox(uint session, TrayApprovalRequest request)
    {
        Log.Info($"asking in session {session} with a message box (no tray there)");
        _ = Task.Run(() =>
        {
            var title = Strings.AppName;
            var body = Strings.ApprovalTitle(request.PeerName) + "\n\n" + Strings.ApprovalBody;

            // Kept on top: this box is the consent prompt for a stranger to drive the machine,
            // and left below other windows it stops being a question and becomes a window the
            // viewer waits on without anyone seeing why.
            bool ok = Native.WTSSendMessageW(Native.WTS_CURRENT_SERVER_HANDLE, session,
                title, title.Length * 2, body, body.Length * 2,
                MbTopmost | Native.MB_ICONQUESTION | Native.MB_YESNO | Native.MB_SETFOREGROUND,
                request.TimeoutSeconds, out int response, true);

            if (!ok)
            {
                Log.Warn($"message box in session {session} failed: {Marshal.GetLastWin32Error()}");
                return;
            }

            Log.Info($"message box in session {session} answered {response}");
            bool answered = response is Native.IDYES or 7; // or IDNO
            if (answered && _pendingApproval?.Token == request.Token)
                ApprovalAnswered?.Invoke(new TrayApprovalResponse(request.Token,
                    Approve: response == Native.IDYES, AlwaysAllow: false));
        });
    }

    /// <summary>Withdraws the prompt once the service has decided, e.g. on timeout.</summary>
    public void DismissApproval(string token)
    {
        if (_pendingApproval?.Token == token) _pendingApproval = null;
        lock (_gate)
            foreach (var client in _clients)
                client.Pipe.SendJson(MessagePipe.TrayMessages.ApprovalDismissed, token);
    }

    public void Dispose()
    {
        _cts.Cancel();
        List<Client> clients;
        lock (_gate) { clients = _clients.ToList(); _clients.Clear(); }
        foreach (var client in clients)
        {
            try { client.Pipe.Close(); } catch (Exception) { }
        }
    }
}
