/*
 * Shows how long and how often the PC has run: four stat tiles, a 35-day strip of on and asleep
 * spans with crash ticks, a 26-week stacked bar chart of starts by kind, and two tables of
 * sessions. The constructor builds the layout once. Update refills every widget from the history
 * returned by Hist.Get and the sessions Uptime.Sessions derives from it. Shown clears the export
 * note and resets the stored revision so that the next Update rebuilds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Daybreak.Core;

namespace Daybreak.Ui;

public sealed class UptimePage : PageBase
{
    public override string Title => "Uptime";
    /// <summary>
    /// Holds the d.Now of the last rebuild; Update uses it with _rev to decide whether to rebuild.
    /// </summary>
    private long _loadedAt;

    private readonly Stat _restart = new("Since the last full restart", 24);
    private readonly Stat _session = new("This session", 24);
    private readonly Stat _average = new("Average session", 24);
    private readonly Stat _perWeek = new("Starts per week", 24);
    private readonly UptimeStrip _strip = new();
    private readonly BarChart _weeks = new()
    {
        Height = 190,
        Format = v => v.ToString("0"),
        Empty = "No starts on record",
    };
    private readonly Table _crashes = new(
        ("When", 1.5, false), ("What happened", 1.3, false), ("Stop code", 1.0, false),
        ("Had been running for", 1.1, true), ("Back on at", 1.4, false));
    private readonly Table _sessions = new(
        ("Started", 1.5, false), ("How", 1.3, false), ("Ran for", 0.9, true),
        ("Ended", 1.5, false), ("Ended by", 1.5, false));
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);

    public UptimePage()
    {
        _weeks.Parts =
        [
            ("Cold boots", Kit.Blue),
            ("Fast startups", Kit.Accent),
            ("Resumes from hibernation", Kit.Violet),
        ];

        var export = new Button { Content = "Export sessions to CSV" };
        // The export reads the history again when clicked rather than using what the page last
        // drew, and reports its outcome in _note.
        export.Click += (_, _) => Kit.RunExport(_note, "daybreak-sessions", "sessions",
            file => Export.Sessions(Hist.Get(App.Data), Fmt.Now, file));

        Content = Kit.Stack(14,
            Kit.Bar(new StackPanel(), export, _note),
            Kit.Tiles(_restart, _session, _average, _perWeek),
            Kit.Titled("When the PC was on  ·  last 35 days",
                Kit.Stack(10, _strip,
                    Kit.T("Amber is running, violet is asleep, a red tick is an unexpected shutdown. The figure on the right is the time the PC was on that day.",
                        12, Kit.Faint, false, true))),
            Kit.Titled("Starts per week  ·  last 26 weeks", _weeks),
            Kit.Titled("Unexpected shutdowns and crashes  ·  everything on record", _crashes),
            Kit.Titled("Latest sessions", _sessions));
    }

    public override void Shown()
    {
        _note.Text = "";
        // Resetting to -1 makes the next Update rebuild as long as d.Rev differs from -1.
        _rev = -1;
    }

    // The history is rebuilt when the data changes, and at least once a minute for anything
    // that ages.
    private int _rev = -1;

    public override void Update(LiveData d)
    {
        // Returns early only when the revision is unchanged and less than Fmt.Min has passed since
        // the last rebuild; either change alone causes a rebuild.
        if (d.Rev == _rev && d.Now - _loadedAt < Fmt.Min) return;
        _rev = d.Rev;
        _loadedAt = d.Now;

        var h = Hist.Get(App.Data);
        var now = d.Now;
        var sessions = Uptime.Sessions(h, now);

        var settings = App.Data.LoadSettings();
        var last = Uptime.LastFullStart(h);
        // With RestartDays set to 7, a cold boot eight days ago marks the tile with Kit.Watch;
        // within seven days it gets no marker.
        if (last is not null)
            _restart.Set(Fmt.Span(now - last.Ts),
                $"cold boot on {Fmt.When(last.Ts)}. A fast startup does not count as a restart.",
                now - last.Ts > settings.RestartDays * Fmt.Day ? Kit.Watch : null);
        else
            _restart.Set("–", "no cold boot on record");

        // Later code takes the reversed list as the latest sessions, so the final entry is treated
        // as the current one, shown only while Running.
        var current = sessions.LastOrDefault();
        if (current is { Running: true })
            _session.Set(Fmt.Span(current.Length),
                $"{StartKind.Name(current.Start.Kind)} on {Fmt.When(current.Start.Ts)}");
        else
            _session.Set("–");

        // Running sessions and sessions with no known end are left out, so the average covers only
        // finished spans from the last 90 days.
        var recent = sessions.Where(s => !s.Running && s.EndKnown
                                         && s.Start.Ts >= now - 90 * Fmt.Day)
                             .ToList();
        _average.Set(recent.Count > 0 ? Fmt.Span((long)recent.Average(s => s.Length)) : "–",
            $"over {recent.Count} session{(recent.Count == 1 ? "" : "s")} in 90 days");

        var week = h.Starts.Count(s => s.Ts >= now - 56 * Fmt.Day);
        // 56 days is 8 weeks: 20 starts show "2.5", and 16 show "2" because "0.#" drops a zero
        // decimal.
        _perWeek.Set((week / 8.0).ToString("0.#"), $"{week} starts in the last 8 weeks");

        // Each tuple is (from, to, kind), where kind 0 is a running span and 1 a sleep span.
        // Sessions without a known end are skipped because they have no end to draw.
        var span = new List<(long, long, int)>();
        foreach (var x in sessions.Where(s => s.EndKnown))
            span.Add((x.Start.Ts, x.End, 0));
        span.AddRange(h.Sleeps.Select(s => (s.SleepTs, s.WakeTs, 1)));
        _strip.Set(35, span, h.Stops.Where(s => StopKind.IsCrash(s.Kind)).Select(s => s.Ts).ToList(), now);

        var today = Fmt.Local(now).Date;
        // DayOfWeek counts Sunday as 0, so adding 6 modulo 7 gives the days back to Monday: Sunday
        // gives 6, Monday 0 and Wednesday 2.
        var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var weeks = new List<Bar>();

        // k runs from 25 down to 0, so the 26 bars are added oldest first and end with the current
        // week.
        for (var k = 25; k >= 0; k--)
        {
            var a = Fmt.Unix(monday.AddDays(-7 * k));
            var b = Fmt.Unix(monday.AddDays(-7 * k + 7));
            var inWeek = h.Starts.Where(s => s.Ts >= a && s.Ts < b).ToList();

            double Cnt(int kind)
            {
                var n = inWeek.Count(s => s.Kind == kind);
                return n > 0 ? n : double.NaN;
            }

            weeks.Add(new Bar
            {
                T = Fmt.Unix(monday.AddDays(-7 * k + 3.5)),
                // `NaN` is deliberate: a week with no starts leaves nothing to draw at all.
                Parts = [Cnt(StartKind.Cold), Cnt(StartKind.Fast), Cnt(StartKind.Hibernate)],
                Tip =
                [
                    $"Week of {monday.AddDays(-7 * k):d MMM yyyy}",
                    $"{inWeek.Count} start{(inWeek.Count == 1 ? "" : "s")}",
                    $"{inWeek.Count(s => s.Kind == StartKind.Cold)} cold, {inWeek.Count(s => s.Kind == StartKind.Fast)} fast, {inWeek.Count(s => s.Kind == StartKind.Hibernate)} from hibernation",
                ],
            });
        }

        // The axis runs from 175 days (25 weeks) before this Monday to the next Monday, which
        // covers exactly the 26 bars.
        _weeks.Set(weeks, Fmt.Unix(monday.AddDays(-175)), Fmt.Unix(monday.AddDays(7)));

        // Reversed so the newest crash is listed first.
        var crashes = sessions.Where(s => s.Stop is { } p && StopKind.IsCrash(p.Kind)).Reverse().ToList();
        _crashes.SetRows(
            crashes.Select(s =>
            {
                // "Back on at" is the start that follows this session's start in h.Starts, and it
                // stays empty when no later start exists.
                var i = h.Starts.IndexOf(s.Start);
                return new[]
                {
                    s.Stop!.Approx ? "Time not recorded" : Fmt.WhenSec(s.Stop.Ts),
                    StopKind.Name(s.Stop.Kind),
                    s.Stop.BugCheck ?? "",
                    s.EndKnown ? Fmt.Span(s.Length) : "–",
                    i + 1 < h.Starts.Count ? Fmt.When(h.Starts[i + 1].Ts) : "",
                };
            }).ToList(),
            (_, c) => c == 1 ? Kit.Bad : c == 0 ? Kit.Fg : Kit.Dim,
            "None on record. Windows has always been shut down cleanly, as far back as its event log goes.");

        // The twelve newest sessions, newest first. The colour callback below indexes this same
        // list by row.
        var latest = sessions.AsEnumerable().Reverse().Take(12).ToList();
        _sessions.SetRows(latest.Select(s => new[]
        {
            Fmt.When(s.Start.Ts),
            StartKind.Name(s.Start.Kind),
            s.EndKnown ? Fmt.Span(s.Length) : "–",
            s.Running ? "still running" : s.EndKnown ? Fmt.When(s.End) : "not recorded",
            s.Running ? "" : s.Stop == null ? "Not recorded" : StopKind.Name(s.Stop.Kind),
        }).ToList(), (r, c) =>
        {
            // Column 1 is coloured by start kind, and column 4 by stop kind when a stop is
            // recorded. Every other cell returns null.
            return c == 1 ? Kit.StartColor(latest[r].Start.Kind)
                : c == 4 && latest[r].Stop is { } q ? Kit.StopColor(q.Kind)
                : null;
        }, "Nothing to show yet.");
    }
}
