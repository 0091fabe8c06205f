/*
 * Runs a background thread that every three seconds, or sooner when woken, checks that an agent
 * process is connected in the active console session. If none is, or after a session change, it
 * stops the old agent and launches a new one as SYSTEM in that session, connected over a freshly
 * named pipe. The pipe, process, session and display list are shared between that thread, pipe
 * callbacks and outside callers, and are guarded by one lock. Messages from the agent are routed
 * to display, video, clipboard and status handlers. AgentMedia turns the host's media calls into
 * messages for whichever agent is current and replays the stream request after a restart.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using RemoteConnect.Core.Host;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Interop;
using RemoteConnect.Windows.Ipc;

namespace RemoteConnect.Windows.Service;

/// <summary>
/// Keeps an agent running in the console session. The agent does the actual
/// screen capture and input injection, and it can only do those inside that
/// session, so this service stays in session 0 and tracks the console
/// session, starting a new agent whenever the session changes.
/// </summary>

internal sealed class AgentManager : IDisposable
{
    /// <summary>
    /// Guards the pipe, process, session and display list, which the management thread, pipe
    /// callbacks and outside callers all touch.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Wakes the management loop before its three-second wait ends. Set by session changes, display
    /// requests, pipe closure and disposal.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// Set by the first display report. After that, later waits return at once with whatever list
    /// is current.
    /// </summary>
    private readonly ManualResetEventSlim _displaysReady = new(false);
    private readonly Thread _thread;
    private volatile bool _disposed;
    private volatile bool _restartRequested;

    private MessagePipe? _pipe;
    private Process? _process;
    /// <summary>
    /// uint.MaxValue means no agent session yet. It matches what WTSGetActiveConsoleSessionId
    /// returns when there is no console session.
    /// </summary>
    private uint _session = uint.MaxValue;
    private List<DisplayInfo> _displays = [];
    /// <summary>
    /// The pending copied-files request. At most one is held here, and the agent's file-list reply
    /// completes whichever one is stored.
    /// </summary>
    private TaskCompletionSource<List<string>>? _copiedFiles;

    public AgentManager(ConsoleLockMonitor locks)
    {
        Media = new AgentMedia(this, locks);
        // A background thread, so it doesn't keep the process alive. It only runs once Start is
        // called.
        _thread = new Thread(ManagementLoop) { IsBackground = true, Name = "agent-manager" };
    }

    public AgentMedia Media { get; }

    /// <summary>
    /// The files in the clipboard and their on-disk paths, asked of the
    /// agent in the console session. Empty when there's no agent or it
    /// doesn't answer in time.
    /// </summary>
    public async Task<List<string>> CopiedFilesAsync()
    {
        // Continuations run asynchronously, so completing the reply from the pipe's message
        // callback doesn't run the awaiting caller's code on that thread.
        var reply = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Replacing an earlier pending request completes it with an empty list, so only the newest
        // caller waits for the agent's answer.
        Interlocked.Exchange(ref _copiedFiles, reply)?.TrySetResult([]);
        lock (_gate)
        {
            if (_pipe == null) return [];
            // Sent under the lock so the null check and the send see the same pipe.
            _pipe.Send(MessageTypes.ClipboardFilesRequest, []);
        }

        // If the agent doesn't reply within five seconds, the caller gets an empty list.
        try { return await reply.Task.WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (TimeoutException) { return []; }
    }

    /// <summary>The agent's latest reported status.</summary>
    public AgentStatus? Status { get; private set; }

    /// <summary>Whether an agent is connected and its process still running.</summary>
    public bool IsRunning
    {
        get
        {
            // A set pipe alone isn't enough, since the process may have exited before its pipe's
            // Closed handler cleared the field.
            lock (_gate) return _pipe != null && _process is { HasExited: false };
        }
    }

    /// <summary>Fires when an agent connects or drops, or reports a new status.</summary>
    public event Action? StatusChanged;

    public void Start() => _thread.Start();

    /// <summary>Invoked on session logon/logoff/lock/unlock.</summary>
    public void OnSessionChange()
    {
        // The flag makes the next loop pass restart the agent even when one is already connected
        // in the console session. The event makes that pass happen now instead of after the wait.
        _restartRequested = true;
        _wake.Set();
    }

    internal void Send(byte type, byte[] payload)
    {
        // Dropped without error when no agent is connected.
        lock (_gate) _pipe?.Send(type, payload);
    }

    internal void SendJson<T>(byte type, T value)
    {
        lock (_gate) _pipe?.SendJson(type, value);
    }

    /// <summary>Ask the agent running in <paramref name="session"/> to lock its screen.</summary>
    internal bool RequestLock(uint session)
    {
        lock (_gate)
        {
            // Refuses when the connected agent belongs to a different session than the one asked
            // for, so only an agent in that session gets the lock request.
            if (_pipe == null || _session != session) return false;
            _pipe.Send(MessageTypes.Lock, []);
            return true;
        }
    }

    internal IReadOnlyList<DisplayInfo> WaitForDisplays(TimeSpan timeout)
    {
        // Wakes the loop so an agent is started now if none runs. It then waits up to the timeout
        // for the first display report and returns the current list, which is empty if none has
        // arrived.
        _wake.Set();
        _displaysReady.Wait(timeout);
        lock (_gate) return _displays;
    }

    private void ManagementLoop()
    {
        while (!_disposed)
        {
            try
            {
                var console = Native.WTSGetActiveConsoleSessionId();

                bool agentInConsole;
                lock (_gate)
                    agentInConsole = _pipe != null && _process is { HasExited: false } && _session == console;

                // Nothing happens while there's no console session. Otherwise the agent is
                // restarted when it is missing, dead, in another session, or a session change was
                // signalled. The flag is cleared before Restart, so a change arriving during the
                // restart causes another pass.
                if (console != uint.MaxValue && (!agentInConsole || _restartRequested))
                {
                    _restartRequested = false;
                    Restart(console);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a launch error thrown by Restart, is logged and retried
                // on a later pass rather than ending the thread.
                Log.Error("agent management failed", ex);
            }

            // Waits three seconds between checks unless woken early.
            _wake.WaitOne(TimeSpan.FromSeconds(3));
        }
    }

    private void Restart(uint session)
    {
        // The old agent is closed and given up to two seconds to exit before a new one is
        // launched.
        StopAgent();

        // A new random name for each launch, so each agent gets its own pipe.
        var pipeName = $"RemoteConnect-Agent-{Guid.NewGuid():N}";
        // The agent runs as SYSTEM, so SYSTEM has to be able to connect to
        // this pipe.
        var pipeSecurity = new PipeSecurity();
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        // Allows a single client instance, in byte mode. Message framing is done by MessagePipe.
        var server = NamedPipeServerStreamAcl.Create(
            pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pipeSecurity);

        Process process;
        try
        {
            // The pipe name reaches the agent on its command line.
            process = LaunchAsSystemInSession(session, $"--agent {pipeName}");
        }
        catch
        {
            // If the launch fails, the pipe is disposed and the error goes up to the management
            // loop, which logs it and tries again later.
            server.Dispose();
            throw;
        }

        try
        {
            // If the agent dies before connecting (bad session, missing
            // resources), don't stall the management loop on it.
            using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Blocks the management thread for up to 15 seconds until the agent connects.
            server.WaitForConnectionAsync(connectCts.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            Log.Warn("agent did not connect in time");
            server.Dispose();
            TryKill(process);
            process.Dispose();
            // No fields are set, so the next loop pass sees no agent and launches again.
            return;
        }

        var pipe = new MessagePipe(server);
        pipe.Message += OnAgentMessage;
        // Only clears _pipe if it still holds this pipe, so a late Closed from a replaced agent
        // doesn't drop the new one. Waking the loop starts a replacement at once.
        pipe.Closed += () =>
        {
            Log.Warn("agent pipe closed");
            lock (_gate)
            {
                if (ReferenceEquals(_pipe, pipe)) _pipe = null;
            }
            StatusChanged?.Invoke();
            _wake.Set();
        };

        // Published before pipe.Start, so a Closed event from this pipe finds it in _pipe and
        // clears it.
        lock (_gate)
        {
            _pipe = pipe;
            _process = process;
            _session = session;
        }
        pipe.Start();
        Log.Info($"agent running in session {session} (pid {process.Id})");
        // Re-sends the last stream request so an active viewer keeps getting video from the new
        // agent.
        Media.ResumeIfStreaming();
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// Unknown message types are ignored. Decode errors are caught and logged, so one bad message
    /// doesn't escape the pipe's callback.
    /// </summary>
    private void OnAgentMessage(byte type, byte[] payload)
    {
        try
        {
            switch (type)
            {
                case MessageTypes.Displays:
                    var displays = MessagePipe.ReadJson<List<DisplayInfo>>(payload);
                    // The list is swapped under the lock, then the ready event releases any
                    // WaitForDisplays callers.
                    lock (_gate) _displays = displays;
                    _displaysReady.Set();
                    break;
                case MessageTypes.VideoConfig:
                    // Video goes to the sink set by AgentMedia.Start. With no stream active, the
                    // message is dropped.
                    Media.Sink?.Config(ControlCoding.Decode<VideoConfigMessage>(payload));
                    break;
                case MessageTypes.VideoPacket:
                    Media.Sink?.Packet(VideoPacket.Decode(payload));
                    break;
                case MessageTypes.CopiedText:
                    Media.RaiseCopiedText(Encoding.UTF8.GetString(payload));
                    break;
                case MessageTypes.ClipboardFiles:
                    // Takes the pending request out so that only one reply completes it. A reply
                    // with no request pending is discarded.
                    Interlocked.Exchange(ref _copiedFiles, null)?.TrySetResult(
                        MessagePipe.ReadJson<List<string>>(payload));
                    break;

                case MessageTypes.Status:
                    Status = MessagePipe.ReadJson<AgentStatus>(payload);
                    StatusChanged?.Invoke();
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"bad agent message {type}: {ex.Message}");
        }
    }

    /// <summary>
    /// Takes the pipe and process out under the lock and closes them outside it, so waiting up to
    /// two seconds for the exit doesn't hold _gate.
    /// </summary>
    private void StopAgent()
    {
        MessagePipe? pipe;
        Process? process;
        lock (_gate)
        {
            pipe = _pipe;
            process = _process;
            _pipe = null;
            _process = null;
        }
        pipe?.Close();
        if (process != null && !process.WaitForExit(2000)) TryKill(process);
        process?.Dispose();
    }

    private static void TryKill(Process process)
    {
        // Errors, such as the process having already exited, are swallowed.
        try { process.Kill(); } catch { }
    }

    /// <summary>
    /// Launch the agent as SYSTEM in the target session. SYSTEM is what lets
    /// it capture the secure desktop and the lock screen, which the user's
    /// own token can't reach.
    /// </summary>
    private static Process LaunchAsSystemInSession(uint session, string arguments)
    {
        var ownToken = IntPtr.Zero;
        var newToken = IntPtr.Zero;
        try
        {
            // Starts from the service's own token, so the agent runs as the same account. The
            // rights asked for cover duplicating the token and changing its session.
            if (!Native.OpenProcessToken(Native.GetCurrentProcess(),
                    Native.TOKEN_DUPLICATE | Native.TOKEN_ASSIGN_PRIMARY | Native.TOKEN_QUERY |
                    Native.TOKEN_ADJUST_SESSIONID | Native.TOKEN_ADJUST_DEFAULT, out ownToken))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenProcessToken");

            // CreateProcessAsUser needs a primary token. The session id is changed on this copy,
            // not on the service's own token.
            if (!Native.DuplicateTokenEx(ownToken, Native.MAXIMUM_ALLOWED, IntPtr.Zero,
                    Native.SecurityImpersonation, Native.TokenPrimary, out newToken))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx");

            uint sessionId = session;
            // Moving the token into the target session is what makes the new process start there
            // instead of session 0.
            if (!Native.SetTokenInformation(newToken, Native.TokenSessionId, ref sessionId, sizeof(uint)))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "SetTokenInformation(TokenSessionId)");

            // Passing no environment block lets the child inherit the service's environment.
            return CreateProcess(newToken, arguments, IntPtr.Zero);
        }
        finally
        {
            if (ownToken != IntPtr.Zero) Native.CloseHandle(ownToken);
            if (newToken != IntPtr.Zero) Native.CloseHandle(newToken);
        }
    }

    /// <summary>
    /// Launch this program as the session's logged-on user, so its windows
    /// open on their desktop rather than SYSTEM's.
    /// </summary>
    public static Process LaunchAsUserInSession(uint session, string arguments)
    {
        var userToken = IntPtr.Zero;
        var newToken = IntPtr.Zero;
        var environment = IntPtr.Zero;
        try
        {
            // Needs a signed-in user in the session. When there is none, the call fails and the
            // error is thrown.
            if (!Native.WTSQueryUserToken(session, out userToken))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "WTSQueryUserToken");

            if (!Native.DuplicateTokenEx(userToken, Native.MAXIMUM_ALLOWED, IntPtr.Zero,
                    Native.SecurityImpersonation, Native.TokenPrimary, out newToken))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx");

            // Builds the user's own environment variables, so the child sees their profile paths
            // rather than the service's.
            Native.CreateEnvironmentBlock(out environment, newToken, false);
            return CreateProcess(newToken, arguments, environment);
        }
        finally
        {
            if (environment != IntPtr.Zero) Native.DestroyEnvironmentBlock(environment);
            if (userToken != IntPtr.Zero) Native.CloseHandle(userToken);
            if (newToken != IntPtr.Zero) Native.CloseHandle(newToken);
        }
    }

    private static Process CreateProcess(IntPtr token, string arguments, IntPtr environment)
    {
        var exe = AppPaths.CurrentExe;
        // Names the interactive window station's default desktop so the child attaches to the
        // visible desktop.
        var startup = new Native.STARTUPINFO
        {
            cb = Marshal.SizeOf<Native.STARTUPINFO>(),
            lpDesktop = @"winsta0\default",
        };

        // The Unicode flag is added only when an environment block is passed, since
        // CreateEnvironmentBlock produces a Unicode block.
        uint creationFlags = Native.CREATE_NO_WINDOW | Native.NORMAL_PRIORITY_CLASS |
            (environment != IntPtr.Zero ? Native.CREATE_UNICODE_ENVIRONMENT : 0);

        // The executable path is quoted so a path with spaces stays one argument. The working
        // directory is the executable's folder.
        if (!Native.CreateProcessAsUser(token, null, $"\"{exe}\" {arguments}", IntPtr.Zero, IntPtr.Zero,
                false, creationFlags, environment, Path.GetDirectoryName(exe), ref startup,
                out var info))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser");

        // The thread handle isn't needed. The process is opened as a Process by id before its raw
        // handle is closed, so the returned object can still be waited on and killed.
        Native.CloseHandle(info.hThread);
        var process = Process.GetProcessById((int)info.dwProcessId);
        Native.CloseHandle(info.hProcess);
        return process;
    }

    public void Dispose()
    {
        // The flag is set before the wake, so the loop sees it as soon as it wakes and exits. The
        // loop is joined, so a restart still in progress publishes its agent before the agent is
        // stopped.
        _disposed = true;
        _wake.Set();
        if (_thread.IsAlive) _thread.Join();
        StopAgent();
    }
}

/// <summary>
/// The host device's ends of the media pipe, speaking to whatever agent the
/// service currently has running.
/// </summary>
internal sealed class AgentMedia(AgentManager manager, ConsoleLockMonitor locks) : IHostMedia
{
    /// <summary>
    /// The last stream request, kept so it can be replayed to a new agent. Null when not streaming.
    /// </summary>
    private AgentStart? _streaming;

    public IVideoSink? Sink { get; private set; }

    /// <summary>How this computer locks its session; null when locking isn't available.</summary>
    public ConsoleLocker? Locker { get; set; }

    /// <summary>
    /// Waits up to 15 seconds for an agent to report its displays.
    /// </summary>
    public IReadOnlyList<DisplayInfo> GetDisplays() => manager.WaitForDisplays(TimeSpan.FromSeconds(15));

    public void Start(uint displayId, StreamSettings settings, IVideoSink sink)
    {
        // The sink is set before the request goes out, so the agent's first config and packets
        // have somewhere to go.
        Sink = sink;
        _streaming = new AgentStart(displayId, settings.MaxFrameRate, settings.Bitrate,
            settings.MaxLongEdge, settings.HideCursor);
        manager.SendJson(MessageTypes.Start, _streaming);
    }

    /// <summary>Re-ask for the streaming session, e.g. after an agent restart.</summary>
    public void ResumeIfStreaming()
    {
        if (_streaming is { } start) manager.SendJson(MessageTypes.Start, start);
    }

    public void Stop()
    {
        // Cleared first, so an agent restart after Stop doesn't start streaming again.
        _streaming = null;
        Sink = null;
        manager.Send(MessageTypes.Stop, []);
    }

    public void RequestKeyframe() => manager.Send(MessageTypes.RequestKeyframe, []);

    /// <summary>
    /// Builds a plain-text report: a header, lock state, displays, streaming state, log tails, each
    /// user's tray log, recent crash events and processes. The per-user log and event-log parts
    /// catch their own errors and record them in the report.
    /// </summary>
    public string CollectDiagnostics()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"ObdaNex for Windows {AppPaths.Version} on {Environment.OSVersion}, " +
                      $"{Environment.MachineName}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"lock: {locks.DescribeSignals()}");
        // TimeSpan.Zero reports whatever list is known now, without waiting for an agent.
        sb.AppendLine($"displays: {string.Join("; ", manager.WaitForDisplays(TimeSpan.Zero).Select(d => $"{d.Id} {d.Name}{(d.IsMain ? " main" : "")}"))}");
        sb.AppendLine($"streaming: {(_streaming is { } s ? $"display {s.DisplayId}" : "no")}");

        foreach (var name in new[] { "service", "agent", "tray" })
        {
            sb.AppendLine().AppendLine($"===== {name}.log =====");
            // Up to 120 KiB from the end of each log.
            sb.Append(Log.Tail(name, 120 * 1024));
        }

        // The tray runs as the user and logs to their own profile, so read
        // each profile's log directly.
        try
        {
            // Profiles are looked for under Users on the system drive, falling back to C:\ when no
            // root is found.
            var usersDir = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Users");
            foreach (var dir in Directory.EnumerateDirectories(usersDir))
            {
                var trayLog = Path.Combine(dir, "AppData", "Local", "RemoteConnect", "logs", "tray.log");
                if (!File.Exists(trayLog)) continue;
                sb.AppendLine().AppendLine($"===== {trayLog} =====");
                // ReadWrite and Delete sharing let the file be read while the tray still has it
                // open.
                using var stream = new FileStream(trayLog, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // Only the last 40 KiB is read. A 102,400-byte log is read from offset 61,440
                // (102,400 − 40,960); a shorter one is read from its start.
                stream.Seek(Math.Max(0, stream.Length - 40 * 1024), SeekOrigin.Begin);
                sb.Append(new StreamReader(stream).ReadToEnd());
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"(user tray logs: {ex.Message})");
        }

        sb.AppendLine().AppendLine("===== crashes =====");
        try
        {
            // XPath filter for events from the two crash providers in the last 86,400,000 ms,
            // which is 24 hours.
            var query = "*[System[(Provider[@Name='Application Error'] or Provider[@Name='.NET Runtime']) " +
                        "and TimeCreated[timediff(@SystemTime) <= 86400000]]]";
            // Asks for at most three events, newest first, as text.
            var startInfo = new ProcessStartInfo("wevtutil.exe",
                $"qe Application /q:\"{query}\" /c:3 /rd:true /f:text")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(startInfo)!;
            // All output is read before waiting, so wevtutil isn't left blocked on a full output
            // pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            // Capped at the first 16 KiB of characters.
            sb.Append(output.Length > 16 * 1024 ? output[..(16 * 1024)] : output);
        }
        catch (Exception ex)
        {
            sb.AppendLine($"(event log: {ex.Message})");
        }

        sb.AppendLine().AppendLine("===== processes =====");
        foreach (var process in Process.GetProcessesByName("RemoteConnect"))
        {
            string started;
            // StartTime can throw for processes this account can't query, so "?" is shown instead.
            try { started = process.StartTime.ToString("HH:mm:ss"); }
            catch (Exception) { started = "?"; }
            // Working set in whole MiB; for example, 52,428,800 bytes shows as 50 MB.
            sb.AppendLine($"pid {process.Id}, session {process.SessionId}, started {started}, " +
                          $"memory {process.WorkingSet64 / (1024 * 1024)} MB");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Passes the viewer's acknowledgement of the frame with this timestamp on to the agent.
    /// </summary>
    public void VideoAcked(ulong pts) => manager.Send(MessageTypes.VideoAck, RemoteConnect.Core.Transport.VideoAck.Encode(pts));

    public void ApplyInput(IReadOnlyList<InputEvent> events)
        => manager.Send(MessageTypes.InputEvent, InputEventCodec.Encode(events));

    public void SetClipboard(string text)
        => manager.Send(MessageTypes.ClipboardText, Encoding.UTF8.GetBytes(text));

    public event Action<string>? ClipboardChanged;

    /// <summary>
    /// Called by AgentManager when the agent reports copied text.
    /// </summary>
    public void RaiseCopiedText(string text) => ClipboardChanged?.Invoke(text);

    /// <summary>
    /// Only ctrlAltDel is handled; other actions are ignored. SendSAS is called from the service
    /// itself, with false because the caller is a service.
    /// </summary>
    public void PerformSpecialAction(string action)
    {
        if (action != "ctrlAltDel") return;
        Log.Info("sending Ctrl+Alt+Del");
        try { Native.SendSAS(false); }
        catch (Exception ex) { Log.Error("SendSAS failed", ex); }
    }

    /// <summary>Whether the console session is showing its lock screen.</summary>
    public bool? ScreenLocked => locks.Locked;

    /// <summary>
    /// Subscriptions pass straight through to the lock monitor's Changed event.
    /// </summary>
    public event Action? HostStateChanged
    {
        add => locks.Changed += value;
        remove => locks.Changed -= value;
    }

    /// <summary>Whether a locker is available to lock the session.</summary>
    public bool CanLock => Locker != null;

    /// <summary>
    /// Does nothing when no locker is set.
    /// </summary>
    public void LockScreen() => Locker?.Lock();
}
