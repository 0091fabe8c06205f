/*
 * Keeps the calling thread attached to the desktop that currently receives input. Each Sync opens
 * the input desktop, compares its name with the last one, and moves the thread only when the name
 * differs or nothing is held yet. A true result means a switch happened: the previous handle is
 * closed and the new one kept until the next switch or Dispose. SetThreadDesktop acts on the
 * calling thread, so Sync belongs on the thread that captures and injects.
 */
using System.Runtime.InteropServices;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Interop;

namespace RemoteConnect.Windows.Agent;

/// <summary>Maintains a thread's connection to the desktop that currently receives
/// input. When UAC appears, lock screen shows, or the screensaver starts, the input
/// desktop changes and the thread must switch before it can capture or inject there;
/// otherwise GDI captures black and SendInput is ignored.</summary>
internal sealed class DesktopTracker : IDisposable
{
    private const uint GenericAll = 0x10000000;

    public bool Sync()
    {
        var desktop = Native.OpenInputDesktop(0, false, GenericAll);
        if (desktop == IntPtr.Zero)
        {
            // No input desktop reachable (UAC secure desktop we lack rights for,
            // mid-transition, or not logged on). Keep the current one.
            return false;
        }

        // Same desktop as last time → nothing to change even if the handle differs.
        string name = NameOf(desktop);
        // On the first call _current is zero, so a switch happens even if NameOf returned "" and
        // matches the initial empty CurrentName.
        if (name == CurrentName && _current != IntPtr.Zero)
        {
            Native.CloseDesktop(desktop);
            return false;
        }

        // On failure the thread stays on its existing desktop and the held handle and name are
        // left unchanged.
        if (!Native.SetThreadDesktop(desktop))
        {
            Log.Warn($"SetThreadDesktop({name}) failed: {Marshal.GetLastWin32Error()}");
            Native.CloseDesktop(desktop);
            return false;
        }

        // The old handle is closed only after the thread has moved to the new desktop.
        if (_current != IntPtr.Zero) Native.CloseDesktop(_current);
        _current = desktop;
        string previous = CurrentName;
        CurrentName = name;
        // The first switch is not logged, because previous is still empty.
        if (previous.Length > 0) Log.Info($"input desktop changed: {previous} → {name}");
        return true;
    }

    private static string NameOf(IntPtr desktop)
    {
        var buffer = new char[256];
        // The size is passed in bytes (512 for 256 chars). needed counts bytes including the
        // terminating null, so "Default" gives needed = 16 and 16 / 2 − 1 = 7 chars; Math.Max
        // guards needed values of 0 or 1.
        if (!Native.GetUserObjectInformation(desktop, Native.UOI_NAME, buffer, buffer.Length * 2, out int needed))
        {
            return "";
        }
        return new string(buffer, 0, Math.Max(0, needed / 2 - 1));
    }

    private IntPtr _current;

    public string CurrentName { get; private set; } = "";

    /// <summary>
    /// The thread is not moved back; only the held handle is released.
    /// </summary>
    public void Dispose()
    {
        if (_current != IntPtr.Zero) Native.CloseDesktop(_current);
        _current = IntPtr.Zero;
    }
}
