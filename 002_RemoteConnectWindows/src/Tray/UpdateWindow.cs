/*
 * Creates a small topmost popup announcing an update, with Later and Update now buttons. The
 * caller shows it, and ShowActivated false keeps it from taking focus. Later simply closes the
 * window. Update now turns into a disabled "installing" button, hides Later and calls the install
 * delegate. When opened, the window moves itself to the bottom-right corner of the primary
 * screen's working area.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using RemoteConnect.Windows.Ui;
using static RemoteConnect.Windows.Ui.Kit;

namespace RemoteConnect.Windows.Tray;

/// <summary>
/// Says an update is ready, in the corner of the screen, and offers to install it now.
/// </summary>
internal static class UpdateWindow
{
    public static Window Create(string version, Action install)
    {
        var w = Kit.Window(Strings.AppName, 400);
        w.Topmost = true;
        w.ShowActivated = false;
        w.WindowStartupLocation = WindowStartupLocation.Manual;

        // Both buttons are declared first so that the Update now handler can change itself and
        // hide Later.
        Button? later = null, now = null;
        later = Button(Strings.Later, w.Close);
        now = Button(Strings.UpdateNow, () =>
        {
            // After this the popup has no enabled button, so it stays open until something outside
            // closes it.
            now!.Content = Strings.Installing2;
            now.IsEnabled = false;
            later!.IsVisible = false;
            install();
        }, primary: true);

        var buttons = Row(8, later, now);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;

        w.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                Row(14, Icon(44), new StackPanel
                {
                    Width = 300, Spacing = 3, VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        Text(Strings.UpdateAvailable(version), 15, FontWeight.SemiBold),
                        Text(Strings.UpdateBody, 12, color: Secondary)
                    }
                }),
                buttons
            }
        };

        w.Opened += (_, _) =>
        {
            // Screens and scaling are not known until the window is on one.
            var screen = w.Screens.Primary;
            // Without a primary screen the window keeps its default position.
            if (screen is null) return;
            var area = screen.WorkingArea;
            var scale = screen.Scaling;
            // FrameSize includes the window border and can be null, so ClientSize is the fallback.
            // The size is in device-independent units and is multiplied by Scaling to get pixels.
            // Example: 400×180 at scale 1.5 in a 1920×1040 area starting at 0 gives x = 1920 − 600
            // − 16 = 1304 and y = 1040 − 270 − 16 = 754.
            var size = w.FrameSize ?? w.ClientSize;
            const int margin = 16;
            w.Position = new PixelPoint(
                area.Right - (int)(size.Width * scale) - margin,
                area.Bottom - (int)(size.Height * scale) - margin);
        };
        return w;
    }
}
