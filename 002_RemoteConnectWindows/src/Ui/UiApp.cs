/*
 * Hosts the Avalonia application. Run stores a startup callback in a static field, then builds and
 * starts the app with the classic desktop lifetime. When the framework finishes initializing, that
 * callback receives the lifetime so it can create windows. Initialize adds the Fluent theme,
 * follows the system light or dark setting and reapplies Kit's colours on every change. Because
 * _start is read later, Run must set it before the framework starts.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using RemoteConnect.Windows.Infrastructure;

namespace RemoteConnect.Windows.Ui;

internal sealed class UiApp : Application
{
    private static Action<IClassicDesktopStyleApplicationLifetime>? _start;

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());

        // Follow the system setting rather than forcing a light or dark window.
        RequestedThemeVariant = ThemeVariant.Default;

        // Reapplies Kit's colours whenever the system switches between light and dark while the
        // app is running.
        ActualThemeVariantChanged += (_, _) => Kit.ApplyTheme(ActualThemeVariant == ThemeVariant.Dark);

        Name = Strings.AppName;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Log an unhandled UI exception and go on rather than letting it end the process.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.Error("UI error", e.Exception);
            e.Handled = true;
        };
        // Applies the initial theme once, since the change handler only fires on later switches.
        Kit.ApplyTheme(ActualThemeVariant == ThemeVariant.Dark);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            _start?.Invoke(desktop);
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Entry point for the UI process.</summary>
    public static int Run(Action<IClassicDesktopStyleApplicationLifetime> start, bool explicitShutdown = false)
    {
        _start = start;
        // With explicitShutdown true the process keeps running after the last window closes, for
        // example with only the tray left, until shutdown is requested explicitly.
        return AppBuilder.Configure<UiApp>()
            .UsePlatformDetect()
            .LogToTrace()
            .StartWithClassicDesktopLifetime([], explicitShutdown
                ? Avalonia.Controls.ShutdownMode.OnExplicitShutdown : Avalonia.Controls.ShutdownMode.OnLastWindowClose);
    }
}
