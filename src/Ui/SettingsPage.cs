/*
 * This is the settings page: alert switches and thresholds, theme, start at sign-in, a re-read of
 * the event logs, and a summary of the stored history. Shown copies the stored settings into the
 * controls. Save checks the two number boxes and writes only the alert fields. A theme pick is
 * saved as soon as it is made, and the autostart checkbox writes the registry on each click.
 * Update refreshes the access panel on every call but rebuilds the summary table only when the
 * data revision changes. Autostart is a value named Daybreak under the current user's Run key.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Daybreak.Core;

namespace Daybreak.Ui;

/// <summary>
/// What gets watched, and what the import read.
/// </summary>
public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// This key sits under HKEY_CURRENT_USER, so autostart is set for the signed-in user only.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public override string Title => "Settings";

    static CheckBox Check(string text) => new()
    {
        Content = text, Foreground = Kit.Fg, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center
    };

    static TextBox Box() => new() { Width = 56 };

    static FrameworkElement Line(params object[] parts)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        foreach (object part in parts)
        {
            // A part that is not an element must be a string and becomes a text block; any other
            // type makes the cast throw.
            FrameworkElement element = part as FrameworkElement ?? Kit.T((string)part);
            element.VerticalAlignment = VerticalAlignment.Center;
            element.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(element);
        }
        return row;
    }

    readonly CheckBox _slowOn = Check("Tell me when a start takes longer than the 30-day average by");
    readonly CheckBox _unexpectedOn = Check("Tell me when the PC was shut down unexpectedly last time");
    readonly CheckBox _restartOn = Check("Remind me when the PC has not been fully restarted for");
    readonly CheckBox _autostart = Check("Start Daybreak in the notification area when I sign in");
    readonly TextBox _slow = Box();
    readonly TextBox _restart = Box();
    readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good);
    readonly TextBlock _importNote = Kit.T("", 12.5, Kit.Dim);
    readonly AccessPanel _access = new();
    readonly Table _about = new(("", 1, false), ("", 3, false));
    /// <summary>
    /// Starting at -1 makes the first Update build the summary table, unless a real revision is
    /// itself -1.
    /// </summary>
    int _rev = -1;

    public SettingsPage()
    {
        Button save = new() { Content = "Save", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 96 };
        save.Click += (_, _) => Save();
        Button rescan = new() { Content = "Read the event logs again", HorizontalAlignment = HorizontalAlignment.Left };
        // The note only says the read has started; App.Rescan decides what is actually read.
        rescan.Click += (_, _) => { App.Rescan(); _importNote.Text = "Reading now. Nothing already recorded is removed."; };
        // Autostart takes effect on the click itself, apart from Save, so leaving the page unsaved
        // does not undo it.
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);
        _saved.VerticalAlignment = VerticalAlignment.Center;

        _themes = Kit.Pills(new[] { ("Match Windows", 0), ("Light", 1), ("Dark", 2) }, 0, PickTheme);

        Content = Kit.Stack(14,
            Kit.Titled("Alerts", Kit.Stack(0,
                Line(_slowOn, _slow, "%"),
                Line(_unexpectedOn),
                Line(_restartOn, _restart, "days"),
                Kit.T("Each alert is a Windows notification and can be switched off by itself. A slow start is judged against the same kind of start: a cold boot against cold boots, a fast startup against fast startups.", 12, Kit.Faint))),
            Kit.Row(14, new[] { 0.3, 2.0 }, save, _saved),
            Kit.Titled("Where the figures come from", Kit.Stack(14, _access, Kit.Stack(8, rescan, _importNote))),
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Start-up", Kit.Stack(8,
                _autostart,
                Kit.T("Daybreak times sign-in to a settled desktop itself, and can only do that if it opens when you sign in. Starts, shutdowns and wakes are read from Windows' event logs either way.", 12, Kit.Faint))),
            Kit.Titled("About this installation", _about));
    }

    static readonly string[] ThemeNames = { "system", "light", "dark" };
    readonly StackPanel _themes;

    void PickTheme(int choice)
    {
        // Shown checks a theme pill while filling the controls, and this guard stops that from
        // being saved as a choice.
        if (!_loaded) return;
        Settings settings = App.Data.LoadSettings();
        // The pill index maps onto ThemeNames in the same order: 0 is "system", 1 is "light" and 2
        // is "dark".
        settings.Theme = ThemeNames[choice];
        App.Data.SaveSettings(settings);
        Kit.ApplyTheme(settings.Theme);
    }

    bool _loaded;

    public override void Shown()
    {
        // The flag stays false until every control is filled, so PickTheme and Save do nothing in
        // between. A stored theme name that is not in ThemeNames gives an IndexOf of -1, which
        // Math.Max turns into 0, the "Match Windows" pill.
        _loaded = false;
        Settings s = App.Data.LoadSettings();
        _slowOn.IsChecked = s.SlowOn;
        _slow.Text = s.SlowPct.ToString();
        _unexpectedOn.IsChecked = s.UnexpectedOn;
        _restartOn.IsChecked = s.RestartOn;
        _restart.Text = s.RestartDays.ToString();
        ((RadioButton)_themes.Children[Math.Max(0, Array.IndexOf(ThemeNames, s.Theme))]).IsChecked = true;
        // Autostart is read from the registry, not from Settings, so the checkbox shows whatever
        // the Run key holds now.
        _autostart.IsChecked = AutostartOn();
        _saved.Text = "";
        _importNote.Text = "Daybreak reads them by itself when it opens, after the PC wakes and every half hour.";
        _loaded = true;
        // Resetting the revision makes the next Update rebuild the summary table each time the
        // page is shown.
        _rev = -1;
    }

    void Save()
    {
        if (!_loaded) return;
        (TextBox box, int floor, int top)[] fields =
        {
            (_slow, 10, 500), (_restart, 1, 365)
        };
        // The boxes are checked in order, and the first bad one stops Save with nothing written.
        // For example, "5" in the slow box fails the floor of 10, and "abc" fails the parse.
        int[] values = new int[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            if (!int.TryParse(fields[i].box.Text.Trim(), out values[i]) || values[i] < fields[i].floor || values[i] > fields[i].top)
            {
                _saved.Foreground = Kit.Bad;
                _saved.Text = $"\"{fields[i].box.Text}\" is not valid. Enter a whole number from {fields[i].floor} to {fields[i].top}.";
                fields[i].box.Focus();
                return;
            }
        }
        // Settings are loaded again rather than kept from Shown, so fields this form does not
        // edit, such as the theme saved by PickTheme, are written back as stored.
        Settings s = App.Data.LoadSettings();
        s.SlowOn = _slowOn.IsChecked == true;
        s.SlowPct = values[0];
        s.UnexpectedOn = _unexpectedOn.IsChecked == true;
        s.RestartOn = _restartOn.IsChecked == true;
        s.RestartDays = values[1];
        App.Data.SaveSettings(s);
        _saved.Foreground = Kit.Good;
        _saved.Text = "Saved.";
    }

    public override void Update(LiveData d)
    {
        // Gives " since" and the date of the first record in the list. A null timestamp, as from
        // an empty list, gives an empty string.
        static string Since(long? first) => first is { } t ? $" since {Fmt.Local(t):d MMM yyyy}" : "";
        _access.Refresh(d.Status);
        // The access panel follows the live status on every call, but the table below counts the
        // whole history, so it is rebuilt only when the revision moves on.
        if (d.Rev == _rev) return;
        _rev = d.Rev;
        Hist h = Hist.Get(App.Data);
        // Column 0 holds the labels and is drawn dim, and the values are drawn in the normal
        // colour. The last text shows when there are no rows.
        _about.SetRows([
            new[] { "Version", Licensing.Version },
            new[] { "Licence", Licensing.ShortLabel(Licensing.Status) },
            new[] { "Starts on record", $"{h.Starts.Count:N0}{Since(h.Starts.FirstOrDefault()?.Ts)}: {h.Starts.Count(s => s.Kind == StartKind.Cold)} cold boots, {h.Starts.Count(s => s.Kind == StartKind.Fast)} fast startups, {h.Starts.Count(s => s.Kind == StartKind.Hibernate)} resumes from hibernation" },
            new[] { "Shutdowns on record", $"{h.Stops.Count:N0}{Since(h.Stops.FirstOrDefault()?.Ts)}, {h.Stops.Count(s => StopKind.IsCrash(s.Kind))} of them unexpected" },
            new[] { "Sleeps on record", $"{h.Sleeps.Count:N0}{Since(h.Sleeps.FirstOrDefault()?.SleepTs)}" },
            new[] { "Changes on record", $"{h.Changes.Count:N0} Windows updates, driver changes and program installs" },
            new[] { "With Windows' boot diagnostics", d.Status.DiagPerf ? $"{h.Starts.Count(s => s.WinTotal != null)} starts, {h.Stops.Count(s => s.WinTotal != null)} shutdowns, {h.Sleeps.Count(s => s.WinResume != null)} wakes" : "None: " + d.Status.DiagPerfNote },
            new[] { "Timed by Daybreak", $"{h.Starts.Count(s => s.OwnSettled != null)} starts in full, {h.Starts.Count(s => s.OwnDesktop != null && s.OwnSettled == null)} in part" },
            new[] { "Event logs last read", d.Status.LastImport > 0 ? Fmt.WhenSec(d.Status.LastImport) : "Not yet" },
            new[] { "Kept for", "Ever. Nothing is deleted, so the history outlives Windows' own logs." },
            new[] { "Data file", Paths.DbFile },
            new[] { "Data size", Fmt.Size(Db.FileSize()) }], (_, c) => c == 0 ? Kit.Dim : Kit.Fg, "Nothing to show yet.");
    }

    public static bool AutostartOn()
    {
        using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKey);
        // Any value under that name counts as on, whatever command it holds.
        return run?.GetValue("Daybreak") != null;
    }

    public static void SetAutostart(bool on)
    {
        try
        {
            using RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)!;
            // The path is quoted so a folder with spaces still runs, and --tray is added to the
            // command. DeleteValue with false does not throw when the value is already missing.
            if (on) run.SetValue("Daybreak", $"\"{Environment.ProcessPath}\" --tray");
            else run.DeleteValue("Daybreak", false);
        }
        catch (Exception e) { Log.Write("Autostart: " + e.Message); }
    }

    /// <summary>
    /// The first time an installed copy starts, it is set to start at sign-in. A marker records
    /// that this has been done, so turning it off later is not undone at the next start.
    /// </summary>
    public static void AutostartFirstRun()
    {
        try
        {
            // Only a copy with the uninstaller beside it counts as installed.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe")))
                return; // a portable copy, not an installed copy
            using RegistryKey? marker = Registry.CurrentUser.CreateSubKey(@"Software\Daybreak");
            // Once the marker exists, this step is skipped for good, so a user who turned
            // autostart off keeps it off.
            if (marker!.GetValue("AutostartSet") != null) return;
            // The marker is written before the Run value is set. If setting autostart then fails,
            // it is logged and not tried again.
            marker.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { }
    }
}
