/*
 * Shows the current licence state and lets the user enter a key, re-check or deactivate the
 * licence, open the store and manage links, and check for and install updates. Render reads
 * Licensing.Status each time it runs and is hooked to Licensing.Changed, so the page follows
 * status changes made elsewhere. Every button action runs through Busy, which drops a click while
 * another action is still running and turns an unexpected exception into a red note. A found
 * update is kept in Licensing.PendingUpdate, and Shown uses it to bring back the install button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Daybreak.Core;
using Mint.Client;

namespace Daybreak.Ui;

/// <summary>The licence: shows where it stands and takes and drops a key.</summary>
public sealed class LicencePage : PageBase
{
    public override string Title => "Licence";

    /// <summary>
    /// The top card holds the state label, an explanation and a detail line that is hidden when it
    /// has nothing to say.
    /// </summary>
    readonly TextBlock _state = Kit.T("", 24, bold: true);
    readonly TextBlock _message = Kit.T("", 13.5, wrap: true);
    readonly TextBlock _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
    /// <summary>
    /// Holds the outcome of the last action; Shown clears it, and it stays collapsed while empty.
    /// </summary>
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly TextBox _key = new() { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
    /// <summary>
    /// Render shows exactly one of these two panels: the key entry when there is no licence object,
    /// the owner buttons when there is one.
    /// </summary>
    readonly StackPanel _keyPanel;
    readonly StackPanel _ownerPanel;

    readonly Button _activate = Btn("Activate");
    readonly Button _buy = Btn("Buy a licence");
    readonly Button _check = Btn("Check licence now");
    readonly Button _deactivate = Btn("Deactivate this PC");
    readonly Button _manage = Btn("Manage licence online");
    /// <summary>
    /// One flag for all actions, licence and update alike, so a download cannot start while an
    /// activation is still running; Busy always resets it in finally.
    /// </summary>
    bool _busy;

    readonly TextBlock _updateText = Kit.T("", 13, wrap: true);
    readonly Button _updateCheck = Btn("Check for updates");
    readonly Button _install = Btn("Download and install");

    /// <summary>
    /// The right margin of 10 spaces out the buttons placed side by side by Line.
    /// </summary>
    static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    /// <summary>
    /// Builds a horizontal row and centres each FrameworkElement vertically, so the key box and the
    /// buttons line up; other elements are added unchanged.
    /// </summary>
    static StackPanel Line(params UIElement[] kids)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var kid in kids)
        {
            if (kid is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(kid);
        }
        return row;
    }

    public LicencePage()
    {
        _key.Margin = new Thickness(0, 0, 10, 0);
        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));
        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));
        _activate.Click += async (_, _) => await Activate();
        // Pressing Return in the key box does the same as the Activate button, and Busy drops the
        // call if one is already running.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Return) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        // What the licence covers.
        var what = new Table(("", 1.0, false));
        // A single untitled column with one fixed colour; the empty text never appears because
        // four rows are always given.
        what.SetRows(new List<string[]>
        {
            new[] { "Daybreak keeps running after the 14-day trial: recording, charts, history, change markers, alerts and export" },
            new[] { "One PC, one payment, no subscription" },
            new[] { "Every version released in the following 12 months; the version you have keeps working after that" },
            new[] { "The history recorded during the trial, carried straight on" }
        }, (_, _) => Kit.Fg, empty: "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail)),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
            Kit.Titled("What a licence includes", Kit.Stack(12,
                what,
                Kit.T("Daybreak is free to try for 14 days with every feature. After that it needs a licence: without one it stops recording and shows only this page. What it has already recorded stays on this PC and is there again once a key is entered.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12,
                _updateText,
                Line(_updateCheck, _install))));

        _updateText.Text = $"You have version {Licensing.Version}.";
        // The install button stays hidden until ShowPendingUpdate finds a pending update.
        _install.Visibility = Visibility.Collapsed;

        Licensing.Changed += Render;
        Render();
    }

    /// <summary>
    /// Clearing the note first means Render collapses it, so a message from an earlier visit does
    /// not show again.
    /// </summary>
    public override void Shown()
    {
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    void Render()
    {
        var status = Licensing.Status;
        _state.Text = Licensing.ShortLabel(status);
        // Green only when fully licensed, the accent colour for any other state that can still
        // run, such as the trial, and the warning colour when it cannot run.
        _state.Foreground = status.State == LicenceState.Licensed ? Kit.Good
            : status.CanRun ? Kit.Accent
            : Kit.Watch;

        // Any state other than these three shows the status message with a sentence added saying
        // recording has stopped.
        _message.Text = status.State switch
        {
            LicenceState.Licensed => status.Message,
            LicenceState.Trial => "Everything works during the trial. When it ends, Daybreak stops until a licence key is entered.",
            LicenceState.TrialExpired => "The trial has ended, so Daybreak has stopped: it is not recording starts and shutdowns or sending alerts. Enter a licence key to start it again. Everything recorded so far is kept.",
            _ => status.Message + " Daybreak has stopped until this is sorted out; everything recorded so far is kept."
        };

        var extra = new List<string>();
        if (status.Licence is { } l)
        {
            extra.Add($"Covers versions released until {l.UpdatesUntil:d MMM yyyy}.");
            // The offline deadline is converted to local time before formatting; UpdatesUntil is
            // formatted as it is stored.
            extra.Add(l.OfflineUntil is { } o
                ? $"Works without reaching the licence server until {o.ToLocalTime():d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (status.LicenceFileRejected)
            extra.Add("A licence file on this PC was not genuine and was ignored.");
        // The parts are joined with single spaces, and the line is collapsed when nothing was
        // added.
        _detail.Text = string.Join(" ", extra);
        _detail.Visibility = extra.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The panels depend on whether a licence object exists, not on State being Licensed.
        var licensed = status.Licence is not null;
        _keyPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// An empty text hides the note; problem picks the error colour, otherwise the success colour.
    /// </summary>
    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    static void Open(string url)
    {
        // Shell execute hands the address to the default handler, such as the browser; the process
        // object is disposed at once and any failure is only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Log.Write("Open link: " + ex.Message); }
    }

    /// <summary>
    /// A call made while another action runs returns at once with no message; any exception is
    /// logged in full and its message shown in the note.
    /// </summary>
    async Task Busy(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception ex) { Log.Write("Licence action: " + ex); Say("Something went wrong: " + ex.Message, true); }
        finally { _busy = false; }
    }

    Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        // The key is trimmed first, so a key with surrounding spaces still works and a blank box
        // stops here.
        if (key == "") { Say("Enter your licence key first.", true); return; }
        Say("");
        // The earlier note is cleared before the server call so it does not linger while waiting.
        var result = await Licensing.Client.ActivateAsync(key);
        if (result.Success) _key.Clear();
        // The status from the result is applied even when activation fails, so the page reflects
        // what the server reported.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
    });

    Task Check() => Busy(async () =>
    {
        // force asks for a check now; the status is applied before the outcome is reported, and
        // any outcome outside the three handled leaves the note as it was.
        var result = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(result.Status);
        switch (result.Outcome)
        {
            case CheckOutcome.Confirmed:
                Say("Confirmed with the licence server just now.");
                break;
            case CheckOutcome.Unreachable:
                Say("The licence server could not be reached, so nothing changed.", true);
                break;
            case CheckOutcome.Revoked:
                Say(result.Status.Message, true);
                break;
        }
    });

    Task Deactivate() => Busy(async () =>
    {
        // The dialog is owned by the page's window, and Busy stays set while it is open, so other
        // actions are dropped until it closes.
        if (MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?",
                "Daybreak", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
            return;
        var done = await Licensing.Client.DeactivateAsync();
        // Reload runs before Status is read, and that status is then handed back to Set.
        Licensing.Reload(); Licensing.Set(Licensing.Status);
        Say(done ? "This PC is deactivated. The licence can now be used on another PC." : "The licence server could not be reached, so this PC is still activated.", !done);
    });

    void ShowPendingUpdate()
    {
        var update = Licensing.PendingUpdate;
        if (update is null) return;
        // Size is divided by 1,048,576 to get MB with one decimal, so 15,728,640 bytes reads 15.0
        // MB; TrimEnd drops the trailing line break when the notes are empty.
        _updateText.Text = $"Version {update.Version} is available ({update.Size / 1_048_576.0:0.0} MB). You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    Task CheckUpdate() => Busy(async () =>
    {
        // The old update is cleared first, so a failed check leaves nothing to install and the
        // button hidden.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var check = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = check.Update;
            if (check.Update is not null) { ShowPendingUpdate(); return; }

            // Reached only when no update is offered: either this version is the latest, or a
            // newer one exists outside the licence's update period.
            _updateText.Text = check.Entitled
                ? "You have the latest version (" + Licensing.Version + ")."
                : $"Version {check.LatestVersion} is out, but your licence's update period has ended. Renew at {check.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    /// <summary>
    /// Does nothing unless a check has stored a pending update; exceptions other than the three
    /// caught here fall through to Busy's handler.
    /// </summary>
    Task Install() => Busy(async () =>
    {
        var update = Licensing.PendingUpdate;
        if (update is null) return;
        try
        {
            // Progress is created on the UI thread, so each report updates the text there; a value
            // of 0.42 reads 42%.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            var installer = await Licensing.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";
            Licensing.Client.LaunchInstaller(installer, update);
            // The app quits after starting the installer.
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });
}
