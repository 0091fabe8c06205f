/*
 * Builds the settings dialog with two cards and a diagnostics button. The unattended-access card
 * shows whether a password is set and how many devices are trusted. The updates card shows the
 * version and the update-check state. Setting a password, forgetting trusted devices and running
 * diagnostics each launch Elevation.RunElevated with a command-line switch, while the update check
 * is sent over the TrayClient pipe. Update(status) redraws every label and enable state from one
 * ServiceStatus snapshot, where null means there is no link to the service.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Ipc;
using RemoteConnect.Windows.Ui;
using static RemoteConnect.Windows.Ui.Kit;

namespace RemoteConnect.Windows.Tray;

internal sealed class SettingsWindow
{
    public Window Window { get; }

    private readonly Button _passwordButton;
    private readonly TextBlock _password = Text("", 12, color: Secondary);
    private readonly TextBlock _trusted = Text("");
    private readonly Button _forgetButton;
    private readonly Button _checkButton;
    private readonly TextBlock _updateState = Text("", 12, color: Secondary);

    /// <summary>
    /// The client is used only for the update check; the other actions do not go through the pipe.
    /// </summary>
    public SettingsWindow(TrayClient client)
    {
        Window = Kit.Window(Strings.Settings, 420);

        _passwordButton = Button(Strings.SetPassword, () =>
        {
            Elevation.RunElevated(["--set-password"]);
        });
        _passwordButton.HorizontalAlignment = HorizontalAlignment.Left;

        _forgetButton = Button(Strings.ForgetAll, ForgetAll, destructive: true);
        _checkButton = Button(Strings.CheckForUpdates, client.CheckForUpdates);

        var diagnostics = Button(Strings.Diagnostics, () => Elevation.RunElevated(["--diagnose"]));

        // The right-docked button is added before the label so that the label, as the last child,
        // fills the remaining width.
        var trustRow = new DockPanel();
        DockPanel.SetDock(_forgetButton, Dock.Right);
        _trusted.VerticalAlignment = VerticalAlignment.Center;
        trustRow.Children.Add(_forgetButton);
        trustRow.Children.Add(_trusted);

        var updateRow = new DockPanel();
        DockPanel.SetDock(_checkButton, Dock.Right);
        _updateState.VerticalAlignment = VerticalAlignment.Center;
        updateRow.Children.Add(_checkButton);
        updateRow.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children = { Text(Strings.Updates, 13, FontWeight.SemiBold), _updateState }
        });

        Window.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 14,
            Children =
            {
                Card(
                    Text(Strings.UnattendedAccess, 13, FontWeight.SemiBold),
                    _password,
                    _passwordButton,
                    new Separator(),
                    trustRow),
                Card(updateRow),
                diagnostics
            }
        };
    }

    /// <summary>
    /// A null status disables the password, forget and check buttons, blanks the password line,
    /// shows 0 trusted devices and falls back to AppPaths.Version. Example: PasswordSet true,
    /// TrustedCount 0 and UpdateState "Checking" give the password-set text, a Change password
    /// button, a disabled forget button, the version followed by " · " and the checking text, and a
    /// disabled check button.
    /// </summary>
    public void Update(ServiceStatus? status)
    {
        _passwordButton.IsEnabled = status is not null;
        _forgetButton.IsEnabled = status is not null && status.TrustedCount > 0;

        _password.Text = status is null ? ""
            : status.PasswordSet ? Strings.PasswordSet : Strings.PasswordNotSet;
        _passwordButton.Content = status?.PasswordSet == true ? Strings.ChangePassword : Strings.SetPassword;

        _trusted.Text = Strings.TrustedDevices(status?.TrustedCount ?? 0);

        // The switch binds tighter than +, so only the state suffix is chosen by it; a null or
        // unrecognised state adds nothing after the version.
        _updateState.Text = Strings.Version(status?.Version ?? AppPaths.Version) + status?.UpdateState switch
        {
            "Checking" => " · " + Strings.Checking,
            "UpToDate" => " · " + Strings.UpToDate,
            "Failed" => " · " + Strings.UpdateFailed,
            _ => ""
        };
        // This stops a second check from being requested while the service reports one in
        // progress.
        _checkButton.IsEnabled = status is not null && status.UpdateState != "Checking";
    }

    /// <summary>
    /// This is async void because it is passed as the button's plain Action. The elevated reset
    /// starts only after the confirmation dialog returns true.
    /// </summary>
    private async void ForgetAll()
    {
        if (await Confirm(Window, Strings.ForgetAllConfirm, Strings.Remove))
            Elevation.RunElevated(["--reset-trust"]);
    }
}
