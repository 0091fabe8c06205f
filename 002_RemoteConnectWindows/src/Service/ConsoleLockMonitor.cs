/*
 * Decides whether the physical console is locked and publishes that as a debounced flag with a
 * change event. Refresh reads the WTS session state and the LogonUI process, combines them with
 * the last event recorded by NoteLockEvent, and updates the published flag under one gate. A
 * one-shot timer calls Refresh again once a pending lock has had time to settle. Changed handlers
 * run outside the gate, on whichever thread called Refresh, including the timer's thread.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Interop;

namespace RemoteConnect.Windows.Service;

/// <summary>
/// Whether the console desktop is locked.
///
/// <para>
/// Three signals are combined: the WTS lock state of the console session, the last lock or
/// unlock event noted for the console, and LogonUI.exe running in the console session.
/// Any of them counts as locked. A lock is only published once it has lasted for
/// <see cref="Settle"/>; until then the console is reported as unlocked.
/// </para>
/// </summary>
internal sealed class ConsoleLockMonitor : IDisposable
{
    /// <summary>
    /// Read without taking the gate; _locked is volatile, so readers on other threads see the most
    /// recently published value.
    /// </summary>
    public bool Locked { get { return _locked; } }

    public event Action? Changed;

    /// <summary>A stay in the locked state shorter than this is forgotten, not reported.</summary>
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(1);

    private readonly object _gate = new();
    private readonly Timer _recheck;
    /// <summary>
    /// When the raw signals first read as locked in the current run. It is cleared whenever a
    /// sample reads unlocked, so each new lock restarts the settle wait.
    /// </summary>
    private DateTime? _lockedSince;
    private volatile bool _locked;
    /// <summary>
    /// Null means no event is on record, which leaves the decision to the WTS and LogonUI signals.
    /// </summary>
    private bool? _lockedByEvent;
    private bool _disposed;

    public ConsoleLockMonitor()
    {
        // Created with no due time, so it fires only after Refresh arms it for a pending lock.
        _recheck = new Timer(_ => Refresh());
    }

    /// <summary>Records a WTS_SESSION_LOCK (true), a WTS_SESSION_UNLOCK (false) or no
    /// event (null), then re-samples.</summary>
    public void NoteLockEvent(bool? locked)
    {
        lock (_gate)
        {
            _lockedByEvent = locked;
        }

        Refresh();
    }

    /// <summary>What each signal currently says - for the connection log.</summary>
    public string DescribeSignals()
    {
        bool? lockedByEvent;
        lock (_gate)
        {
            lockedByEvent = _lockedByEvent;
        }

        return $"published={(_locked ? "locked" : "unlocked")}, wts={QueryConsoleLocked()}, event={lockedByEvent?.ToString() ?? "none"}, " +
               $"logonui={LogonUIShowing()}, console session={Native.WTSGetActiveConsoleSessionId()}";
    }

    /// <summary>Re-samples now. The work happens under the lock; the notification is raised
    /// outside it.</summary>
    public void Refresh()
    {
        bool raise = false;
        string signals;

        lock (_gate)
        {
            if (_disposed) return;

            var wts = QueryConsoleLocked();
            var logonUi = LogonUIShowing();
            signals = $"wts={wts}, event={_lockedByEvent?.ToString() ?? "none"}, logonui={logonUi}";

            // Any one signal is enough, so an unlock event cannot override WTS or LogonUI still
            // reporting a lock.
            var current = wts || _lockedByEvent == true || logonUi;

            if (current)
            {
                var now = DateTime.UtcNow;
                _lockedSince ??= now;

                if (now - _lockedSince.Value >= Settle)
                {
                    current = true;
                }
                else
                {
                    // Arms the timer for the rest of the settle period plus 100 ms. For example, a
                    // lock first seen 300 ms ago gives 1000 - 300 + 100 = 800 ms, so the next
                    // sample lands just past the threshold. Calling Change again replaces any
                    // earlier schedule.
                    _recheck.Change(Settle - (now - _lockedSince.Value) + TimeSpan.FromMilliseconds(100), Timeout.InfiniteTimeSpan);
                    current = false;
                }
            }
            else
            {
                _lockedSince = null;
            }

            // Changed is raised only when the published value flips, so repeated samples of the
            // same state stay silent.
            if (current != _locked)
            {
                _locked = current;
                raise = true;
            }
        }

        if (!raise) return;

        Log.Info($"console session {(_locked ? "locked" : "unlocked")} ({signals})");
        Changed?.Invoke();
    }

    // The lock screen is LogonUI.exe running in the console session.
    private static bool LogonUIShowing()
    {
        // Process.SessionId is an int, so the console session ID is cast to match.
        var consoleSession = (int)Native.WTSGetActiveConsoleSessionId();
        var processes = Process.GetProcessesByName("LogonUI");
        try
        {
            return processes.Any(p => p.SessionId == consoleSession);
        }
        catch
        {
            return false; // the process exited while it was being inspected
        }
        finally
        {
            // Each Process returned by GetProcessesByName is disposed, whether or not the check
            // threw.
            foreach (var p in processes) p.Dispose();
        }
    }

    /// <summary>Reads the console session's lock state from WTSSessionInfoEx. 0xFFFFFFFF from
    /// WTSGetActiveConsoleSessionId means no session is attached to the physical console.
    /// A query that returns less than the whole structure, or describes another session,
    /// is ignored.</summary>
    public static bool QueryConsoleLocked()
    {
        var session = Native.WTSGetActiveConsoleSessionId();
        if (session == uint.MaxValue) return false;

        // 25 is WTSSessionInfoEx.
        if (!Native.WTSQuerySessionInformation(Native.WTS_CURRENT_SERVER_HANDLE, session,
                25, out var buffer, out var returned))
        {
            return false; // the query failed
        }

        try
        {
            if (buffer == IntPtr.Zero || (ulong)returned < (ulong)Marshal.SizeOf<Native.WTSINFOEX>())
            {
                return false;
            }

            var info = Marshal.PtrToStructure<Native.WTSINFOEX>(buffer);
            if (info.Level != 1 || info.Level1.SessionId != session) return false;

            // No user is signed in on the console: the logon screen is showing.
            if (string.IsNullOrEmpty(info.Level1.UserName)) return true;

            // SessionFlags 0 is WTS_SESSIONSTATE_LOCK.
            return info.Level1.SessionFlags == 0;
        }
        catch (Exception e)
        {
            Log.Warn($"lock state query failed: {e.Message}");
            return false;
        }
        finally
        {
            // Runs after every successful query, including the early returns above.
            Native.WTSFreeMemory(buffer);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Set under the gate, so a Refresh on the timer thread either finishes first or sees
            // the flag and returns. Any Refresh after Dispose does nothing.
            _disposed = true;
            _recheck.Dispose();
        }
    }
}
