/*
 * Builds the shared look for both apps: a palette of brushes, factory methods for windows, text,
 * cards, buttons and rows, and two modal dialogs built from those same factories. The five theme
 * brushes are single shared instances that ApplyTheme recolours in place, so controls painted with
 * them change without being rebuilt, while the accent and status brushes keep their colour. Window
 * reads Strings.Hebrew once at creation to set the whole window's direction, and Prompt and
 * Confirm await ShowDialog, returning only after their dialog closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace RemoteConnect.Windows.Ui;

/// <summary>
/// The few widgets both the host tray and the viewer are made of. Anything where a
/// difference in weight would show up between the two of them belongs here.
/// </summary>
internal static class Kit
{
    // iOS system colours: the app's own chrome, independent of the system accent.
    // The palette brushes start dark and are flipped in place by ApplyTheme.
    public static readonly Color AccentColor = Color.Parse("#0A84FF");
    /// <summary>
    /// Typed as IBrush and left out of ApplyTheme: the accent and the status colours are the same
    /// in both themes.
    /// </summary>
    public static readonly IBrush Accent = new SolidColorBrush(AccentColor);
    /// <summary>
    /// The starting colours equal those of ApplyTheme(true), so the app looks dark until
    /// ApplyTheme(false) is called.
    /// </summary>
    public static readonly SolidColorBrush Background = new(Color.Parse("#1C1C1E"));
    public static readonly SolidColorBrush CardBackground = new(Color.Parse("#2C2C2E"));
    public static readonly SolidColorBrush Primary = new(Colors.White);
    public static readonly SolidColorBrush Secondary = new(Color.Parse("#98989F"));
    public static readonly SolidColorBrush Divider = new(Color.Parse("#3A3A3C"));
    public static readonly IBrush Green = new SolidColorBrush(Color.Parse("#30D158"));
    public static readonly IBrush Orange = new SolidColorBrush(Color.Parse("#FF9F0A"));
    public static readonly IBrush Red = new SolidColorBrush(Color.Parse("#FF453A"));

    /// <summary>Flip every palette brush in place; everything painted with them follows.</summary>
    public static void ApplyTheme(bool dark)
    {
        Background.Color = Color.Parse(dark ? "#1C1C1E" : "#F2F2F7");
        CardBackground.Color = Color.Parse(dark ? "#2C2C2E" : "#FFFFFF");
        Primary.Color = dark ? Colors.White : Color.Parse("#1C1C1E");
        Secondary.Color = Color.Parse(dark ? "#98989F" : "#6C6C70");
        Divider.Color = Color.Parse(dark ? "#3A3A3C" : "#D1D1D6");
    }

    /// <summary>
    /// Opens the embedded asset anew on each call, so every caller gets its own bitmap.
    /// </summary>
    public static Bitmap AppIcon() => new(Avalonia.Platform.AssetLoader.Open(
        new Uri("avares://RemoteConnect/Assets/AppIcon.png")));

    public static WindowIcon WindowIcon() => new(Avalonia.Platform.AssetLoader.Open(
        new Uri("avares://RemoteConnect/Assets/AppIcon.ico")));

    /// <summary>A window sized to its own content, fixed, centred: nothing to do with the maximise box.</summary>
    public static Window Window(string title, double width)
    {
        // Width is fixed and only the height follows the content; direction is read once here, so
        // an open window keeps it if the language changes.
        var window = new Window
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = Background,
            Icon = WindowIcon(),
            // The parent chain is not guaranteed left-to-right: keep mirroring decided at the window.
            FlowDirection = Strings.Hebrew ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };
        return window;
    }

    public static TextBlock Text(string text, double size = 13, FontWeight weight = FontWeight.Normal,
        IBrush? color = null)
    {
        // A null colour means Primary, the theme-following brush, so the text recolours with
        // ApplyTheme; wrapping is on by default.
        return new TextBlock { Text = text, FontSize = size, FontWeight = weight,
                               Foreground = color ?? Primary, TextWrapping = TextWrapping.Wrap };
    }

    public static Border Card(params Control[] children)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.AddRange(children);
        return new Border
        {
            Background = CardBackground, CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16), Child = panel
        };
    }

    public static Button Button(string text, Action onClick, bool primary = false, bool destructive = false)
    {
        var button = new Button
        {
            Content = text, HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(16, 7), CornerRadius = new CornerRadius(8), MinWidth = 88
        };
        // Primary is checked first, so a button marked both primary and destructive gets the
        // accent fill and no red text.
        if (primary)
        {
            button.Background = Accent;
            button.Foreground = Brushes.White;
        }
        else if (destructive)
        {
            button.Foreground = Red;
        }
        button.Click += (_, _) => onClick();
        return button;
    }

    public static StackPanel Row(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>
    /// Loads a fresh bitmap through AppIcon on every call.
    /// </summary>
    public static Image Icon(double size) =>
        new() { Source = AppIcon(), Width = size, Height = size };

    /// <summary>A password box with the native reveal toggle (the eye)</summary>
    public static TextBox PasswordBox(string watermark) => new()
    {
        PasswordChar = '•',
        Watermark = watermark,
        CornerRadius = new CornerRadius(8),
        // A password reads left to right, so the box is pinned whatever the window's direction.
        FlowDirection = FlowDirection.LeftToRight
    };

    /// <summary>"123 456 789" from "123456789"; anything else shown as it is.</summary>
    public static string FormatId(string id) =>
        id.Length == 9 ? $"{id[..3]} {id[3..6]} {id[6..]}" : id;

    /// <summary>A one-field dialog always made of the same parts: a sentence over a field over two buttons.</summary>
    public static async Task<string?> Prompt(Window owner, string message, string initial, bool secret = false)
    {
        // Built by Window, so the dialog shares the app's background and text direction.
        var dialog = Window(Strings.AppName, 380);
        // Stays null unless Save runs, so Cancel or closing the window any other way returns null,
        // while Save returns whatever the box holds.
        string? result = null;
        var box = new TextBox { Text = initial, CornerRadius = new CornerRadius(8),
                                MaxLength = secret ? 256 : 40 };
        if (secret) box.PasswordChar = '•';
        void Save() { result = box.Text; dialog.Close(); }
        box.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) Save(); };
        var buttons = Row(8, Button(Strings.Cancel, dialog.Close), Button(Strings.Save, Save, primary: true));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 14,
            Children = { Text(message, 14), box, buttons }
        };
        // Focus and select-all wait for Opened, so typing at once replaces the initial text.
        dialog.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        // Modal over owner; the method continues only after the dialog closes.
        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>Yes/no, placed like a real desktop: Cancel on the leading side, the action on the trailing side.</summary>
    public static async Task<bool> Confirm(Window owner, string message, string action)
    {
        var dialog = Window(Strings.AppName, 380);
        // Only the action button sets this, so Cancel or closing the window any other way returns
        // false.
        var confirmed = false;
        var buttons = Row(8, Button(Strings.Cancel, dialog.Close),
                         Button(action, () => { confirmed = true; dialog.Close(); }, destructive: true));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 18,
            Children = { Text(message, 14), buttons }
        };
        await dialog.ShowDialog(owner);
        return confirmed;
    }
}
