/*
 * Shows recorded PC starts over a chosen period as per-kind bar charts, a per-kind summary, a
 * table of every start and a list of system changes. Choosing a period stores it in _days and
 * calls Load, which reads the history, keeps starts from the period's lower bound onward and
 * rebuilds the charts and tables. Update reruns Load only when the live revision differs from the
 * one recorded at the last Load. A chart bar or table row opens ShowDetail, which refills the
 * collapsed _detail border and reveals it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Daybreak.Core;

namespace Daybreak.Ui;

public sealed class StartupsPage : PageBase
{
    /// <summary>
    /// Caps the rows in the every-start table; starts beyond it are reachable only through the CSV
    /// export.
    /// </summary>
    private const int MaxRows = 300;

    /// <summary>
    /// Period length in days, 30 at first; 0 means all time.
    /// </summary>
    private int _days = 30;
    /// <summary>
    /// Revision recorded by the last Load, compared against the live revision in Update.
    /// </summary>
    private int _rev = -1;

    /// <summary>
    /// One entry per start kind, in Cold, Fast, Hibernate order, built in the constructor.
    /// </summary>
    private readonly (int Kind, TextBlock Heading, BarChart Chart, Border Panel)[] _charts;
    private readonly Table _summary = new(("", 1.4, false), ("Starts", 0.6, true), ("Timed", 0.6, true),
        ("Average", .8, true), ("Best", .8, true), ("Worst", .8, true), ("Measured", 2.0, false));
    private readonly Table _table = StartViews.NewTable();
    private readonly Table _changes = new(("When", 1, false), ("Kind", .8, false), ("What changed", 3.2, false));

    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);
    private readonly TextBlock _more = Kit.T("", 12, Kit.Faint);
    private readonly TextBlock _changesNote = Kit.T("", 12, Kit.Faint, false, true);
    /// <summary>
    /// Starts collapsed; ShowDetail fills and shows it, and its close action collapses it again.
    /// </summary>
    private readonly Border _detail = new() { Visibility = Visibility.Collapsed };
    private readonly StackPanel _pills;
    private readonly StackPanel _body;
    private readonly Border _changesCard;

    public override string Title => "Startups";

    public StartupsPage()
    {
        // Each kind of start gets a chart; a chart is hidden when its kind has no starts in the
        // period.
        _charts = new[] { StartKind.Cold, StartKind.Fast, StartKind.Hibernate }
            .Select(kind =>
            {
                var heading = Kit.Caption(StartKind.Plural(kind));
                var chart = new BarChart
                {
                    Height = 200,
                    Parts = StartViews.Parts,
                    Click = tag => { if (tag is StartRow s) ShowDetail(s); },
                };
                return (kind, heading, chart, panel: Kit.Titled(heading, chart));
            })
            .ToArray();

        var export = new Button { Content = "Export to CSV" };
        export.Click += (_, _) =>
        {
            // The period is computed at click time, so the export follows the currently selected
            // _days.
            var (from, to) = Period();
            Kit.RunExport(_note, "daybreak-starts", "starts", f => Export.Starts(Hist.Get(App.Data), from, to, f));
        };

        // Picking a period stores it and reloads at once.
        _pills = Kit.Pills(Kit.Periods, _days, v => { _days = v; Load(); });

        _changesCard = Kit.Titled("What changed on this PC  ·  Windows updates, drivers and newly installed programs",
            Kit.Stack(10, _changes, _changesNote));

        var chartsStack = new StackPanel();
        foreach (var (_, _, _, panel) in _charts)
        {
            panel.Margin = new Thickness(0, 0, 0, 14);
            chartsStack.Children.Add(panel);
        }

        _body = Kit.Stack(14,
            Kit.Stack(0, chartsStack, Kit.Titled("By type of start  ·  never averaged together", _summary)),
            _detail,
            Kit.Titled("Every start  ·  click one for the full detail", Kit.Stack(10, _table, _more)),
            _changesCard
        );

        Content = Kit.Stack(14, Kit.Bar(_pills, export, _note), _body);
    }

    /// <summary>
    /// The upper bound is now; with _days at 30 the lower bound is now minus 30 times Fmt.Day.
    /// </summary>
    private (long From, long To) Period()
    {
        var to = Fmt.Now;
        // A period of 0 days means all time, so the lower bound is 0.
        return (_days == 0 ? 0 : to - _days * Fmt.Day, to);
    }

    public override void Shown()
    {
        // Clears any message left by an earlier export.
        _note.Text = "";
        Load();
    }

    public override void Update(LiveData d)
    {
        if (d.Rev != _rev) Load();
    }

    private void Load()
    {
        // The revision is recorded before reading, so Update compares against the data this load
        // used.
        _rev = Recorder.Revision;
        var h = Hist.Get(App.Data);
        var (from, now) = Period();
        var starts = h.Starts.Where(s => s.Ts >= from).ToList();
        // For all time, the chart axis starts one day before starts[0], or 30 days back when there
        // are none, rather than at 0.
        if (_days == 0) from = starts.Count > 0 ? starts[0].Ts - Fmt.Day : now - 30 * Fmt.Day;

        // Change markers between from and now are drawn on every chart.
        var marks = StartViews.Marks(h.Changes, from, now);

        // One chart per kind, each timed on the basis picked for that kind.
        var summary = new List<string[]>();
        foreach (var (kind, heading, chart, panel) in _charts)
        {
            var list = starts.Where(s => s.Kind == kind).ToList();
            panel.Visibility = list.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (list.Count == 0) continue;

            // Each kind gets its own basis; starts with no value on that basis count as starts but
            // are left out of timed.
            var basis = Boot.PickBasis(list);
            var timed = list.Select(s => Boot.Value(s, basis)).Where(v => v.HasValue).Select(v => (double)v!.Value).ToList();
            heading.Text = $"{StartKind.Plural(kind)}  ·  {list.Count} in this period".ToUpperInvariant();

            // The reference average of Boot.Best, divided by 1000, is passed only when more than
            // one start is timed; otherwise the chart gets null.
            chart.Set(StartViews.Bars(list, h), from, now, marks,
                timed.Count > 1 ? list.Select(s => Boot.Best(s)).Where(v => v.HasValue).Average(v => v!.Value / 1000d) : null);
            summary.Add([
                StartKind.Plural(kind),
                list.Count.ToString(),
                timed.Count.ToString(),
                timed.Count > 0 ? Fmt.Dur(timed.Average()) : "–",
                timed.Count > 0 ? Fmt.Dur(timed.Min()) : "–",
                timed.Count > 0 ? Fmt.Dur(timed.Max()) : "–",
                timed.Count > 0 ? "From " + Boot.BasisText(basis) : "Windows logged no timing for these",
            ]);
        }
        // Column 0 is drawn in Kit.Fg and the figures in Kit.Dim.
        _summary.SetRows(summary, (_, c) => c == 0 ? Kit.Fg : Kit.Dim, "No starts in this period.");

        // Reverses the list and takes MaxRows, so with 450 starts the table shows the last 300
        // entries of the list.
        var shown = starts.AsEnumerable().Reverse().Take(MaxRows).ToList();
        StartViews.Fill(_table, shown, h, "No starts in this period.", ShowDetail);
        _more.Text = starts.Count > MaxRows ? $"Showing the latest {MaxRows} of {starts.Count:N0}. Export to CSV for all of them." : "";
        // The note is hidden whenever nothing was cut off.
        _more.Visibility = _more.Text == "" ? Visibility.Collapsed : Visibility.Visible;

        // The colour lambda indexes changes[r], which matches because the rows are the first 150
        // of this same list in the same order.
        var changes = h.Changes.Where(c => c.Ts >= from && c.Ts <= now).Reverse().ToList();
        _changes.SetRows(changes.Take(150).Select(c => new[] { Fmt.Local(c.Ts).ToString("ddd d MMM yyyy"), ChangeKind.Name(c.Kind), c.Title }).ToList(),
            (r, c) => c switch { 2 => Kit.Fg, 1 => Kit.ChangeColor(changes[r].Kind), _ => Kit.Dim },
            "Nothing was installed or updated in this period, as far as the logs and the installed-programs list show.");
        _changesNote.Text = (changes.Count > 150 ? $"Showing the latest 150 of {changes.Count:N0}. " : "")
            + "Each one is a marker on the charts above, so a jump in start time can be matched to what changed just before it. "
            + "Antivirus definition updates are left out.";
    }

    /// <summary>
    /// Opens the detail for the last recorded start; returns false when there are none.
    /// </summary>
    public override bool DemoDetail()
    {
        var last = Hist.Get(App.Data).Starts.LastOrDefault();
        if (last == null) return false;
        ShowDetail(last);
        return true;
    }

    private void ShowDetail(StartRow s)
    {
        var h = Hist.Get(App.Data);
        // The phase durations and their source texts for the rows below come from Boot.Phases.
        var p = Boot.Phases(s);
        List<string[]> rows =
        [
            ["Total", Fmt.Dur(Boot.Best(s)), Boot.Full(s) != null ? "Power-on to a settled desktop" : "Power-on to the sign-in screen; nothing later was timed"],
            ["Before Windows (firmware and boot loader)", Fmt.Dur(p.Pre), p.PreSrc],
            ["Windows starting, to the sign-in screen", Fmt.Dur(p.Screen), p.ScreenSrc],
            ["Sign-in to desktop", Fmt.Dur(p.Desktop), p.RestSrc],
            ["Desktop to settled", Fmt.Dur(p.Settled), p.RestSrc],
        ];
        // Windows' own total is added only when this start has one.
        if (s.WinTotal is long wt)
            rows.Add(["Windows' own total", Fmt.Dur(wt),
                $"Windows boot diagnostics: {Fmt.Dur(s.WinMain)} to the desktop, {Fmt.Dur(s.WinPost)} settling"
                + (s.WinDegraded ? "; Windows flagged this start as slower than usual" : "")]);
        // The sign-in row shows the gap from KernelTs to the sign-in time.
        if (s.LogonTs is long lg)
            rows.Add(["First sign-in", Fmt.Local(lg).ToString("HH:mm:ss"),
                Fmt.Dur(lg - s.KernelTs) + " after Windows started; waiting here is not counted"]);

        var children = new List<UIElement> { Kit.Facts(rows) };

        var context = new List<string[]>();
        // The stop that preceded this start gives context for it, and is shown only when one is
        // found.
        var stop = h.StopBefore(s);
        if (stop != null)
            context.Add(["Before this start", StopKind.Name(stop.Kind) + ", " + (stop.Approx ? "time not recorded" : Fmt.WhenSec(stop.Ts))
                + (stop.Process != null ? ", requested by " + stop.Process : "")]);
        // OwnNote is used when present; otherwise the text explains why no timing was taken, by
        // kind.
        context.Add(["Daybreak's own timing", s.OwnNote ?? (s.Kind == StartKind.Hibernate
            ? "Not taken: a resume from hibernation has no sign-in to time." : "Not taken: Daybreak was not running at this sign-in.")]);
        context.Add(["Windows' boot diagnostics", s.WinTotal != null ? "Recorded for this start."
            : Recorder.Status.DiagPerf ? "Windows logged none for this start." : "Not readable yet; see Settings to enable detailed boot data."]);
        // Changes strictly before the start and at most 7 days earlier, reversed, keeping at most
        // 8.
        var recent = h.Changes.Where(c => c.Ts < s.Ts && c.Ts >= s.Ts - 7 * Fmt.Day).Reverse().Take(8).ToList();
        if (recent.Count > 0)
            context.Add(["Changed in the 7 days before", string.Join("\n", recent.Select(c => $"{Fmt.Local(c.Ts):d MMM}  {ChangeKind.Name(c.Kind)}: {c.Title}"))]);
        children.Add(Kit.Facts(context, false));

        // The blame and raw-field sections are added only when Kit returns an element for them.
        if (Kit.BlameTable(h.Blame("start", s.Ts)) is UIElement bt) children.Add(bt);
        if (Kit.RawFields(s.WinFields) is UIElement raw) children.Add(raw);

        // The child is replaced on every call, so only one start's detail is shown at a time.
        _detail.Child = Kit.Detail($"{StartKind.Name(s.Kind)}  ·  {Fmt.WhenSec(s.Ts)}",
            () => _detail.Visibility = Visibility.Collapsed, children.ToArray());
        _detail.Visibility = Visibility.Visible;
        // Reveal runs after the border is made visible.
        Kit.Reveal(_detail);
    }
}
