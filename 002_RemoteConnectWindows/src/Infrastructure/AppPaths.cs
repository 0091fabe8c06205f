/*
 * Where the program and its data live: the shared data folder holds the identity, trust, password
 * and logs; the installed copy sits under Program Files. SystemTools names the system programs the
 * service starts.
 */
using System.Reflection;

namespace RemoteConnect.Windows.Infrastructure;

internal static class AppPaths
{
    /// <summary>The build's version, without any source-revision suffix.</summary>
    public static string Version { get; } =
        (typeof(AppPaths).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? "0.0.0").Split('+')[0];

    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteConnect");

    public static string LogDir => Path.Combine(DataDir, "logs");

    /// <summary>The executable of this process.</summary>
    public static string CurrentExe => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "RemoteConnect.exe");

    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RemoteConnect");

    public static string InstalledExe => Path.Combine(InstallDir, "RemoteConnect.exe");

    /// <summary>Written by the service once the host has started, holding its version.</summary>
    public static string HealthMarker => Path.Combine(DataDir, "health.txt");
}

internal static class SystemTools
{
    public static string PowerShell =>
        Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>The service control tool, used to register, start and remove the service.</summary>
    public static string ServiceControl => Path.Combine(Environment.SystemDirectory, "sc.exe");
}
