/*
 * Locks the console session in the background. It asks the tray app in that session first and the
 * agent second, polling every 250 ms for up to three seconds after each request to see whether
 * Windows shows the lock screen. A busy flag keeps at most one attempt running, and a confirmed
 * lock is pushed to the lock monitor at once.
 */
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Interop;

namespace RemoteConnect.Windows.Service;

/// <summary>
/// Locks the console session at a device's request. Locking can't be done
/// from here in session 0, so the request is handed to something in the
/// console session: first the tray app, and if that doesn't do it, the
/// agent. Each time the lock is confirmed or we move on to the next.
/// </summary>
internal sealed class ConsoleLocker(AgentManager agents, TrayBridge trays, ConsoleLockMonitor locks)
{
    /// <summary>
    /// How long to wait for Windows to actually switch to the lock screen
    /// before trying the next way.
    /// </summary>
    public static readonly TimeSpan Confirm = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Holds 1 while an attempt runs. Exchange lets only one caller start an attempt; later calls
    /// return at once until it finishes.
    /// </summary>
    private int _busy;

    public void Lock()
    {
        // Checked before any task starts, so an already-locked session returns straight away.
        if (ConsoleLockMonitor.QueryConsoleLocked())
        {
            Log.Info("lock requested: already locked, or no one signed in");
            return;
        }

        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        // Runs in the background so the caller doesn't wait the up to six seconds that both tries
        // can take.
        _ = Task.Run(async () =>
        {
            try { await LockAsync(); }
            catch (Exception ex) { Log.Error("lock failed", ex); }
            finally { Volatile.Write(ref _busy, 0); }
        });
    }

    private async Task LockAsync()
    {
        var console = Native.WTSGetActiveConsoleSessionId();
        if (console == uint.MaxValue)
        {
            Log.Warn("lock requested: no console session");
            return;
        }

        // A tray request that isn't confirmed within Confirm falls through to the agent.
        if (trays.RequestLock(console))
        {
            Log.Info($"locking session {console} through the tray");
            if (await LockedWithin(Confirm)) return;
            Log.Warn("the tray didn't lock the session; asking the agent");
        }

        if (!agents.RequestLock(console))
        {
            Log.Warn($"can't lock session {console}: no tray or agent there");
            return;
        }
        Log.Info($"locking session {console} through the agent");
        if (!await LockedWithin(Confirm)) Log.Warn("the agent didn't lock the session either");
    }

    private async Task<bool> LockedWithin(TimeSpan timeout)
    {
        // The check follows each delay, so the first one comes 250 ms in and about 12 fit in three
        // seconds.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(Poll);
            if (ConsoleLockMonitor.QueryConsoleLocked())
            {
                // Tell the monitor now rather than waiting for it to notice.
                locks.Refresh();
                return true;
            }
        }
        return false;
    }
}
