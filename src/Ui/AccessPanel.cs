/*
 * Shows whether Windows' detailed boot log can be read and lets the user request access to it.
 * Refresh sets the heading, the explanation and the button's visibility from a recorder status. A
 * click runs the access request off the UI thread, then reports the outcome in a note below the
 * button. On Granted the panel also asks the app to rescan.
 */
using System.Windows;
using System.Windows.Controls;
using Daybreak.Core;

namespace Daybreak.Ui;

/// <summary>
/// Shows whether Windows' detailed boot measurements can be read, and offers to open that log to
/// this account through a single administrator prompt.
/// </summary>
public sealed class AccessPanel : StackPanel
{
    private readonly TextBlock _head, _text, _note;
    private readonly Button _enable;
    private bool _busy;

    public AccessPanel()
    {
        _head = Kit.T("", 15);
        _text = Kit.T("", 13, Kit.Dim, wrap: true);
        _note = Kit.T("", 12.5, Kit.Good, wrap: true);
        _enable = new Button { Content = "Enable detailed boot data", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };

        Children.Add(_head);
        _text.Margin = new Thickness(0, 6, 0, 0);
        Children.Add(_text);
        Children.Add(_enable);
        _note.Margin = new Thickness(0, 8, 0, 0);
        // The note stays hidden until Say first fills it, so a fresh panel shows no stale message.
        _note.Visibility = Visibility.Collapsed;
        Children.Add(_note);

        _enable.Click += async (_, _) => await Enable();
    }

    private async Task Enable()
    {
        // Drops clicks while a request is pending. The flag is cleared before the outcome is
        // shown, so a click after a refusal or failure starts a new request.
        if (_busy) return;
        _busy = true;
        Say("Waiting for Windows' administrator prompt…", Kit.Dim);
        // Task.Run keeps the window responsive while the prompt is open. The await resumes on the
        // UI thread, so Say can update the controls.
        var outcome = await Task.Run(BootLogAccess.Request);
        _busy = false;

        switch (outcome)
        {
            case BootLogAccess.Outcome.Granted:
                Say("Done. Reading Windows' boot measurements now.", Kit.Good);
                App.Rescan();
                break;
            case BootLogAccess.Outcome.Cancelled:
                Say("The administrator prompt was declined, so nothing was changed.", Kit.Watch);
                break;
            // Any outcome other than Granted or Cancelled lands here.
            default:
                Say("That did not work; the log is still closed to this account. The details are in Daybreak's log file.", Kit.Bad);
                break;
        }
    }

    private void Say(string text, System.Windows.Media.Brush color)
    {
        _note.Text = text;
        _note.Foreground = color;
        _note.Visibility = Visibility.Visible;
    }

    public void Refresh(RecorderStatus st)
    {
        var on = st.DiagPerf;
        _head.Text = on ? "Detailed boot data is on" : "Detailed boot data is off";
        _head.Foreground = on ? Kit.Good : Kit.Fg;
        _text.Text = on ? "Daybreak can read Windows' own boot, shutdown and standby measurements, including what Windows blames for a slowdown."
            : "Windows times every start, shutdown and wake itself and names the app, driver or service that slowed it down, but keeps that log for administrators. Until it is opened, Daybreak works from the System log and its own timing at sign-in. The button asks Windows for administrator approval once, and only adds permission for this account to read that one log.";
        // The button shows only when access is off and the status reports Imported. In every other
        // case it is collapsed.
        _enable.Visibility = on || !st.Imported ? Visibility.Collapsed : Visibility.Visible;
    }
}
