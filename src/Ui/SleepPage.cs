/*
 * Shows this PC's sleep and wake history as summary tiles, a stacked bar per wake, a table of the
 * newest sleeps and a detail panel. Load reads the history through Hist.Get(App.Data), keeps the
 * sleeps inside the chosen period and refills every view. It runs when the page is shown, when a
 * period pill is picked, and from Update when the live revision differs from the one last loaded.
 * Clicking a bar or a table row calls ShowDetail, which rebuilds the detail border.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Daybreak.Core;

namespace Daybreak.Ui;

/// <summary>How long this PC takes to wake from sleep, one bar per wake: firmware, then drivers,
/// then the rest of Windows, and what it cost.</summary>
public sealed class SleepPage : PageBase
{
    private const int MaxRows = 300; // the page keeps this many newest; the CSV export keeps them all
    private readonly Stat _last, _avg, _worst, _count;
    private readonly BarChart _chart;
    private readonly Table _table;
    private readonly TextBlock _note, _more;
    private readonly Border _detail;
    private readonly StackPanel _pills, _body;
    /// <summary>
    /// Length of the period in days, where 0 means all history. Load and the CSV export both read
    /// it, so the export always matches the page.
    /// </summary>
    private int _days = 30;
    /// <summary>
    /// Starts at -1 so that the first Update whose revision differs from it reloads the page.
    /// </summary>
    private int _rev = -1;

    public SleepPage()
    {
        _last = new Stat("Last wake");
        _avg = new Stat("Average wake");
        _worst = new Stat("Slowest wake");
        _count = new Stat("Times asleep");
        _chart = new BarChart { Height = 220, Empty = "This PC has not slept in this period" };
        _chart.Parts = [("Firmware", Kit.Grey), ("Drivers", Kit.Blue), ("Rest of Windows", Kit.Accent)];
        _chart.Click = tag => { if (tag is SleepRow s) ShowDetail(s); };
        _table = new(("Went to sleep", 1.5, false), ("Woke", 1.1, false), ("Asleep for", 0.9, true), ("Going to sleep", 0.9, true), ("Waking", 0.8, true), ("Woken by", 1.6, false), ("Windows blamed", 1.6, false));
        _note = Kit.T("", 12.5, Kit.Good);
        _more = Kit.T("", 12.0, Kit.Faint);
        _detail = new Border { Visibility = Visibility.Collapsed };

        var export = new Button { Content = "Export to CSV" };
        // The period is worked out when the button is clicked, so a page left open still exports
        // up to the present; all history passes 0 as the start.
        export.Click += (_, _) => { var now = Fmt.Now; Kit.RunExport(_note, "daybreak-sleeps", "sleeps", file => Export.Sleeps(Hist.Get(App.Data), _days == 0 ? 0 : now - _days * Fmt.Day, now, file)); };
        _pills = Kit.Pills(Kit.Periods, _days, v => { _days = v; Load(); });

        _body = Kit.Stack(14,
            Kit.Tiles(_last, _avg, _worst, _count),
            Kit.Titled("Time to wake from sleep", _chart),
            _detail,
            Kit.Titled("Every sleep  ·  click one for the full detail",
                Kit.Stack(10, _table, _more, Kit.T("Sleep here means standby (S1 to S3). Hibernation and fast startup bring Windows back from disk, so they are listed under Startups. Modern Standby (S0) is not recorded.", 12, Kit.Faint, wrap: true))));
        Content = Kit.Stack(14, Kit.Bar(_pills, export, _note), _body);
    }

    public override string Title => "Sleep and wake";

    public override void Shown()
    {
        _note.Text = "";
        Load();
    }

    public override void Update(LiveData d)
    {
        if (d.Rev != _rev) Load();
    }

    /// <summary>What Windows got up with: the exact figure when it kept one, else the measured one.</summary>
    private static long? Wake(SleepRow s) => s.WinResume ?? s.TotalWake;

    private void Load()
    {
        _rev = Recorder.Revision;
        var h = Hist.Get(App.Data);
        var now = Fmt.Now;
        var from = _days == 0 ? 0L : now - _days * Fmt.Day;
        var slept = h.Sleeps.Where(s => s.SleepTs >= from).ToList();
        // For all history the filter keeps every row, and only then is the chart start moved to
        // one day before the first kept sleep. With no sleeps, the chart shows the last 30 days.
        if (_days == 0) from = slept.Count > 0 ? slept[0].SleepTs - Fmt.Day : now - 30 * Fmt.Day;
        var woke = slept.Where(s => Wake(s).HasValue).ToList();

        // The Last wake tile reads the full history, not the period, so it can show a wake that
        // lies outside the chosen range.
        var last = h.Sleeps.LastOrDefault();
        if (last != null) _last.Set(Fmt.Dur(Wake(last)), Fmt.When(last.WakeTs));
        else _last.Set("–", "none on record");
        _avg.Set(woke.Count > 0 ? Fmt.Dur(woke.Average(s => Wake(s)!.Value)) : "–", $"over {woke.Count} wake{(woke.Count == 1 ? "" : "s")}");
        // Only wakes with a figure reach this point, so MaxBy compares real durations and gives
        // null only when the list is empty.
        var worst = woke.MaxBy(Wake);
        if (worst != null) _worst.Set(Fmt.Dur(Wake(worst)), Fmt.When(worst.WakeTs));
        else _worst.Set("–");
        _count.Set(slept.Count.ToString(), slept.Count > 0 ? Fmt.Span(slept.Sum(s => s.WakeTs - s.SleepTs)) + " asleep in total" : "in this period");

        var bars = slept.Where(s => s.TotalWake != null).Select(s =>
        {
            // Drivers are capped at the Windows part so the remainder never goes below zero. For
            // example, DriverMs 1500 and WakeMs 1200 give drivers 1200 and a remainder of 0.
            var driver = Math.Min(s.DriverMs ?? 0, s.WakeMs!.Value);
            var tip = new List<string> { "Woke " + Fmt.When(s.WakeTs), "Took " + Fmt.Dur(s.TotalWake) + "  ·  from the System log", "Firmware " + Fmt.Dur(s.BiosMs) + ", drivers " + Fmt.Dur(s.DriverMs), "Woken by: " + s.WakeSource };
            if (s.WinResume != null) tip.Add("Windows' own figure: " + Fmt.Dur(s.WinResume));
            var blame = h.BlameText("sleep", s.SleepTs);
            if (!string.IsNullOrEmpty(blame)) tip.Add("Windows blamed: " + blame);
            // Segments are in seconds and stack in the order of the chart parts: firmware,
            // drivers, then the rest of Windows. Tag carries the row back to the click handler.
            return new Bar { T = s.WakeTs, Parts = [(s.BiosMs ?? 0) / 1000.0, driver / 1000.0, (s.WakeMs!.Value - driver) / 1000.0], Tip = tip.ToArray(), Tag = s };
        }).ToList();
        // The average line appears only when there are at least two wakes and a bar. It averages
        // the System log totals, whereas the Average tile prefers Windows' own figure, so the two
        // can differ.
        _chart.Set(bars, from, now, null, woke.Count > 1 && bars.Count > 0 ? slept.Where(s => s.TotalWake != null).Average(s => s.TotalWake!.Value / 1000.0) : null);

        // Newest first, capped at MaxRows. The list is kept so that a clicked row index maps back
        // to its sleep.
        var newest = slept.AsEnumerable().Reverse().Take(MaxRows).ToList();
        // The wake time drops its date when it falls on the same local day as the sleep. Column 4,
        // the wake duration, gets the foreground brush.
        _table.SetRows(newest.Select(s => new[] { Fmt.When(s.SleepTs), Fmt.Local(s.WakeTs).ToString(Fmt.Local(s.WakeTs).Date == Fmt.Local(s.SleepTs).Date ? "HH:mm" : "ddd d MMM, HH:mm"), Fmt.Span(s.WakeTs - s.SleepTs), Fmt.Dur(s.WinSuspend ?? s.SuspendMs), Fmt.Dur(Wake(s)), s.WakeSource ?? "", h.BlameText("sleep", s.SleepTs) }).ToList(), (_, c) => c == 4 ? Kit.Fg : null, "This PC has not slept in this period.", i => ShowDetail(newest[i]));
        _more.Text = slept.Count > MaxRows ? $"Showing the latest {MaxRows:N0} of {slept.Count:N0}. Export to CSV for all of them." : "";
        // The line is hidden when there is nothing to say, so no empty gap is left under the
        // table.
        _more.Visibility = _more.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    public override bool DemoDetail()
    {
        var s = Hist.Get(App.Data).Sleeps.LastOrDefault();
        if (s == null) return false;
        // Switches to all history so the last sleep is inside the shown range; with no sleep on
        // record it returns false and nothing changes.
        _days = 0;
        Load();
        ShowDetail(s);
        return true;
    }

    private void ShowDetail(SleepRow s)
    {
        var h = Hist.Get(App.Data);
        // The sleep state is shown as Target minus one, so Target 4 reads S3.
        List<string[]> rows =
        [
            ["Went to sleep", Fmt.WhenSec(s.SleepTs), ""],
            ["Woke", Fmt.WhenSec(s.WakeTs), "asleep for " + Fmt.Span(s.WakeTs - s.SleepTs)],
            ["Sleep state", "S" + (s.Target - 1), "System log"],
            ["Going to sleep", Fmt.Dur(s.SuspendMs), "System log"],
            ["Waking, in all", Fmt.Dur(s.TotalWake), "System log"],
            ["  of which firmware", Fmt.Dur(s.BiosMs), "System log"],
            ["  of which Windows", Fmt.Dur(s.WakeMs), "System log"],
            ["  of which drivers", Fmt.Dur(s.DriverMs), "System log"],
            ["Woken by", s.WakeSource ?? "", "System log"],
            ["Windows' own suspend time", Fmt.Dur(s.WinSuspend), "Windows boot diagnostics"],
            ["Windows' own resume time", Fmt.Dur(s.WinResume), "Windows boot diagnostics" + (s.WinDegraded ? "; flagged as slower than usual" : "")],
        ];
        var p = new List<UIElement> { Kit.Facts(rows, true) };
        // The blame and raw field sections are added only when Kit returns an element for them.
        if (Kit.BlameTable(h.Blame("sleep", s.SleepTs)) is { } b) p.Add(b);
        if (Kit.RawFields(s.WinFields) is { } r) p.Add(r);
        // The close action only collapses the border; the next ShowDetail replaces the child.
        _detail.Child = Kit.Detail("Sleep  ·  " + Fmt.WhenSec(s.SleepTs), () => _detail.Visibility = Visibility.Collapsed, [.. p]);
        _detail.Visibility = Visibility.Visible;
        // Called after the border is made visible, so the reveal acts on a shown element.
        Kit.Reveal(_detail);
    }
}
