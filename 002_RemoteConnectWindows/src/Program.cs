/*
 * The entry point of the one executable every part runs from. With no switch the service manager
 * is starting the service; each switch names another mode: the in-session agent, the tray, the
 * window, setup and its parts, diagnostics and the viewer's self-test. A mode that fails is
 * logged and ends with exit code 1.
 */
using System.ServiceProcess;
using Avalonia.Controls;
using RemoteConnect.Core.Crypto;
using RemoteConnect.Windows.Agent;
using RemoteConnect.Windows.Diagnostics;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Service;
using RemoteConnect.Windows.Setup;
using RemoteConnect.Windows.Tray;
using RemoteConnect.Windows.Ui;

namespace RemoteConnect.Windows;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var mode = args.FirstOrDefault() ?? "";
        try
        {
            switch (mode)
            {
                case "":
                    Log.Initialize("service");
                    ServiceBase.Run(new RemoteConnectService());
                    return 0;
                case "--agent" when args.Length > 1:
                    return AgentMain.Run(args[1]);
                case "--tray":
                    return TrayApp.Run(showWindow: false);
                case "--open":
                    return TrayApp.Run(showWindow: true);
                case "--setup":
                    return Setup(args.Contains("--quiet"), args.Contains("--reopen"));
                case "--uninstall":
                    Log.Initialize("setup");
                    return ShowWindow(SetupWindows.Uninstall);
                case "--set-password":
                    Log.Initialize("setup");
                    return ShowWindow(SetupWindows.Password);
                case "--reset-trust":
                    Log.Initialize("setup");
                    new TrustStore(AppPaths.DataDir, DpapiProtector.Instance).Clear();
                    Log.Info("all trusted devices forgotten");
                    TrayClient.RequestReload();
                    return 0;
                case "--diagnose":
                    return Diagnose.Run(args);
                case "--viewer-selftest":
                    return ViewerSelfTest.Run(args);
                default:
                    Console.Error.WriteLine($"unknown switch {mode}; use --agent <pipe>, --tray, --open, --setup [--quiet] [--reopen], "
                        + "--uninstall, --set-password, --reset-trust, --diagnose [--headless] [--software-only] [--out <folder>], "
                        + "--viewer-selftest [--stream <file>] [--out <file>]");
                    return 2;
            }
        }
        catch (Exception e)
        {
            Log.Error((mode == "" ? "service" : mode.TrimStart('-')) + " failed", e);
            return 1;
        }
    }

    /// <summary>
    /// The installer: its window, or with --quiet (an update) the install alone, after which the
    /// service reopens the window when --reopen asks for it.
    /// </summary>
    private static int Setup(bool quiet, bool reopen)
    {
        Log.Initialize("setup");
        if (!quiet) return ShowWindow(() => SetupWindows.Install());
        if (reopen)
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            File.WriteAllText(UpdateManager.ReopenMarker, AppPaths.Version);
        }
        Installer.Install(null, Log.Info);
        return 0;
    }

    private static int ShowWindow(Func<Window> create)
    {
        return UiApp.Run(desktop =>
        {
            var window = create();
            desktop.MainWindow = window;
            window.Show();
        });
    }
}
