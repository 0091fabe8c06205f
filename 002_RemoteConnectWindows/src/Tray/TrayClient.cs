/*
 * Keeps the tray connected to the service over the "RemoteConnect-Tray" named pipe. ConnectLoop
 * runs on the thread pool and tries to connect within 2 s; on failure it reports a null status and
 * waits 2 s before trying again. Once connected, it wraps the stream in a MessagePipe, sends hello
 * (type 1) with this process's session id, and waits until the pipe closes. It then clears _pipe,
 * reports null again and loops. Incoming types 101–104 become events or a workstation lock, and
 * outgoing commands are fire-and-forget sends that are dropped while _pipe is null.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Interop;
using RemoteConnect.Windows.Ipc;

namespace RemoteConnect.Windows.Tray;

/// <summary>
/// Talks to the service's tray pipe: keeps one connection, reconnects when the
/// service restarts, and turns pipe traffic into events for the UI.
/// </summary>
internal sealed class TrayClient : IDisposable
{
    public event Action<ServiceStatus?>? StatusChanged;
    public event Action<TrayApprovalRequest>? ApprovalRequested;
    public event Action<string>? ApprovalDismissed;

    private readonly CancellationTokenSource _cts = new();
    private MessagePipe? _pipe;
    /// <summary>
    /// Only the first failure in a row is logged; a successful connection resets the flag so that
    /// the next outage is logged again.
    /// </summary>
    private bool _failing;

    /// <summary>
    /// The task is not awaited; the loop runs until _cts is cancelled.
    /// </summary>
    public void Start() => Task.Run(ConnectLoop);

    private async Task ConnectLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            var stream = new NamedPipeClientStream(".", "RemoteConnect-Tray", PipeDirection.InOut,
                PipeOptions.Asynchronous);
            try
            {
                // On cancellation ConnectAsync throws, the catch below runs, and Task.Delay then
                // throws at once on the cancelled token, which breaks the loop.
                await stream.ConnectAsync(2000, _cts.Token);
            }
            catch (Exception e)
            {
                await stream.DisposeAsync();
                if (!_failing) Log.Info($"service not reachable: {e.Message}");
                _failing = true;
                // UI listeners get a null status after each failed attempt, at most every 2 s of
                // timeout plus 2 s of delay.
                StatusChanged?.Invoke(null);
                try { await Task.Delay(2000, _cts.Token); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            Log.Info("connected to the service");
            _failing = false;
            var closed = new TaskCompletionSource();
            var pipe = new MessagePipe(stream);
            pipe.Message += OnMessage;
            // TrySetResult tolerates repeated Closed notifications; only the first one completes
            // the wait.
            pipe.Closed += () => closed.TrySetResult();
            _pipe = pipe;
            pipe.Start();
            pipe.SendJson(MessagePipe.TrayMessages.Hello, new TrayHello(Process.GetCurrentProcess().SessionId));

            // The loop stays here for the life of this connection. All traffic arrives through
            // OnMessage until Closed fires.
            await closed.Task;
            Log.Info("service connection closed");
            _pipe = null;
            StatusChanged?.Invoke(null);
        }
    }

    /// <summary>
    /// Types other than 101–104 are ignored. A payload that fails to decode, or an exception thrown
    /// by a handler, is logged and dropped without closing the connection.
    /// </summary>
    private void OnMessage(byte type, byte[] payload)
    {
        try
        {
            switch (type)
            {
                case MessagePipe.TrayMessages.Status:
                    StatusChanged?.Invoke(MessagePipe.ReadJson<ServiceStatus>(payload));
                    break;
                case MessagePipe.TrayMessages.Approval:
                    ApprovalRequested?.Invoke(MessagePipe.ReadJson<TrayApprovalRequest>(payload));
                    break;
                case MessagePipe.TrayMessages.ApprovalDismissed:
                    ApprovalDismissed?.Invoke(MessagePipe.ReadJson<string>(payload));
                    break;
                case MessagePipe.TrayMessages.LockRequest:
                    // Type 104 locks this user's workstation. On failure, the Win32 error code is
                    // logged.
                    if (Native.LockWorkStation()) Log.Info("locking the workstation");
                    else Log.Warn($"LockWorkStation failed: {Marshal.GetLastWin32Error()}");
                    break;
            }
        }
        catch (Exception e)
        {
            Log.Warn($"bad service message {type}: {e.Message}");
        }
    }

    /// <summary>
    /// Outgoing types used here are 2 for an answer, 3 for disconnect, 5 for an update check, 6 for
    /// install and 7 for rename.
    /// </summary>
    public void Answer(string token, bool approve, bool alwaysAllow) =>
        _pipe?.SendJson(MessagePipe.TrayMessages.ApprovalResponse, new TrayApprovalResponse(token, approve, alwaysAllow));

    public void Disconnect() => _pipe?.Send(MessagePipe.TrayMessages.DisconnectRequest, Array.Empty<byte>());

    public void SetName(string name) => _pipe?.SendJson(MessagePipe.TrayMessages.RenameHost, name);

    public void CheckForUpdates() => _pipe?.Send(MessagePipe.TrayMessages.CheckForUpdate, Array.Empty<byte>());

    public void InstallUpdate() => _pipe?.Send(MessagePipe.TrayMessages.InstallUpdate, Array.Empty<byte>());

    /// <summary>
    /// Sends a reload request over the tray pipe.
    /// </summary>
    public static void RequestReload()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", "RemoteConnect-Tray", PipeDirection.InOut);
            pipe.Connect(2000);
            var m = new MessagePipe(pipe);
            m.Start();
            m.Send(MessagePipe.TrayMessages.ReloadConfiguration, Array.Empty<byte>());
            Thread.Sleep(300);
            m.Close();
        }
        catch (Exception e)
        {
            Log.Warn($"reload request failed: {e.Message}");
        }
    }

    public void Dispose()
    {
        // Cancelling first stops ConnectLoop from reconnecting once the current pipe is closed.
        _cts.Cancel();
        _pipe?.Close();
    }
}
