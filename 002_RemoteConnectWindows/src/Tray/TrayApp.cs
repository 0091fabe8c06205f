/*
 * Runs the tray process, with one instance per Windows session. Run claims a session-local mutex;
 * a later launch only signals a named auto-reset event and exits. The first instance creates that
 * event, a TrayClient and a watchdog thread, then hands Start to UiApp.Run. Start builds the tray
 * icon and menu and subscribes to the client's events, posting each one onto the UI thread. The
 * main window is created lazily on the first Open or Copy ID and reused after that, and the last
 * status is kept so that a late window can catch up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Ipc;
using RemoteConnect.Windows.Ui;
using RemoteConnect.Windows.Viewer;

namespace RemoteConnect.Windows.Tray;

/// <summary>
/// Runs in the user's session. One process per session: a second launch signals
/// the first to show its window and exits.
/// </summary>
internal static class TrayApp
{
    /// <summary>
    /// The Local\ prefix places the name in the current session's object namespace, so trays in
    /// different sessions do not collide.
    /// </summary>
    private const string ShowEventName = @"Local\RemoteConnect-Tray-Show";
    /// <summary>
    /// The UI thread writes this and the watchdog thread reads it, hence volatile.
    /// </summary>
    private static volatile string _step = "";

    private static void Step(string step)
    {
        _step = step;
        Log.Info(step);
    }

    public static int Run(bool showWindow)
    {
        Log.Initialize("tray");

        // The using keeps the mutex held until Run returns, which is when the UI loop ends.
        using var mutex = new Mutex(true, @"Local\RemoteConnect-Tray", out var owner);
        if (!owner)
        {
            Log.Info("a tray is already running in this session");
            // If the first instance has not yet created the event, TryOpenExisting fails, no
            // signal is sent and this launch still exits.
            if (showWindow && EventWaitHandle.TryOpenExisting(ShowEventName, out var existing))
                existing.Set();
            return 0;
        }

        // With AutoReset, each Set releases the waiting show thread exactly once.
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);

        using var client = new TrayClient();

        // If the UI never gets going there is nothing on screen to say so, so leave a
        // trace in the log.
        var watchdog = new Thread(() =>
        {
            // The watchdog only logs; it never stops or restarts anything. A step of "done" after
            // 20 s means startup finished.
            Thread.Sleep(20000);
            if (_step != "done")
                Log.Warn($"tray still starting after 20 s, at: {_step}");
        })
        { IsBackground = true };
        watchdog.Start();

        _step = "starting the UI";
        try
        {
            return UiApp.Run(desktop =>
            {
                Start(desktop, client, showEvent, showWindow);
            });
        }
        catch (Exception e)
        {
            // The error records the last step reached, then rethrows so the failure still ends the
            // process.
            Log.Error($"tray failed at: {_step}", e);
            throw;
        }
    }

    private static void Start(IClassicDesktopStyleApplicationLifetime desktop, TrayClient client,
        EventWaitHandle showEvent, bool showWindow)
    {
        // These locals are captured by the closures below, so they act as the tray's shared state
        // for as long as the UI runs.
        MainWindow? window = null;
        ServiceStatus? lastStatus = null;
        bool suggestedName = false;
        string? announcedUpdate = null;
        Window? updatePopup = null;

        var copy = new NativeMenuItem(Strings.CopyId);
        var disconnect = new NativeMenuItem(Strings.Disconnect) { IsVisible = false };

        var menu = new NativeMenuItem(Strings.Open);
        menu.Click += (_, _) => Show();
        copy.Click += (_, _) => OpenWindow().CopyId();
        disconnect.Click += (_, _) => client.Disconnect();

        Step("adding the tray icon");
        var tray = new TrayIcon
        {
            Icon = Kit.WindowIcon(),
            ToolTipText = Strings.AppName,
            Menu = new NativeMenu { Items = { menu, copy, disconnect } }
        };
        tray.Clicked += (_, _) => Show();
        TrayIcon.SetIcons(Application.Current!, [tray]);

        var approvals = new Dictionary<string, ApprovalWindow>();

        // TrayClient raises its events from background tasks, so every handler posts its work to
        // the UI thread before touching controls or the shared locals.
        client.StatusChanged += status => Dispatcher.UIThread.Post(() =>
        {
            // A name is suggested at most once per process, and only when the service reports no
            // chosen name and a generic device name. The flag is set only once a suggestion
            // exists, so a null suggestion is retried on the next status.
            if (status is not null && !status.NameChosen && !suggestedName && FriendlyName.IsGeneric(status.DeviceName))
            {
                var suggested = FriendlyName.ForCurrentUser();
                if (suggested is not null)
                {
                    suggestedName = true;
                    client.SetName(suggested);
                }
            }
            lastStatus = status;
            window?.Update(status);

            // Tracking announcedUpdate shows each version's popup once. A newer version replaces
            // any popup still open, and the Closed handler clears the reference so a closed window
            // is not closed again.
            if (status?.UpdateVersion is { } version && version != announcedUpdate)
            {
                announcedUpdate = version;
                updatePopup?.Close();
                updatePopup = UpdateWindow.Create(version, () => client.InstallUpdate());
                updatePopup.Closed += (_, _) => updatePopup = null;
                updatePopup.Show();
            }
            // After a failed update the popup closes, but announcedUpdate keeps its value, so the
            // same version does not reopen it.
            if (status?.UpdateState == "Failed")
                updatePopup?.Close();

            copy.IsEnabled = status is not null;
            disconnect.IsVisible = status?.ActivePeer is not null;
            // Example: a status with ActivePeer set shows the app name, a dash and the connected
            // text; a null status shows the service-down text.
            tray.ToolTipText = status is null ? Strings.AppName + " — " + Strings.StatusServiceDown
                : status.ActivePeer is { } peer ? Strings.AppName + " — " + Strings.StatusConnected(peer)
                : Strings.AppName + " — " + Kit.FormatId(status.DeviceId);
        });

        client.ApprovalRequested += request => Dispatcher.UIThread.Post(() =>
        {
            // A repeated request for a token that already has a window is ignored. The answer
            // callback removes the entry before replying, so a later request with that token can
            // open a new window.
            if (approvals.ContainsKey(request.Token)) return;
            var w = new ApprovalWindow(request, (approve, always) =>
            {
                approvals.Remove(request.Token);
                client.Answer(request.Token, approve, always);
            });
            approvals[request.Token] = w;
            w.Show();
        });

        client.ApprovalDismissed += token => Dispatcher.UIThread.Post(() =>
        {
            if (approvals.Remove(token, out var w)) w.Dismiss();
        });

        Step("connecting to the service");
        // The client starts only after all handlers are attached, so the first status or approval
        // is not missed.
        client.Start();

        // Second launches from the desktop shortcut arrive here.
        new Thread(() =>
        {
            // WaitOne blocks until another launch calls Set, so this loop lasts for the life of
            // the process. As a background thread it does not keep the process alive.
            while (showEvent.WaitOne())
                Dispatcher.UIThread.Post(() => Show());
        })
        { IsBackground = true, Name = "tray-show" }.Start();

        Step("done");
        if (showWindow) Show();

        void Show() => OpenWindow().Show();

        // The saved-computer store and the nearby browser are created only when the window is
        // first needed. The window then immediately receives lastStatus, because any status that
        // arrived earlier had no window to update.
        MainWindow OpenWindow()
        {
            if (window is not null) return window;
            Step("opening the saved computers");
            var store = new ViewerStore();
            Step("looking for nearby computers");
            var nearby = new NearbyBrowser();
            nearby.Start();
            Step("building the window");
            window = new MainWindow(client, store, nearby);
            window.Update(lastStatus);
            Step("window ready");
            return window;
        }
    }
}
