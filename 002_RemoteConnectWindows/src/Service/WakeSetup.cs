/*
 * Turns on wake-on-LAN by building a PowerShell script and running it hidden. Apply decides
 * whether changed adapters may be restarted, passes that choice as the script's single argument,
 * and writes each line the script prints to the log. The script skips virtual, VPN, Bluetooth and
 * TAP adapters by description. With errors silenced, it sets both the power-management flag and
 * the magic-packet advanced property with -NoRestart, then arms the device for wake.
 */
using System.Diagnostics;
using System.Text;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Interop;

namespace RemoteConnect.Windows.Service;

/// <summary>
/// Turns on wake-on-LAN for the PC's wired physical adapters. An adapter that had to be
/// changed is restarted only when nobody is connected from another session, so a
/// remote session is never cut off.
/// </summary>
internal static class WakeSetup
{
    /// <summary>
    /// Enables the magic packet on each wired adapter and reports what it changed.
    /// Given <c>restart</c>, it also restarts the adapters it changed.
    /// </summary>
    private const string Script =
        /* ps */ "$ErrorActionPreference = 'SilentlyContinue'\n" +
        /* ps */ "$restart = $args[0] -eq 'restart'\n" +
        /* ps */ "Get-NetAdapter -Physical | Where-Object { $_.MediaType -eq '802.3' -and $_.InterfaceDescription -notmatch 'Virtual|Hyper-V|VPN|Bluetooth|TAP' } | ForEach-Object {\n" +
        /* ps */ "  $n = $_.Name; $changed = @()\n" +
        /* ps */ "  $pm = Get-NetAdapterPowerManagement -Name $n\n" +
        /* ps */ "  if ($pm -and $pm.WakeOnMagicPacket -ne 'Enabled') { Set-NetAdapterPowerManagement -Name $n -WakeOnMagicPacket Enabled -NoRestart; $changed += 'power management' }\n" +
        /* ps */ "  $p = Get-NetAdapterAdvancedProperty -Name $n -RegistryKeyword '*WakeOnMagicPacket'\n" +
        /* ps */ "  if ($p -and \"$($p.RegistryValue)\" -ne '1') { Set-NetAdapterAdvancedProperty -Name $n -RegistryKeyword '*WakeOnMagicPacket' -RegistryValue 1 -NoRestart; $changed += 'magic packet' }\n" +
        /* ps */ "  powercfg /deviceenablewake \"$($_.InterfaceDescription)\" | Out-Null\n" +
        /* ps */ "  if ($changed -and $restart) { Restart-NetAdapter -Name $n; $changed += 'adapter restarted' }\n" +
        /* ps */ "  \"$n ($($_.InterfaceDescription), $($_.Status)): \" + $(if ($changed) { 'turned on ' + ($changed -join ', ') } else { 'already on' })\n" +
        /* ps */ "}\n" +
        /* ps */ "'wake armed: ' + ((powercfg /devicequery wake_armed) -join '; ')";

    /// <summary>Apply, and leave no window open for the person: the script itself is
    /// hidden and its output goes to the log.</summary>
    public static void Apply()
    {
        try
        {
            var console = Native.WTSGetActiveConsoleSessionId();
            // Any active session other than the console counts as remote, which keeps adapters
            // from restarting mid-session; the changed settings are still written.
            var remote = Native.ActiveSessions().Any(s => s != console);
            var restart = remote ? "keep" : "restart";
            // Wrapping the script in a script block lets the trailing word reach it as $args[0],
            // and only "restart" turns restarts on.
            var script = "& { " + Script + " } " + restart;

            var start = new ProcessStartInfo(SystemTools.PowerShell)
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no quoting on the command line.
            foreach (var a in new[] {
                "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script))})
                start.ArgumentList.Add(a);
            using var process = Process.Start(start)!;
            // Standard error is drained in the background, so error text can't fill its pipe and
            // stall the script.
            process.BeginErrorReadLine();
            // ReadToEnd returns only once the script closes its output, so the wait that follows
            // bounds just the remaining exit.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(60_000);
            // Blank lines are dropped and the rest trimmed, which also strips any carriage return
            // left before each newline.
            foreach (var line in output.Split('\n',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                Log.Info("wake-on-LAN: " + line);
        }
        catch (Exception e)
        {
            // A failure is only logged, and the service carries on without wake-on-LAN changes.
            Log.Warn("wake-on-LAN setup failed: " + e.Message);
        }
    }
}
