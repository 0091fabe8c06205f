/*
 * Runs a HostRuntime within the Windows service lifecycle: OnStart builds and starts it, OnStop
 * and OnShutdown dispose it, and session changes are reduced to a SessionChangeKind and passed on
 * with their session id.
 */
using System.ServiceProcess;
using RemoteConnect.Windows.Infrastructure;

namespace RemoteConnect.Windows.Service;

/// <summary>
/// The Windows service that runs the host and passes session changes on to it.
/// The tray program is the part that shows a window (see TrayBridge).
/// </summary>
internal sealed class RemoteConnectService : ServiceBase
{
    private HostRuntime? _runtime;

    public RemoteConnectService()
    {
        ServiceName = Installer.ServiceName;
        CanStop = true;
        CanShutdown = true;
        // Without this flag the service control manager sends no session events, so
        // OnSessionChange would never run.
        CanHandleSessionChangeEvent = true;
    }

    protected override void OnStart(string[] args)
    {
        Log.Initialize("service");
        try
        {
            _runtime = new HostRuntime();
            _runtime.Start();
        }
        catch (Exception e)
        {
            Log.Error("service failed to start", e);
            // Rethrowing lets the service control manager record the start as failed instead of
            // reporting the service as running.
            throw;
        }
    }

    protected override void OnStop()
    {
        Log.Info("service stopping");
        _runtime?.Dispose();
    }

    protected override void OnShutdown() => OnStop();

    protected override void OnSessionChange(SessionChangeDescription change)
    {
        // Logon, logoff and console connect or disconnect all become ConsoleChanged; any reason
        // not listed, such as a remote connect, becomes Other.
        var kind = change.Reason switch
        {
            SessionChangeReason.SessionLock => SessionChangeKind.Lock,
            SessionChangeReason.SessionUnlock => SessionChangeKind.Unlock,
            SessionChangeReason.ConsoleConnect or SessionChangeReason.ConsoleDisconnect
                or SessionChangeReason.SessionLogon or SessionChangeReason.SessionLogoff
                => SessionChangeKind.ConsoleChanged,
            _ => SessionChangeKind.Other,
        };
        _runtime?.OnSessionChange(kind, change.SessionId);
    }
}
