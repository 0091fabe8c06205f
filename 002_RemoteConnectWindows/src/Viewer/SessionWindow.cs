/*
 * Connects a viewer to one saved computer and runs the session for the life of the window. Connect
 * dials through RelayDialer and falls back to the last nearby address. If the relay says the
 * computer is not online, it asks the relay to wake it and redials once. With a connection, a
 * ViewerSession is built, and this class serves as its listener, mostly posting each callback to
 * the UI thread. Those callbacks swap the single overlay between the connecting, waking, approval
 * and message screens, and start streaming. Video configs and packets feed a VideoDecoder whose
 * frames go to the RemoteScreen. Close tears all of it down once, guarded by _closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Core.Transport;
using RemoteConnect.Core.Viewer;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Ui;
using KeyModifiers = RemoteConnect.Core.Protocol.KeyModifiers;

namespace RemoteConnect.Windows.Viewer;

/// <summary>One viewer window per connected computer: the host's desktop fills it, and a toolbar
/// carries the actions that act on the host.</summary>
internal sealed class SessionWindow : ViewerSession.IListener
{
    private static readonly IBrush White = Brushes.White;
    private static readonly IBrush Gray = new SolidColorBrush(Color.Parse("#98989F"));

    public Window Window { get; }

    private readonly ViewerStore _store;
    private readonly string _deviceId;
    private string _name;
    private readonly NearbyComputer? _near;
    private readonly RemoteScreen _screen = new();
    private readonly VideoDecoder _decoder = new();
    /// <summary>
    /// The one overlay whose Child is replaced by ShowConnecting, ShowWaking, ShowApproval and
    /// ShowMessage. It is added to the panel last, so it is drawn above the screen and toolbar.
    /// </summary>
    private readonly Border _overlay = new() { Background = new SolidColorBrush(Color.Parse("#E61C1C1E")) };
    private readonly Border _toolbarBox;
    private readonly StackPanel _toolbar = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
    /// <summary>
    /// Shown over the screen from the start of streaming until the RemoteScreen raises
    /// FirstPicture.
    /// </summary>
    private readonly TextBlock _waking = Kit.Text(ViewerStrings.WakingScreen, 14, FontWeight.Normal, Gray);
    /// <summary>
    /// Cancelled by Close, which ends any dialing, waking or nearby connect still in progress.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private ViewerSession? _session;
    private DisplayListMessage? _displays;
    private HostStateMessage? _hostState;
    /// <summary>
    /// Holds the last clipboard text either sent to the host or received from it, so the same text
    /// is not sent back and forth.
    /// </summary>
    private string? _lastClipboard;
    private DispatcherTimer? _thumbnailTimer;
    private DispatcherTimer? _memoryTimer;
    /// <summary>Over this much private memory the session stops and the window reports the
    /// connection as lost.</summary>
    private const long MemoryLimit = 1_572_864_000; // 1.5 GB
    private int _memoryChecks;

    /// <summary>
    /// Runs every 2 seconds from _memoryTimer, and every 15th check logs the usage, so one log line
    /// about every 30 seconds. Over the limit it stops its own timer, closes the session and the
    /// decoder, and leaves the window open with a message.
    /// </summary>
    private void GuardMemory()
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        long bytes = process.PrivateMemorySize64;
        if (++_memoryChecks % 15 == 0)
            Log.Info($"session with {_deviceId}: app memory {bytes / 1048576} MB");
        if (bytes < MemoryLimit) return;
        Log.Error($"session with {_deviceId} stopped: the app used {bytes / 1048576} MB", null);
        _memoryTimer?.Stop();
        _session?.Close();
        _decoder.Dispose();
        ShowMessage(ViewerStrings.ConnectionLost);
        GC.Collect();
    }
    /// <summary>
    /// Set only by Close. Connect, ShowMessage and OnClosed check it so nothing new starts after
    /// teardown.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Never cleared in this class, so the first message shown stays, and later ShowMessage calls
    /// do nothing.
    /// </summary>
    private bool _showingMessage;

    /// <summary>
    /// Key codes used by UnlockComputer for the Shift press, the select-all key and Return, sent
    /// the same way for Windows and Mac hosts.
    /// </summary>
    private const ushort MacShift = 0x38, MacA = 0x00, MacReturn = 0x24;
    /// <summary>
    /// _pendingHevc holds an HEVC config during its 2.5 s delay in OnVideoConfig, and _decodingHevc
    /// is set when that config reaches the decoder; both are written under _codecGate.
    /// </summary>
    private VideoConfigMessage? _pendingHevc; private volatile bool _decodingHevc;
    /// <summary>
    /// Only builds the window and wires events. Dialing waits for Window.Opened.
    /// </summary>
    public SessionWindow(ViewerStore store, string deviceId, string name, NearbyComputer? near)
    {
        _store = store;
        _deviceId = deviceId;
        _name = name;
        _near = near;

        Window = new Window
        {
            Title = $"{name} — {Strings.AppName}",
            Width = 1280,
            Height = 800,
            MinWidth = 480,
            MinHeight = 320,
            Background = Brushes.Black,
            RequestedThemeVariant = ThemeVariant.Dark,
            Icon = Kit.WindowIcon(),
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };

        _waking.HorizontalAlignment = HorizontalAlignment.Center;
        _waking.VerticalAlignment = VerticalAlignment.Center;
        _waking.IsVisible = false;
        _screen.FirstPicture += () => _waking.IsVisible = false;
        // Stays hidden until BuildToolbar first fills it, and mirrors for Hebrew like the overlay
        // content.
        _toolbarBox = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#E62C2C2E")),
            CornerRadius = new CornerRadius(0, 0, 12, 12),
            Padding = new Thickness(8, 4),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Child = _toolbar,
            IsVisible = false,
            FlowDirection = Strings.Hebrew ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };

        Window.Content = new Panel { Children = { _screen, _waking, _toolbarBox, _overlay } };

        // Input from the screen goes to the session; before a session exists the null-conditional
        // drops it.
        _screen.Send = events => _session?.Send(events);
        _decoder.FrameDecoded += _screen.Show;
        // The screen hands frames back to the decoder through Recycle, pairing with FrameDecoded
        // above.
        _screen.Recycle = _decoder.Recycle;
        // Re-sends the current display selection to the host. Before any display list has arrived,
        // nothing is sent.
        _decoder.NeedsKeyframe += () =>
        {
            if (_displays is { } d) _session?.SelectDisplay(d.Selected);
        };
        // Posted to the UI thread because the overlay is changed. Any other failure text is shown
        // as it is.
        _decoder.Failed += message => Dispatcher.UIThread.Post(() =>
        {
            // A missing HEVC decoder is reported only if no picture has arrived a few seconds later.
            if (message.Contains("HEVC", StringComparison.OrdinalIgnoreCase))
                DispatcherTimer.RunOnce(() => { if (!_screen.HasPicture) ShowMessage(ViewerStrings.NoHevc); },
                    TimeSpan.FromSeconds(6));
            else ShowMessage(message);
        });

        // Every time the window is activated, the local clipboard is offered to the host.
        Window.Activated += (_, _) => SendClipboardIfChanged();
        Window.Closed += (_, _) => Close();
        // Connect's task is not awaited, so the window opens at once with the connecting overlay.
        Window.Opened += (_, _) => Connect();

        ShowConnecting();
    }

    /// <summary>
    /// ConfigureAwait(false) lets the code after each await run off the UI thread, which is why
    /// every UI change here goes through Dispatcher.UIThread.Post.
    /// </summary>
    private async Task Connect(bool afterWaking = false)
    {
        var outcome = await RelayDialer.DialAsync(_deviceId, ct: _cts.Token).ConfigureAwait(false);
        // Only Direct and Relayed results carry a connection; every other result leaves it null.
        var connection = outcome is DialResult.Direct d ? d.Connection :
                         outcome is DialResult.Relayed r ? r.Connection : null;

        // The computer is off: ask the relay to wake it. One attempt only.
        if (connection == null && outcome is DialResult.Failed { Message: var relayRefusal }
            && relayRefusal.Contains("not online", StringComparison.OrdinalIgnoreCase) && !afterWaking)
        {
            Dispatcher.UIThread.Post(ShowWaking);
            bool awake;
            // Waits up to 75 seconds. Cancellation means the window was closed, so it returns
            // without any message.
            try { awake = await RelayWake.WakeAndWaitAsync(_deviceId, TimeSpan.FromSeconds(75), ct: _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            Log.Info($"waking {_deviceId}: {(awake ? "it's up" : "no answer")}");
            if (awake)
            {
                // Still connecting the user asked for — only the screen is new.
                Dispatcher.UIThread.Post(ShowConnecting);
                // afterWaking true stops a second wake. A second "not online" falls through to the
                // nearby address and then the Offline message.
                await Connect(afterWaking: true).ConfigureAwait(false);
                return;
            }
            Dispatcher.UIThread.Post(() => ShowMessage(ViewerStrings.Asleep));
            return;
        }

        // The last address seen nearby, tried when the relay gave no connection.
        if (connection == null && _near is { } near)
        {
            // Gets 3 seconds. Any exception leaves connection null, and the code goes on to the
            // failure message.
            try { connection = await FrameConnection.ConnectAsync(near.Address, near.Port, TimeSpan.FromSeconds(3), _cts.Token).ConfigureAwait(false); }
            catch (Exception) { }
        }

        if (connection == null)
        {
            // "not online" from the relay becomes Offline; every other failure, including a failed
            // nearby attempt, becomes ConnectionFailed.
            Dispatcher.UIThread.Post(() => ShowMessage(
                outcome is DialResult.Failed f && f.Message.Contains("not online", StringComparison.OrdinalIgnoreCase)
                    ? ViewerStrings.Offline : ViewerStrings.ConnectionFailed));
            return;
        }
        // The window was closed while dialing, so the new connection is dropped instead of
        // starting a session.
        if (_closed) { connection.Close(); return; }

        // The signing key saved by an earlier StartStreaming, or null for a computer not yet
        // trusted.
        var knownKey = _store.Trust.All.FirstOrDefault(p => p.DeviceId == _deviceId)?.SigningKey;
        _session = new ViewerSession(connection, _store.Identity, _deviceId, this, knownKey);
        _session.Start();
    }

    // ---- overlays -------------------------------------------------------

    private void ShowConnecting()
    {
        _overlay.IsVisible = true;
        // Cancel closes the window, and through Window.Closed that runs Close, which cancels the
        // dial.
        _overlay.Child = Centered(
            new ProgressBar { IsIndeterminate = true, Width = 160 },
            Kit.Text(ViewerStrings.Connecting(_name), 16, FontWeight.Normal, White),
            Kit.Button(ViewerStrings.Cancel, () => Window.Close(), primary: false));
    }

    private void ShowWaking()
    {
        _overlay.IsVisible = true;
        _overlay.Child = Centered(
            new ProgressBar { IsIndeterminate = true, Width = 160 },
            Kit.Text(ViewerStrings.WakingComputer(_name), 16, FontWeight.Normal, White),
            Kit.Button(ViewerStrings.Cancel, () => Window.Close(), primary: false));
    }

    /// <summary>
    /// Child order matters: progress bar, waiting text, then the optional password lines and
    /// Cancel. ShowApprovalError inserts at index 2, just after the waiting text.
    /// </summary>
    private void ShowApproval(string hostName, bool passwordAvailable)
    {
        _overlay.IsVisible = true;
        var children = new List<Control>
        {
            new ProgressBar { IsIndeterminate = true, Width = 160 },
            Kit.Text(ViewerStrings.WaitingApproval(hostName), 16, FontWeight.Normal, White),
        };
        if (passwordAvailable)
        {
            var password = Kit.PasswordBox(ViewerStrings.Password);
            password.Width = 260;
            // An empty password box sends nothing. The Connect button and Enter both call this.
            void Submit()
            {
                if (!string.IsNullOrEmpty(password.Text)) _session?.SubmitPassword(password.Text);
            }
            var send = Kit.Button(ViewerStrings.Connect, Submit);
            password.KeyDown += (_, e) => { if (e.Key == Key.Enter) Submit(); };
            children.Add(Kit.Text(ViewerStrings.OrPassword, 13, FontWeight.Normal, Gray));
            children.Add(Kit.Row(8, password, send));
        }
        children.Add(Kit.Button(ViewerStrings.Cancel, () => Window.Close(), primary: false));
        _overlay.Child = Centered(children.ToArray());
    }

    private void ShowMessage(string message)
    {
        // Once the window is closed, or a message is already showing, the call is ignored.
        if (_closed || _showingMessage) return;
        _showingMessage = true;
        _overlay.IsVisible = true;
        _overlay.Child = Centered(
            Kit.Text(message, 16, FontWeight.Normal, White),
            Kit.Button(ViewerStrings.Disconnect, () => Window.Close()));
    }

    /// <summary>
    /// Returns a StackPanel at most 460 wide. ShowApprovalError relies on that type to find the
    /// approval stack.
    /// </summary>
    private static Control Centered(params Control[] children)
    {
        var stack = new StackPanel
        {
            Spacing = 16,
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = Strings.Hebrew ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        foreach (var child in children)
        {
            child.HorizontalAlignment = HorizontalAlignment.Center;
            if (child is TextBlock t) t.TextAlignment = TextAlignment.Center;
            stack.Children.Add(child);
        }
        return stack;
    }

    // ---- streaming ------------------------------------------------------

    private void StartStreaming(ViewerSession.HostInfo host)
    {
        // The overlay goes away, but the waking label stays up until the first picture, if none
        // has arrived yet.
        _overlay.IsVisible = false;
        _waking.IsVisible = !_screen.HasPicture;
        // A name saved in the store for this device can replace the name the host reports. The
        // title follows it.
        _name = _store.NameFor(host.DeviceId, host.Name);
        Window.Title = $"{_name} — {Strings.AppName}";
        // Saving the host's keys here is what gives the next Connect a known signing key for this
        // device.
        _store.Trust.Trust(host.DeviceId, host.Name, host.AgreementKey, host.SigningKey, host.Platform);
        _store.MarkUsed(host.DeviceId);
        // _session is not null here: StartStreaming is reached only from OnStreaming, which the
        // session raises.
        _screen.MacHost = !_session!.IsWindowsHost;
        SendQuality();
        BuildToolbar();
        _screen.Focus();

        // Thumbnails are saved every 30 seconds and memory checked every 2 seconds. A one-off save
        // after 6 seconds gives an early thumbnail.
        _thumbnailTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background,
            (_, _) => SaveThumbnail());
        _thumbnailTimer.Start();
        _memoryTimer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background,
            (_, _) => GuardMemory());
        _memoryTimer.Start();
        DispatcherTimer.RunOnce(SaveThumbnail, TimeSpan.FromSeconds(6), DispatcherPriority.Background);
        SendClipboardIfChanged();
    }

    private void SendQuality()
    {
        var screen = Window.Screens.ScreenFromWindow(Window) ?? Window.Screens.Primary;
        // Uses the longer edge of the window's screen, or of the primary screen, and 2560 when
        // neither is known.
        int size = screen is null ? 2560 : Math.Max(screen.Bounds.Width, screen.Bounds.Height);
        // Only H.264 is offered to the host.
        _session?.SendQuality(new QualityMessage
        {
            MaxFrameRate = 60,
            MaxBitrate = 8_000_000,
            MaxLongEdgePixels = Math.Max(1280, size),
            Codecs = ["h264"],
            HideCursor = true,
            ReportsHostState = true,
        });
    }

    /// <summary>
    /// Rebuilt from scratch each time: from StartStreaming, and later when the display list or the
    /// host's lock state changes.
    /// </summary>
    private void BuildToolbar()
    {
        _toolbar.Children.Clear();
        if (_session?.IsWindowsHost == true)
            _toolbar.Children.Add(ToolbarButton(ViewerStrings.CtrlAltDel, () => _session?.SpecialAction("ctrlAltDel")));

        // The screens menu appears only with two or more displays. Its radio item is checked for
        // the selected display, and the button opens the menu on click.
        if (_displays is { Displays: { Count: > 1 } displays } current)
        {
            var screens = ToolbarButton(ViewerStrings.Screens, () => { });
            var menu = new ContextMenu();
            for (int i = 0; i < current.Displays.Count; i++)
            {
                var display = current.Displays[i];
                var item = new MenuItem
                {
                    Header = ViewerStrings.Screen(i + 1),
                    IsChecked = display.Id == current.Selected,
                    ToggleType = MenuItemToggleType.Radio,
                };
                item.Click += (_, _) => _session?.SelectDisplay(display.Id);
                menu.Items.Add(item);
            }
            screens.ContextMenu = menu;
            screens.Click += (_, _) => menu.Open(screens);
            _toolbar.Children.Add(screens);
        }

        // A null host state counts as locked, so Unlock shows whenever a password is saved and no
        // state has arrived yet. Otherwise Lock appears only if the host says it can lock.
        if (_store.HasUnlockPassword(_deviceId) && (_hostState?.ScreenLocked ?? true))
            _toolbar.Children.Add(ToolbarButton(ViewerStrings.Unlock, UnlockComputer));
        else if (_hostState?.CanLock == true)
            _toolbar.Children.Add(ToolbarButton(ViewerStrings.LockComputer,
                () => _session?.SpecialAction("lockScreen")));
        _toolbar.Children.Add(ToolbarButton(ViewerStrings.FullScreen, () =>
            Window.WindowState = Window.WindowState == WindowState.FullScreen
                ? WindowState.Normal : WindowState.FullScreen));
        var disconnect = ToolbarButton(ViewerStrings.Disconnect, () => Window.Close());
        disconnect.Foreground = Kit.Red;
        _toolbar.Children.Add(disconnect);
        _toolbarBox.IsVisible = true;
    }

    /// <summary>Unlocks the host with the password saved for it: Ctrl+Alt+Del on a Windows host, a
    /// Shift press on a Mac host, then select all, the password as text and Return. Does nothing
    /// when no unlock password was saved for this host.</summary>
    private void UnlockComputer()
    {
        // Runs only while streaming and only with a saved password.
        if (_session is not { IsStreaming: true } session) return;
        if (_store.UnlockPassword(_deviceId) is not { } password) return;
        bool windows = session.IsWindowsHost;
        if (windows)
            session.SpecialAction("ctrlAltDel");
        else
            session.Send(new InputEvent.KeyDown(MacShift, KeyModifiers.Shift),
                new InputEvent.KeyUp(MacShift, KeyModifiers.None));
        // Typing waits 1.5 s on Windows and 0.7 s on a Mac. The session is read again after the
        // delay because it may have closed meanwhile.
        DispatcherTimer.RunOnce(() =>
        {
            if (_session is not { IsStreaming: true } session) return;
            // Control with the select-all key on Windows, Command on a Mac.
            var modifiers = windows ? KeyModifiers.Control : KeyModifiers.Command;
            session.Send(new InputEvent.KeyDown(MacA, modifiers), new InputEvent.KeyUp(MacA, modifiers),
                new InputEvent.Text(password),
                new InputEvent.KeyDown(MacReturn, KeyModifiers.None),
                new InputEvent.KeyUp(MacReturn, KeyModifiers.None));
        }, TimeSpan.FromSeconds(windows ? 1.5 : 0.7));
    }

    private static Button ToolbarButton(string text, Action onClick)
    {
        // Focusable false leaves keyboard focus on the screen after a click, so typing keeps
        // reaching the host.
        var button = new Button { Content = text, Background = Brushes.Transparent,
            Foreground = White, FontSize = 12, Padding = new Thickness(10, 5), Focusable = false };
        button.Click += (_, _) => onClick();
        return button;
    }

    // ---- clipboard and thumbnail ----------------------------------------

    private async Task SendClipboardIfChanged()
    {
        // Does nothing before streaming or without a clipboard.
        if (_session is not { IsStreaming: true } || Window.Clipboard is null) return;
        try
        {
            var text = await Window.Clipboard.GetTextAsync();
            // Empty text is skipped. So is text equal to _lastClipboard, including text just
            // received in OnClipboard. Read errors are swallowed.
            if (string.IsNullOrEmpty(text) || text == _lastClipboard) return;
            _lastClipboard = text;
            _session.SendClipboard(text);
        }
        catch (Exception) { }
    }

    private void SaveThumbnail()
    {
        try
        {
            // Null until a picture exists. Saved as the device id plus ".png", at most 480 wide.
            var bitmap = _screen.Snapshot(maxPixels: 480);
            if (bitmap is null) return;
            Directory.CreateDirectory(_store.ThumbnailDirectory);
            bitmap.Save(Path.Combine(_store.ThumbnailDirectory, _deviceId + ".png"));
        }
        catch (Exception e) { Log.Warn($"thumbnail not saved: {e.Message}"); }
    }

    // ---- lifecycle and session events -----------------------------------

    private void Close()
    {
        // Runs once. Window.Closed and any later call find _closed already set.
        if (_closed) return;
        // Saved before _closed is set and the decoder disposed, so the last picture is still there
        // to capture.
        SaveThumbnail();
        _closed = true;
        _thumbnailTimer?.Stop();
        _memoryTimer?.Stop();
        _cts.Cancel();
        // Runs before _session.Close, so anything it sends through _screen.Send still has an open
        // session.
        _screen.ReleaseKeys();
        _session?.Close();
        _decoder.Dispose();
    }

    void ViewerSession.IListener.OnAwaitingApproval(string hostName, bool passwordAvailable) =>
        Dispatcher.UIThread.Post(() => ShowApproval(hostName, passwordAvailable));

    /// <summary>
    /// A message containing "password" keeps the approval overlay and adds the wrong-password line,
    /// so the user can try again. "declin" becomes Declined; anything else is shown raw.
    /// </summary>
    void ViewerSession.IListener.OnPairFailed(string message) => Dispatcher.UIThread.Post(() =>
    {
        if (message.Contains("password", StringComparison.OrdinalIgnoreCase))
            ShowApprovalError();
        else
            ShowMessage(message.Contains("declin", StringComparison.OrdinalIgnoreCase)
                ? ViewerStrings.Declined : message);
    });

    private void ShowApprovalError()
    {
        // Does nothing unless the overlay holds a StackPanel. The error line is added once,
        // however many attempts fail.
        if (_overlay.Child is not StackPanel stack) return;
        if (!stack.Children.OfType<TextBlock>().Any(t => t.Text == ViewerStrings.WrongPassword))
        {
            stack.Children.Insert(2, Kit.Text(ViewerStrings.WrongPassword, 13, FontWeight.Normal, Kit.Red));
        }
    }

    void ViewerSession.IListener.OnStreaming(ViewerSession.HostInfo host) =>
        Dispatcher.UIThread.Post(() => StartStreaming(host));

    /// <summary>
    /// Stored even before streaming. The toolbar is rebuilt only once it is visible; until then,
    /// StartStreaming's BuildToolbar reads it.
    /// </summary>
    void ViewerSession.IListener.OnDisplays(DisplayListMessage message) => Dispatcher.UIThread.Post(() =>
    {
        _displays = message;
        if (_toolbarBox.IsVisible) BuildToolbar();
    });

    /// <summary>
    /// Not posted to the UI thread, so _pendingHevc is guarded by _codecGate. An HEVC config is
    /// applied 2.5 s later. Example: HEVC at 0 s, then H.264 at 1 s, clears the pending config. The
    /// timer at 2.5 s then finds null, and only H.264 is configured.
    /// </summary>
    void ViewerSession.IListener.OnVideoConfig(VideoConfigMessage config)
    {
        if (config.Codec == "hevc")
        {
            lock (_codecGate) _pendingHevc = config;
            // A newer HEVC config arriving in the delay replaces the pending one. The first timer
            // applies the latest one, and any later timer finds null.
            DispatcherTimer.RunOnce(() =>
            {
                VideoConfigMessage? cfg;
                lock (_codecGate) { cfg = _pendingHevc; _pendingHevc = null; }
                if (cfg != null) { _decodingHevc = true; _decoder.Configure(cfg); }
            }, TimeSpan.FromSeconds(2.5));
            return;
        }
        lock (_codecGate) { _pendingHevc = null; _decodingHevc = false; }
        _decoder.Configure(config);
    }
    void ViewerSession.IListener.OnVideoFrame(VideoPacket packet)
    {
        // Packets are dropped while an HEVC config is pending, so none reach the decoder under the
        // old config.
        lock (_codecGate) if (_pendingHevc != null) return;
        _decoder.Decode(packet);
    }

    private readonly object _codecGate = new();

    /// <summary>
    /// _lastClipboard is set before the write, so the next activation does not send the same text
    /// back. Write errors are ignored.
    /// </summary>
    void ViewerSession.IListener.OnClipboard(string text) => Dispatcher.UIThread.Post(async () =>
    {
        _lastClipboard = text;
        try
        {
            if (Window.Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
        }
        catch (Exception) { }
    });

    void ViewerSession.IListener.OnHostState(HostStateMessage state) => Dispatcher.UIThread.Post(() =>
    {
        var previous = _hostState;
        // With no earlier state the nullable comparison is true, so the first host state always
        // rebuilds a visible toolbar.
        bool toolbarAffected = previous?.CanLock != state.CanLock
            || previous?.ScreenLocked != state.ScreenLocked;
        _hostState = state;
        // While the host's screen is locked, typing is sent as key presses instead of text.
        if (_screen.KeysOnly != state.ScreenLocked)
            Log.Info($"session with {_deviceId}: screen {(state.ScreenLocked ? "locked — typing sends keys" : "unlocked")}");
        // Logged only on a change, but set on every message.
        _screen.KeysOnly = state.ScreenLocked;
        if (toolbarAffected && _toolbarBox.IsVisible) BuildToolbar();
    });

    /// <summary>
    /// Any session failure shows the generic ConnectionFailed, not the session's own text.
    /// </summary>
    void ViewerSession.IListener.OnFailed(string message) => Dispatcher.UIThread.Post(() =>
        ShowMessage(ViewerStrings.ConnectionFailed));

    void ViewerSession.IListener.OnClosed(Exception? error) => Dispatcher.UIThread.Post(() =>
    {
        if (_closed) return;
        // Ignored after Close. A clean close from the host closes the window, and an error leaves
        // it open showing ConnectionLost.
        if (error is null) Window.Close(); else ShowMessage(ViewerStrings.ConnectionLost);
    });
}
