/*
 * Builds and drives the main window: a header card with this computer's ID and readiness, a box
 * for typing another computer's nine-digit ID, and tile grids for saved and local-network
 * computers. Update takes each service status, or null when the service is unreachable, and
 * rewrites the header, footer and banners from it. It also keeps that status in _last for copying,
 * renaming and settings. RefreshComputers rebuilds both grids from the store, the nearby browser
 * and the last relay presence answer. It runs on activation, on nearby changes, after tile edits
 * and when FitTiles picks a new tile width. Connecting by typed ID or by tile both go through
 * Connect, which keeps one session window per device ID.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RemoteConnect.Core.Crypto;
using RemoteConnect.Core.Transport;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Ipc;
using RemoteConnect.Windows.Viewer;
using static RemoteConnect.Windows.Ui.Kit;
using Orient = Avalonia.Layout.Orientation;
using Shapes = Avalonia.Controls.Shapes.Path;
using Strings = RemoteConnect.Windows.Ui.Strings;

namespace RemoteConnect.Windows.Tray;

/// <summary>
/// The window users live in: this computer's ID, the computers they have connected to before, and who is
/// nearby. Connecting to a computer works the same as typing its ID.
/// </summary>
internal sealed partial class MainWindow
{
    public Window Window { get; }

    /// <summary>
    /// Client used for disconnect, install, rename and settings.
    /// </summary>
    private readonly TrayClient _client;
    private readonly ViewerStore _store;
    private readonly NearbyBrowser _nearby;
    /// <summary>
    /// Open session windows keyed by device ID; an entry is removed when its window closes, so the
    /// key set is exactly the sessions on screen.
    /// </summary>
    private readonly Dictionary<string, SessionWindow> _sessions = [];
    /// <summary>
    /// Most recent status passed to Update; null means the service is not reachable, which disables
    /// copy and hides rename.
    /// </summary>
    private ServiceStatus? _last;
    /// <summary>
    /// Device IDs the relay last reported online; stays null until a presence query succeeds, which
    /// keeps reachability dots hidden on saved tiles.
    /// </summary>
    private IReadOnlySet<string>? _online;
    /// <summary>
    /// The one settings window while it is open; cleared when it closes so the next open builds a
    /// new one.
    /// </summary>
    private SettingsWindow? _settings;

    private readonly Ellipse _dot = new() { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = Text("", color: Secondary);
    private readonly TextBlock _id = Text("— — —", 28, FontWeight.SemiBold);
    private readonly TextBlock _name = Text("", 13, color: Secondary);
    private readonly Button _copy;
    private readonly Button _rename;
    private readonly TextBox _idBox;
    private readonly Button _connect;
    private readonly StackPanel _banners = new() { Spacing = 10 };
    private readonly TextBlock _mineTitle;
    private readonly WrapPanel _mine = new() { Orientation = Orient.Horizontal };
    private readonly WrapPanel _near = new() { Orientation = Orient.Horizontal };
    private readonly TextBlock _security = Text("", color: Secondary);
    private readonly TextBlock _version = Text("", color: Secondary);

    /// <summary>
    /// Builds the whole layout once; afterwards only text, visibility and the two tile panels
    /// change.
    /// </summary>
    public MainWindow(TrayClient client, ViewerStore store, NearbyBrowser nearby)
    {
        _client = client;
        _store = store;
        _nearby = nearby;

        Window = RemoteConnect.Windows.Ui.Kit.Window(Strings.AppName, 800);
        Window.SizeToContent = SizeToContent.Manual;
        Window.CanResize = true;
        Window.Height = 720;
        Window.MinWidth = 560;
        Window.MinHeight = 480;
        // Closing must not quit; the window only hides.
        Window.Closing += (_, e) =>
        {
            e.Cancel = true;
            Window.Hide();
        };

        _copy = RemoteConnect.Windows.Ui.Kit.Button(Strings.Copy, CopyId);
        _copy.MinWidth = 0;
        _copy.Padding = new Thickness(12, 5);
        _rename = LinkButton(Strings.Rename, Rename);
        _id.FlowDirection = FlowDirection.LeftToRight;
        _id.TextWrapping = TextWrapping.NoWrap;
        var ownId = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_copy, Dock.Right);
        _copy.VerticalAlignment = VerticalAlignment.Center;
        ownId.Children.Add(_copy);
        ownId.Children.Add(_id);
        var computer = Card(Row(6, _dot, _status), ownId, Row(8, _name, _rename));

        // MaxLength 11 leaves room for the nine digits plus two other characters, which TypedId
        // strips before checking.
        _idBox = new TextBox { Watermark = ViewerStrings.ComputerId, FontSize = 18, CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8), FlowDirection = FlowDirection.LeftToRight, MaxLength = 11 };
        // The lambda runs only on later edits, after _connect has been assigned below; the button
        // is enabled only while exactly nine digits are present.
        _idBox.TextChanged += (_, _) => _connect.IsEnabled = TypedId() != null;
        _idBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) ConnectTyped(); };
        _connect = RemoteConnect.Windows.Ui.Kit.Button(ViewerStrings.Connect, ConnectTyped, primary: true);
        _connect.IsEnabled = false;
        _connect.VerticalAlignment = VerticalAlignment.Stretch;
        _connect.VerticalContentAlignment = VerticalAlignment.Center;
        _connect.Margin = new Thickness(8, 0, 0, 0);
        var typed = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_connect, Dock.Right);
        typed.Children.Add(_connect);
        typed.Children.Add(_idBox);
        var control = Card(Text(ViewerStrings.ConnectTitle, color: Secondary), typed, Text(ViewerStrings.OrPickBelow, color: Secondary));

        // The middle 12-unit column is the gap; the ID card and the connect card share the rest 1
        // to 1.25.
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,1.25*") };
        Grid.SetColumn(computer, 0);
        Grid.SetColumn(control, 2);
        top.Children.Add(computer);
        top.Children.Add(control);

        _mineTitle = SectionTitle(ViewerStrings.YourComputers);

        // The footer: things the service knows about, settings, version. Nothing destructive.
        var settings = LinkButton(Strings.Settings, OpenSettings);
        var footer = new DockPanel();
        var links = Row(16, settings, _version);
        DockPanel.SetDock(links, Dock.Right);
        _security.VerticalAlignment = VerticalAlignment.Center;
        _version.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(links);
        footer.Children.Add(_security);

        Window.Content = new DockPanel
        {
            Children =
            {
                Docked(new Border { BorderBrush = Divider, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(22, 10), Child = footer }, Dock.Bottom),
                new ScrollViewer
                {
                    Content = new StackPanel
                    {
                        Margin = new Thickness(22, 20, 22, 10),
                        Spacing = 14,
                        Children = { _banners, top, _mineTitle, _mine, SectionTitle(ViewerStrings.OnYourNetwork), _near },
                    },
                },
            },
        };

        // Changed is handled by posting, so the rebuild runs on the UI thread.
        _nearby.Changed += _ => Dispatcher.UIThread.Post(RefreshComputers);
        Window.SizeChanged += (_, e) => FitTiles(e.NewSize.Width);
        // Each activation redraws tiles from what is already known, then starts a presence query
        // without waiting; its answer triggers a second redraw.
        Window.Activated += (_, _) =>
        {
            RefreshComputers();
            _ = RefreshOnline();
        };
        // Starts in the service-down state until the first real status arrives.
        Update(null);
        FitTiles(Window.Width);
        RefreshComputers();
    }

    /// <summary>
    /// Returns the control so docking can be set inline inside collection initializers.
    /// </summary>
    private static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    private static Border Card(params Control[] children)
    {
        var card = RemoteConnect.Windows.Ui.Kit.Card(children);
        card.Padding = new Thickness(16, 14);
        return card;
    }

    private static TextBlock SectionTitle(string text)
    {
        var title = Text(text, 13, FontWeight.SemiBold, Secondary);
        // The negative bottom margin pulls the following panel up toward its title.
        title.Margin = new Thickness(2, 6, 2, -4);
        return title;
    }

    private static Button LinkButton(string text, Action onClick)
    {
        var button = new Button { Content = text, Background = Brushes.Transparent, Foreground = Accent, Padding = new Thickness(0), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Restoring the window state after Show brings it back from minimized before activating it.
    /// </summary>
    public void Show()
    {
        Window.Show();
        Window.WindowState = WindowState.Normal;
        Window.Activate();
    }

    /// <summary>
    /// Called with each new status; everything shown about the service is rebuilt from it,
    /// including the settings window if open.
    /// </summary>
    public void Update(ServiceStatus? status)
    {
        _last = status;
        _version.Text = Strings.Version(status?.Version ?? AppPaths.Version);
        _copy.IsEnabled = status != null;
        _rename.IsVisible = status != null;
        _settings?.Update(status);
        if (status == null)
        {
            _id.Text = "— — —";
            _name.Text = "";
            SetStatus(Strings.StatusServiceDown, Red);
            _security.Text = "";
        }
        else
        {
            _id.Text = FormatId(status.DeviceId);
            _name.Text = status.DeviceName;
            // Order sets priority: an active session wins over a missing relay, which wins over a
            // missing agent; only with none of these is the computer ready.
            if (status.ActivePeer is { } peer) SetStatus(Strings.StatusConnected(peer), Accent);
            else if (!status.RelayOnline) SetStatus(Strings.StatusConnectingServer, Orange);
            else if (!status.AgentRunning) SetStatus(Strings.StatusNoAgent, Orange);
            else SetStatus(Strings.StatusReady, Green);
            // Example: a password set and 3 trusted devices gives the unattended-on text, a dot,
            // then the trusted-devices text for 3.
            _security.Text = (status.PasswordSet ? Strings.UnattendedOn : Strings.UnattendedOff) + " · " + Strings.TrustedDevices(status.TrustedCount);
        }
        RefreshBanners(status);
    }

    private void SetStatus(string text, IBrush color)
    {
        _status.Text = text;
        _dot.Fill = color;
    }

    /// <summary>A coloured bar under the header that demands attention – connected, update available.</summary>
    private void RefreshBanners(ServiceStatus? status)
    {
        _banners.Children.Clear();
        if (status?.ActivePeer is { } peer)
        {
            var disconnect = RemoteConnect.Windows.Ui.Kit.Button(Strings.Disconnect, _client.Disconnect, false, true);
            _banners.Children.Add(Banner(Strings.StatusConnected(peer), Accent, disconnect));
        }
        if (status?.UpdateVersion is { } version)
        {
            // While the service reports downloading or installing, the button starts disabled with
            // the installing label.
            var busy = status.UpdateState is "Downloading" or "Installing";
            // Declared before assignment so the click handler can refer to the button it belongs
            // to.
            Button? update = null;
            update = RemoteConnect.Windows.Ui.Kit.Button(busy ? Strings.Installing2 : Strings.UpdateNow, () =>
            {
                // The label flips and the button disables at once, before the next status rebuilds
                // the banner.
                update!.Content = Strings.Installing2;
                update.IsEnabled = false;
                _client.InstallUpdate();
            }, primary: true);
            update.IsEnabled = !busy;
            _banners.Children.Add(Banner(Strings.UpdateAvailable(version), Accent, update));
        }
    }

    /// <summary>
    /// The action is docked right and added first so the label fills the remaining width.
    /// </summary>
    private static Border Banner(string text, IBrush accent, Button action)
    {
        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(action, Dock.Right);
        var label = Text(text, 14, FontWeight.SemiBold);
        label.VerticalAlignment = VerticalAlignment.Center;
        dock.Children.Add(action);
        dock.Children.Add(label);
        return new Border { Background = CardBackground, BorderBrush = accent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 10), Child = dock };
    }

    /// <summary>
    /// Does nothing without a known status or a clipboard; otherwise copies the unformatted ID and
    /// shows the copied label for 1.5 seconds.
    /// </summary>
    public async void CopyId()
    {
        if (_last == null || Window.Clipboard == null) return;
        await Window.Clipboard.SetTextAsync(_last.DeviceId);
        _copy.Content = Strings.Copied;
        DispatcherTimer.RunOnce(() => _copy.Content = Strings.Copy, TimeSpan.FromSeconds(1.5));
    }

    private async void Rename()
    {
        // Without a status there is no current name to offer.
        if (_last == null) return;
        var name = await Prompt(Window, Strings.RenameExplain, _last.DeviceName);
        // Blank or whitespace-only input is ignored; any other name is sent trimmed.
        if (!string.IsNullOrWhiteSpace(name)) _client.SetName(name.Trim());
    }

    private void OpenSettings()
    {
        // One settings window at a time; a second call only refreshes and brings the existing one
        // forward.
        if (_settings == null)
        {
            _settings = new SettingsWindow(_client);
            _settings.Window.Closed += (_, _) => _settings = null;
        }
        _settings.Update(_last);
        // Shown with this window as owner.
        _settings.Window.Show(Window);
        _settings.Window.Activate();
    }

    // ---- connecting ---------------------------------------------------------

    private string? TypedId()
    {
        // Keeps only ASCII digits, so "123 456 789" gives "123456789" and is accepted, while eight
        // digits give null.
        var digits = new string((_idBox.Text ?? "").Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 9 ? digits : null;
    }

    /// <summary>
    /// Uses the saved name when the ID is already stored, otherwise the formatted ID, and passes
    /// any nearby entry for that ID; the box is cleared afterwards.
    /// </summary>
    private void ConnectTyped()
    {
        if (TypedId() is not { } id) return;
        var computer = _store.Computers.FirstOrDefault(c => c.DeviceId == id);
        Connect(id, computer?.Name ?? DeviceIdentity.Format(id), _nearby.Computers.FirstOrDefault(c => c.DeviceId == id));
        _idBox.Text = "";
    }

    public void Connect(string deviceId, string name, NearbyComputer? near)
    {
        // A device that already has a session window is only brought forward, never opened twice.
        if (_sessions.TryGetValue(deviceId, out var existing)) { existing.Window.Activate(); return; }
        var session = new SessionWindow(_store, deviceId, name, near);
        _sessions[deviceId] = session;
        // Removing on close frees the ID for a new session and redraws the tiles.
        session.Window.Closed += (_, _) => { _sessions.Remove(deviceId); RefreshComputers(); };
        session.Window.Show();
    }

    // ---- computers ----------------------------------------------------------

    /// <summary>Asks the relay which of our computers are online right now, so the window shows it without knocking.</summary>
    private async Task RefreshOnline()
    {
        // With no saved computers there is nothing to ask about, so _online stays as it was.
        var mine = _store.Computers.Select(c => c.DeviceId).ToList();
        if (mine.Count == 0) return;
        try
        {
            var online = await RemoteConnect.Core.Viewer.RelayPresence.QueryAsync(mine);
            // A null answer or any exception keeps the previous presence set, so dots show the
            // last known state.
            if (online == null) return;
            _online = online;
            Dispatcher.UIThread.Post(RefreshComputers);
        }
        catch { }
    }

    /// <summary>
    /// Smallest tile width FitTiles will accept when deciding how many columns fit.
    /// </summary>
    private const double MinTileWidth = 210;
    private const double TileGap = 12;
    /// <summary>
    /// Current tile width used by Tile; FitTiles replaces it.
    /// </summary>
    private double _tileWidth = 228;

    /// <summary>Fits as many tiles per row as the window allows and stretches them to fill it.</summary>
    private void FitTiles(double windowWidth)
    {
        // PageMargin is the 22-unit left and right page margins together; Gap matches the 12-unit
        // right margin each tile carries.
        const double PageMargin = 44, Gap = 12;
        var available = windowWidth - PageMargin - 16 /* scrollbar */;
        // Example at 800 wide: available is 740, columns is (740+12)/(210+12) = 3.38, so 3, and
        // width is floor(752/3 − 12) = 238.
        var columns = Math.Max(1, (int)((available + Gap) / (MinTileWidth + Gap)));
        var width = Math.Floor((available + Gap) / columns - Gap);
        // Changes under one unit are ignored, so small resizes do not rebuild every tile.
        if (Math.Abs(width - _tileWidth) < 1) return;
        _tileWidth = width;
        RefreshComputers();
    }

    /// <summary>
    /// Rebuilds both tile panels from scratch, so it is safe to call after any change to the store,
    /// the nearby list, presence or tile width.
    /// </summary>
    public void RefreshComputers()
    {
        var mine = _store.Computers;
        // Our own addresses show up under nearby computers too; they aren't something to connect to.
        var own = LocalAddresses.List();
        // Our own device ID is filtered too, but only once a status has been received.
        var nearby = _nearby.Computers.Where(n => !own.Contains(n.Address) && n.DeviceId != _last?.DeviceId).ToList();

        _mineTitle.IsVisible = _mine.IsVisible = mine.Count > 0;
        _mine.Children.Clear();
        foreach (var computer in mine)
        {
            var near = nearby.FirstOrDefault(n => n.DeviceId == computer.DeviceId);
            // A saved computer seen nearby counts as reachable; otherwise the relay answer
            // decides, and null means unknown, which hides the dot.
            bool? reachable = near != null ? true : _online?.Contains(computer.DeviceId);
            _mine.Children.Add(Tile(computer.DeviceId, computer.Name, computer.IsWindows, reachable, near != null, () => Connect(computer.DeviceId, computer.Name, near), forgettable: true));
        }

        _near.Children.Clear();
        // Nearby computers already saved appear only under saved computers, never in both panels.
        var discovered = nearby.Where(n => mine.All(c => c.DeviceId != n.DeviceId)).ToList();
        if (discovered.Count == 0)
        {
            // With nothing discovered, a placeholder card is shown in place of tiles.
            _near.Children.Add(new Border { Background = CardBackground, CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Child = Text(ViewerStrings.LookingNearby, 13, color: Secondary) });
        }
        foreach (var near in discovered)
        {
            var name = _store.NameFor(near.DeviceId, near.Name);
            // Discovered tiles are always marked reachable and nearby, and cannot be forgotten
            // since they are not saved.
            _near.Children.Add(Tile(near.DeviceId, name, near.IsWindows, true, nearby: true, () => Connect(near.DeviceId, name, near), forgettable: false));
        }
    }

    /// <param name="online">Green dot for reachability; null hides the dot (reachability not known).</param>
    private Control Tile(string deviceId, string name, bool isWindows, bool? online, bool nearby, Action open, bool forgettable)
    {
        var screenshot = Screenshot(deviceId, isWindows);
        var dot = new Ellipse
        {
            Width = 12, Height = 12,
            Fill = online == true ? Green : Red,
            Stroke = CardBackground, StrokeThickness = 2,
            IsVisible = online != null,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 6, 6),
        };
        var label = Text(name, 14, FontWeight.SemiBold);
        label.TextWrapping = TextWrapping.NoWrap;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        // Nearby tiles add a Wi‑Fi marker after the formatted ID.
        var id = Text(DeviceIdentity.Format(deviceId) + (nearby ? "  ·  Wi‑Fi" : ""), 12, color: Secondary);
        id.FlowDirection = FlowDirection.LeftToRight;
        id.HorizontalAlignment = HorizontalAlignment.Left;

        // Management also sits behind a button, since a right-click is easy to miss.
        var more = new Button { Content = "•••", Background = Brushes.Transparent, Foreground = Secondary, Padding = new Thickness(6, 2), FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        // A left click on ••• opens this menu; the tile's right-click menu below is a separate
        // instance built the same way.
        var moreMenu = TileMenu(deviceId, name, forgettable);
        more.ContextMenu = moreMenu;
        more.Click += (_, _) => moreMenu.Open(more);
        var info = new DockPanel
        {
            LastChildFill = true,
            Margin = new Thickness(4, 8, 0, 2),
            Children = { Docked(more, Dock.Right), new StackPanel { Spacing = 1, Children = { label, id } } },
        };
        var tile = new Border
        {
            Width = _tileWidth, Margin = new Thickness(0, 0, 12, 12),
            Background = CardBackground, CornerRadius = new CornerRadius(14), Padding = new Thickness(8),
            Cursor = new Cursor(StandardCursorType.Hand),
            ContextMenu = TileMenu(deviceId, name, forgettable),
            Child = new StackPanel { Children = { new Panel { Children = { screenshot, dot } }, info } },
        };
        tile.PointerPressed += (_, e) =>
        {
            var point = e.GetCurrentPoint(tile);
            // A click that lands on the more button opens its menu; the card itself connects.
            if (point.Properties.IsLeftButtonPressed && !IsInside(e.Source as Visual, more)) open();
        };
        return tile;
    }

    /// <summary>The last picture saved of this computer, or the app's icon until there is one.</summary>
    private Control Screenshot(string deviceId, bool isWindows)
    {
        var path = System.IO.Path.Combine(_store.ThumbnailDirectory, deviceId + ".png");
        Avalonia.Media.Imaging.Bitmap? picture = null;
        try { if (File.Exists(path)) picture = new Avalonia.Media.Imaging.Bitmap(path); }
        catch (Exception e) { Log.Warn($"thumbnail of {deviceId} unreadable: {e.Message}"); }
        return new Border
        {
            Height = (_tileWidth - 16) * 9 / 16, CornerRadius = new CornerRadius(8), ClipToBounds = true,
            Background = Background,
            Child = picture is not null
                ? new Image { Source = picture, Stretch = Stretch.UniformToFill }
                : new Image { Source = AppIcon(), Width = 48, Height = 48, Opacity = isWindows ? 0.8 : 0.5 },
        };
    }

    /// <summary>Rename, remove and forget, shared by the right-click menu and the •••.</summary>
    private ContextMenu TileMenu(string deviceId, string name, bool forgettable)
    {
        var menu = new ContextMenu();
        var rename = new MenuItem { Header = ViewerStrings.RenameComputer };
        rename.Click += async (_, _) =>
        {
            var newName = await Prompt(Window, ViewerStrings.RenameHint, name);
            // A null result from Prompt leaves the name unchanged.
            if (newName != null) { _store.Rename(deviceId, newName); RefreshComputers(); }
        };
        menu.Items.Add(rename);
        if (forgettable)
        {
            // Read when the menu is built, so the labels match the state at the last redraw, which
            // each change here triggers.
            var unlocked = _store.HasUnlockPassword(deviceId);
            var unlock = new MenuItem { Header = unlocked ? ViewerStrings.ChangeUnlockPassword : ViewerStrings.UnlockPassword };
            unlock.Click += async (_, _) =>
            {
                var password = await Prompt(Window, ViewerStrings.UnlockPasswordHint, "", secret: true);
                // An empty or cancelled entry keeps the current password.
                if (password is { Length: > 0 }) { _store.SetUnlockPassword(deviceId, password); RefreshComputers(); }
            };
            menu.Items.Add(unlock);
            if (unlocked)
            {
                var removeUnlock = new MenuItem { Header = ViewerStrings.RemoveUnlockPassword };
                // Setting null removes the stored password.
                removeUnlock.Click += (_, _) => { _store.SetUnlockPassword(deviceId, null); RefreshComputers(); };
                menu.Items.Add(removeUnlock);
            }
            var remove = new MenuItem { Header = ViewerStrings.Forget, Foreground = Red };
            remove.Click += async (_, _) =>
            {
                // Forgetting asks for confirmation first; declining changes nothing.
                if (await Confirm(Window, ViewerStrings.ForgetConfirm(name), ViewerStrings.Forget)) { _store.Forget(deviceId); RefreshComputers(); }
            };
            menu.Items.Add(remove);
        }
        return menu;
    }

    /// <summary>
    /// Walks up the visual tree from visual; true when container is visual itself or one of its
    /// ancestors, false for null.
    /// </summary>
    private static bool IsInside(Visual? visual, Visual container)
    {
        while (visual != null)
        {
            if (ReferenceEquals(visual, container)) return true;
            visual = visual.GetVisualParent();
        }
        return false;
    }

    /// <summary>A monitor or a laptop outline.</summary>
    private static Control Glyph(bool isWindows) => new Shapes
    {
        Data = Geometry.Parse(isWindows ? "M2,3 L22,3 L22,16 L2,16 Z M8,21 L16,21 M12,16 L12,21" : "M4,4 L20,4 L20,15 L4,15 Z M1,19 L23,19"),
        Stroke = Accent, StrokeThickness = 1.8, StrokeJoin = PenLineJoin.Round, StrokeLineCap = PenLineCap.Round,
        Width = 34, Height = 28, Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };
}
