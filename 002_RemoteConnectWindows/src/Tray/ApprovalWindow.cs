/*
 * Shows a topmost prompt asking whether a connecting device may take control, and reports the
 * choice once through answer as (approve, always). Accept, Decline, the countdown reaching zero
 * and closing the window all funnel through the _answered flag, so only the first of them calls
 * answer. Dismiss closes the prompt without calling answer at all. Construct the window, then call
 * Show to display it and start the one-second countdown.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using RemoteConnect.Windows.Interop;
using RemoteConnect.Windows.Ipc;
using RemoteConnect.Windows.Ui;

namespace RemoteConnect.Windows.Tray;

/// <summary>The approve/deny window.</summary>
internal sealed class ApprovalWindow
{
    private readonly Avalonia.Controls.Window _window;
    private readonly CheckBox _always;
    /// <summary>
    /// An absolute UTC deadline, so a delayed or skipped timer tick cannot stretch the total
    /// waiting time.
    /// </summary>
    private readonly DateTime _deadline;
    private readonly TextBlock _countdown;
    private readonly DispatcherTimer _timer;
    private bool _answered;

    public string Token { get; }

    public ApprovalWindow(TrayApprovalRequest request, Action<bool, bool> answer)
    {
        Token = request.Token;
        _window = Kit.Window(Strings.AppName, 420);
        _window.Topmost = true;
        // Speak up: a person who isn't looking at the taskbar would otherwise never see it.
        _window.ShowActivated = true;

        _always = new CheckBox { Content = Strings.AlwaysAllow };
        _countdown = Kit.Text(Strings.AutoDecline(request.TimeoutSeconds), 11, Avalonia.Media.FontWeight.Normal, Kit.Secondary);
        _deadline = DateTime.UtcNow.AddSeconds(request.TimeoutSeconds);

        // Sets _answered before Close, so the Closing handler sees the prompt as answered and does
        // not send a second refusal.
        void Done(bool approve)
        {
            if (_answered) return;
            _answered = true;
            // The "always" flag is only passed as true when approving; declining with the box
            // ticked still reports false.
            answer(approve, approve && _always.IsChecked == true);
            Close();
        }

        var buttons = Kit.Row(8,
            Kit.Button(Strings.Decline, () => Done(false), primary: false),
            Kit.Button(Strings.Accept, () => Done(true), primary: true));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;

        _window.Content = new StackPanel
        {
            Margin = new(22),
            Spacing = 16,
            Children =
            {
                Kit.Row(14,
                    Kit.Icon(52),
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 4,
                        Width = 300,
                        Children =
                        {
                            Kit.Text(Strings.ApprovalTitle(request.PeerName), 16, Avalonia.Media.FontWeight.SemiBold),
                            Kit.Text(Strings.ApprovalBody, 12, Avalonia.Media.FontWeight.Normal, Kit.Secondary),
                        },
                    }),
                _always,
                new DockPanel
                {
                    Children =
                    {
                        buttons,
                        _countdown,
                    },
                },
            },
        };
        // Docking the buttons to the right lets the countdown text fill the remaining space on the
        // left.
        DockPanel.SetDock(buttons, Dock.Right);
        _countdown.VerticalAlignment = VerticalAlignment.Center;

        _window.Closing += (_, _) =>
        {
            // Closing without answering is the same as refusing — the service is told, otherwise
            // it would wait out the full timeout for nobody. The countdown ends with the window.
            _timer.Stop();
            if (!_answered) { _answered = true; answer(false, false); }
        };
        _timer = new(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (_, _) =>
        {
            // Rounds up so the display never shows 0 early: 14.2 seconds left shows 15, and 0.3
            // seconds shows 1. At zero or below the prompt declines itself.
            var left = (int)Math.Ceiling((_deadline - DateTime.UtcNow).TotalSeconds);
            if (left <= 0) { Done(false); return; }
            _countdown.Text = Strings.AutoDecline(left);
        });
    }

    public void Show()
    {
        _window.Show();
        _window.Activate();
        _timer.Start();
        // The beep is best-effort: any exception is swallowed so a failed sound never stops the
        // prompt.
        try { Native.MessageBeep(0x40); } catch { }
    }

    public void Dismiss()
    {
        // Marking the prompt answered first keeps the Closing handler from reporting a refusal on
        // the caller's behalf.
        _answered = true;
        Close();
    }

    private void Close()
    {
        _timer.Stop();
        _window.Close();
    }
}
