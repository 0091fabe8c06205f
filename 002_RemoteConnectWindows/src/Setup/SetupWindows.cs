/*
 * Builds the setup windows for installing or reinstalling, uninstalling, and changing the access
 * password. Each window's controls are wired together by closures over local variables. Install
 * checks the optional password and runs Installer.Install on a background thread, with step text
 * posted back to the UI thread. When it finishes, the window's content is replaced in place with
 * the connection-code screen. Uninstall content can stand alone or replace the install window's
 * content, and password changes are saved synchronously before the tray is asked to reload.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Tray;
using RemoteConnect.Windows.Ui;
using static RemoteConnect.Windows.Ui.Kit;
using Strings = RemoteConnect.Windows.Ui.Strings;

namespace RemoteConnect.Windows.Setup;

static class SetupWindows
{
    /// <summary>
    /// When isUpdate is null, the mode follows Installer.IsInstalled. Update mode hides the
    /// password card and adds an Uninstall button next to Reinstall.
    /// </summary>
    public static Window Install(bool? isUpdate = null)
    {
        bool update = isUpdate ?? Installer.IsInstalled;

        var window = Window(Strings.SetupTitle, width: 440);

        var password = PasswordBox(Strings.NewPassword);
        var confirm = PasswordBox(Strings.ConfirmPassword);
        var error = Text("", 12, color: Red);
        var progress = new ProgressBar { IsIndeterminate = true, IsVisible = false };

        var panel = new StackPanel { Spacing = 14 };

        // The button is declared before it is assigned so its own click handler can disable and
        // re-enable it.
        Button? installButton = null;
        installButton = Button(update ? Strings.Reinstall : Strings.Install, async () =>
        {
            error.Text = "";
            var pw = password.Text ?? "";
            // An empty password is allowed and means none is set. One to five characters are
            // rejected: "abc" shows PasswordTooShort, while "" passes and is sent as null.
            if (pw.Length > 0 && pw.Length < 6)
            {
                error.Text = Strings.PasswordTooShort;
                return;
            }
            // In update mode the password boxes are never added to the panel, so the user cannot
            // fill them and this check normally passes with no password.
            if (pw != (confirm.Text ?? ""))
            {
                error.Text = Strings.PasswordMismatch;
                return;
            }

            installButton!.IsEnabled = false;
            progress.IsVisible = true;
            // The error text block doubles as the status line. It turns Secondary while work is in
            // progress and back to Red on failure.
            error.Foreground = Secondary;
            error.Text = Strings.Installing;

            try
            {
                // Installer.Install runs on a thread-pool thread, so each progress step is
                // marshalled with Post before it touches the text block. The await resumes on the
                // UI thread, so ShowInstalled can safely replace the content.
                var id = await Task.Run(() => Installer.Install(
                    pw.Length > 0 ? pw : null,
                    step => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        error.Text = Strings.Installing + " " + step)));
                ShowInstalled(window, id);
            }
            catch (Exception ex)
            {
                Log.Error("install failed", ex);
                progress.IsVisible = false;
                installButton.IsEnabled = true;
                error.Foreground = Red;
                error.Text = Strings.Failed(ex.Message);
            }
        }, primary: true);

        var buttons = Row(8, installButton);

        // Inserting at index 0 puts Uninstall to the left of Reinstall. Clicking it swaps this
        // same window to the uninstall view.
        if (update)
            buttons.Children.Insert(0, Button(Strings.Uninstall, () => window.Content = UninstallContent(window), destructive: true));

        buttons.HorizontalAlignment = HorizontalAlignment.Right;

        panel.Children.Add(Header(Strings.SetupTitle, Strings.SetupBody));

        if (!update)
            panel.Children.Add(Card(
                Text(Strings.SetupPasswordOptional, 13, FontWeight.SemiBold),
                Text(Strings.SetupPasswordHint, 12, color: Secondary),
                password,
                confirm));

        panel.Children.Add(progress);
        panel.Children.Add(error);
        panel.Children.Add(buttons);

        window.Content = new Border { Padding = new Thickness(24), Child = panel };

        return window;
    }

    static void ShowInstalled(Window window, string id)
    {
        var code = Text(Kit.FormatId(id), 34, FontWeight.SemiBold);
        // Forced left-to-right so the formatted code is not mirrored when the UI runs
        // right-to-left.
        code.FlowDirection = FlowDirection.LeftToRight;
        code.HorizontalAlignment = HorizontalAlignment.Center;

        var done = Button(Strings.Done, window.Close, primary: true);
        done.HorizontalAlignment = HorizontalAlignment.Right;

        window.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 16,
            Children =
            {
                Header(Strings.Installed, Strings.InstalledBody),
                Card(code),
                done,
            },
        };
    }

    public static Window Uninstall()
    {
        var window = Window(Strings.Uninstall, width: 420);
        window.Content = UninstallContent(window);
        return window;
    }

    /// <summary>
    /// Used both by Uninstall() and by the install window's Uninstall button. Cancel closes
    /// whichever window is passed in.
    /// </summary>
    static Control UninstallContent(Window window)
    {
        var status = Text(Strings.UninstallConfirm);
        var progress = new ProgressBar { IsIndeterminate = true, IsVisible = false };

        var cancel = Button(Strings.Cancel, window.Close);

        Button? remove = null;
        remove = Button(Strings.Uninstall, async () =>
        {
            remove!.IsEnabled = false;
            cancel.IsEnabled = false;
            progress.IsVisible = true;
            status.Text = Strings.Uninstalling;

            try
            {
                // Progress steps are discarded here; only the overall status is shown.
                await Task.Run(() => Installer.Uninstall(_ => { }));
                status.Text = Strings.Uninstalled;
            }
            catch (Exception ex)
            {
                Log.Error("uninstall failed", ex);
                status.Text = Strings.Failed(ex.Message);
            }

            // This runs after success and after failure alike. Remove is hidden and Cancel becomes
            // Close, so the uninstall cannot be retried from this view.
            progress.IsVisible = false;
            cancel.Content = Strings.Close;
            cancel.IsEnabled = true;
            remove.IsVisible = false;
        }, destructive: true);

        var buttons = Row(8, cancel, remove);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;

        return new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 16,
            Children =
            {
                Row(12, Icon(40), Text(Strings.Uninstall, 17, FontWeight.SemiBold)),
                status,
                progress,
                buttons,
            },
        };
    }

    public static Window Password()
    {
        var window = Window(Strings.PasswordTitle, width: 420);

        var password = PasswordBox(Strings.NewPassword);
        var confirm = PasswordBox(Strings.ConfirmPassword);
        var error = Text("", 12, color: Red);

        // A null value removes the password. The window closes only when both SetPassword and
        // RequestReload succeed; otherwise the error is shown and the window stays open.
        void Save(string? value)
        {
            try
            {
                Installer.SetPassword(value);
                TrayClient.RequestReload();
                window.Close();
            }
            catch (Exception ex)
            {
                Log.Error("set password failed", ex);
                error.Text = Strings.Failed(ex.Message);
            }
        }

        var save = Button(Strings.Save, () =>
        {
            var pw = password.Text ?? "";
            // Unlike install, an empty password is rejected here, because removal goes through the
            // separate button.
            if (pw.Length < 6)
            {
                error.Text = Strings.PasswordTooShort;
                return;
            }
            if (pw != (confirm.Text ?? ""))
            {
                error.Text = Strings.PasswordMismatch;
                return;
            }
            Save(pw);
        }, primary: true);

        var buttons = Row(8, Button(Strings.Cancel, window.Close), save);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;

        // Skips all validation and calls Save(null), whatever the boxes contain.
        var remove = Button(Strings.RemovePassword, () => Save(null), destructive: true);

        var bottom = new DockPanel();
        bottom.Children.Add(buttons);
        bottom.Children.Add(remove);
        // The buttons dock right; remove, added last, fills the remaining space and sits at its
        // left edge.
        DockPanel.SetDock(buttons, Dock.Right);
        remove.HorizontalAlignment = HorizontalAlignment.Left;

        window.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 14,
            Children = { Header(Strings.PasswordTitle, Strings.PasswordExplain), password, confirm, error, bottom },
        };

        // Focus waits until the window has opened, so the box is attached when focus is requested.
        window.Opened += (_, _) => password.Focus();

        return window;
    }

    /// <summary>
    /// Places the icon beside a 320-wide title and body stack. Used by the install, installed and
    /// password screens.
    /// </summary>
    static Control Header(string title, string body) => Row(14,
        Icon(52),
        new StackPanel
        {
            Spacing = 4,
            Width = 320,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Text(title, 18, FontWeight.SemiBold),
                Text(body, 12, color: Secondary),
            },
        });
}
