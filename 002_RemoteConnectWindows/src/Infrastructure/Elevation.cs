/*
 * Administrator rights: whether this process has them, and starting this program again with them
 * for the switches that need them (password, diagnostics, trust reset).
 */
using System.Diagnostics;

namespace RemoteConnect.Windows.Infrastructure;

internal static class Elevation
{
    public static bool IsAdministrator => Environment.IsPrivilegedProcess;

    /// <summary>Starts this program elevated with <paramref name="arguments"/>; false when the user refused or it could not start.</summary>
    public static bool RunElevated(string[] arguments)
    {
        var start = new ProcessStartInfo(AppPaths.CurrentExe) { UseShellExecute = true, Verb = "runas" };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        try
        {
            Process.Start(start)?.Dispose();
            return true;
        }
        catch (Exception e)
        {
            Log.Warn($"elevated start of {string.Join(' ', arguments)} failed: {e.Message}");
            return false;
        }
    }
}
