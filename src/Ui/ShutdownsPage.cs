/*
 * Shows recorded Windows shutdowns and restarts for a chosen period as four stat tiles, a bar
 * chart of timed shutdowns, a capped table and an expandable detail panel. Load reads the history
 * from Hist.Get(App.Data), filters its stops by the period and refills every control. It runs when
 * the page is shown, when a period pill is picked, and on Update when the live revision differs
 * from the one recorded at the last load. Clicking a chart bar or a table row calls ShowDetail,
 * which rebuilds the detail panel for that one stop.
 */
using System.Windows;
using System.Windows.Controls;
using Daybreak.Core;

namespace Daybreak.Ui;

public sealed class ShutdownsPage : PageBase
{
	public override string Title => "Shutdowns";
	/// <summary>
	/// Caps the table rows; _more says so when the period holds more stops than this.
	/// </summary>
	const int MaxRows = 300;
	readonly Stat _last, _avg, _worst, _crashes;
	readonly BarChart _chart;
	readonly Table _table;
	readonly TextBlock _note, _more;
	readonly Border _detail;
	readonly StackPanel _pills;
	readonly StackPanel _body;
	/// <summary>
	/// A _days of 0 means no lower time bound: Load and the export then use 0 as the start.
	/// </summary>
	int _days = 30, _rev = -1;

	public ShutdownsPage()
	{
		_last = new("Last shutdown", 24);
		_avg = new("Average", 24);
		_worst = new("Slowest", 24);
		_crashes = new("Unexpected", 24);
		_chart = new BarChart { Height = 220, Empty = "No timed shutdowns in this period" };
		_chart.Parts = [("Restart", Kit.Blue), ("Shutdown", Kit.Accent), ("Hibernate", Kit.Violet)];
		// Each bar's Tag is set to its StopRow in Load, so a click opens the detail for that stop.
		_chart.Click = t => { if (t is StopRow s) ShowDetail(s); };
		_table = new Table(
			("Stopped", 1.5, false), ("Type", 1.4, false), ("Took", 0.7, true),
			("Figure from", 1.2, false), ("Requested by", 1.6, false),
			("Reason given", 1.3, false), ("Windows blamed", 1.5, false));
		_note = Kit.T("", 12.5, Kit.Good);
		_more = Kit.T("", 12, Kit.Faint);
		_detail = new Border { Visibility = Visibility.Collapsed };

		var export = new Button { Content = "Export to CSV" };
		export.Click += (_, _) =>
		{
			long now = Fmt.Now;
			// With _days = 30 the export covers the 30 days before now; with 0 it covers
			// everything up to now.
			Kit.RunExport(_note, "daybreak-shutdowns", "shutdowns",
				file => Export.Stops(Hist.Get(App.Data), _days == 0 ? 0 : now - _days * Fmt.Day, now, file));
		};
		_pills = Kit.Pills(Kit.Periods, _days, v => { _days = v; Load(); });
		_body = Kit.Stack(14, Kit.Tiles(_last, _avg, _worst, _crashes),
			Kit.Titled("Time to shut down  ·  from the request to Windows having stopped", _chart),
			_detail,
			Kit.Titled("Every shutdown and restart  ·  click one for the full detail",
				Kit.Stack(10, _table, _more)));
		Content = Kit.Stack(14, Kit.Bar(_pills, export, _note), _body);
	}

	public override void Shown() { _note.Text = ""; Load(); }
	public override void Update(LiveData d) { if (d.Rev != _rev) Load(); }

	/// <summary>
	/// Keeps the text before the first " (" and then only its file name, so a full executable path
	/// with a bracketed suffix becomes just "shutdown.exe", with ", user" appended when a user is
	/// known.
	/// </summary>
	static string By(StopRow s) => s.Process != null
		? Path.GetFileName(s.Process.Split(" (")[0]) + (s.User != null ? ", " + s.User : "")
		: StopKind.IsCrash(s.Kind) ? "Nobody" : "Not recorded";

	void Load()
	{
		// Storing the revision lets Update skip reloading until the recorder's revision moves on.
		_rev = Recorder.Revision;
		var h = Hist.Get(App.Data);
		long now = Fmt.Now, from = _days == 0 ? 0L : now - _days * Fmt.Day;
		var shown = h.Stops.Where(s => s.Ts >= from).ToList();
		// For all time the chart starts one day before the first shown stop, or 30 days back when
		// there are none, so the axis does not stretch back to time 0.
		if (_days == 0) from = shown.Count > 0 ? shown[0].Ts - Fmt.Day : now - 30L * Fmt.Day;
		var timed = shown.Where(s => !StopKind.IsCrash(s.Kind) && s.Ms != null).ToList();

		// Taken from the full history, so the tile can show a stop older than the period.
		StopRow? last = h.Stops.LastOrDefault();
		_last.Set(last == null ? "–" : StopKind.IsCrash(last.Kind) ? "Not clean" : Fmt.Dur(last.Ms),
			last == null ? "none on record" : StopKind.Name(last.Kind) + ", " + (last.Approx ? "time not recorded" : Fmt.When(last.Ts)),
			last != null && StopKind.IsCrash(last.Kind) ? Kit.Bad : null);
		// Crash kinds and stops without a duration are left out of the average, the slowest and
		// the chart.
		_avg.Set(timed.Count == 0 ? "–" : Fmt.Dur(timed.Average(s => (double)s.Ms!)),
			$"over {timed.Count} timed shutdown{(timed.Count == 1 ? "" : "s")}");
		StopRow? worst = timed.MaxBy(s => s.Ms);
		_worst.Set(worst == null ? "–" : Fmt.Dur(worst.Ms), worst == null ? null : Fmt.When(worst.Ts));
		int crashes = shown.Count(s => StopKind.IsCrash(s.Kind));
		_crashes.Set(crashes.ToString(), "in this period", crashes > 0 ? Kit.Watch : Kit.Good);

		// Bar heights are in seconds, so 4500 ms becomes 4.5; the average line is passed only when
		// at least two timed stops exist.
		_chart.Set(timed.Select(s =>
			{
				double v = s.Ms!.Value / 1000.0;
				// Indexes match the order of _chart.Parts: Restart is 0, Hibernate is 2, and every
				// other kind falls into slot 1 (Shutdown).
				int kind = s.Kind == StopKind.Restart ? 0 : s.Kind == StopKind.Hibernate ? 2 : 1;
				var tip = new List<string>
				{
					Fmt.When(s.Ts) + "  ·  " + StopKind.Name(s.Kind),
					"Took " + Fmt.Dur(s.Ms) + "  ·  from the " + s.Src,
					"Requested by " + By(s),
				};
				string blamed = h.BlameText("stop", s.Ts);
				if (blamed?.Length > 0) tip.Add("Windows blamed: " + blamed);
				// The unused slots are NaN, so each bar draws only the segment for its own kind.
				return new Bar { T = s.Ts, Parts = [kind == 0 ? v : double.NaN, kind == 1 ? v : double.NaN, kind == 2 ? v : double.NaN], Tip = tip.ToArray(), Tag = s };
			}).ToList(),
			from, now, null, timed.Count <= 1 ? null : timed.Average(s => s.Ms!.Value / 1000.0));

		// Newest first; the newest list is also what the colour callback and row clicks index
		// into, so row r stays newest[r].
		var newest = shown.AsEnumerable().Reverse().Take(MaxRows).ToList();
		// For an approximate stop, Ts + 1 is the start that followed it, hence "Before". Column 2
		// gets the plain foreground and column 1 the colour of the stop's kind.
		_table.SetRows(newest.Select(s => new[]
		{
			s.Approx ? "Before " + Fmt.When(s.Ts + 1) : Fmt.When(s.Ts), StopKind.Name(s.Kind),
			StopKind.IsCrash(s.Kind) ? "–" : Fmt.Dur(s.Ms), s.Src, By(s),
			s.BugCheck != null ? "Stop code " + s.BugCheck : s.Reason ?? "",
			h.BlameText("stop", s.Ts),
		}).ToList(), (r, c) => c == 2 ? Kit.Fg : c == 1 ? Kit.StopColor(newest[r].Kind) : null,
			"No shutdowns in this period.", i => ShowDetail(newest[i]));
		// With 450 stops shown this reads "Showing the latest 300 of 450".
		_more.Text = shown.Count <= MaxRows ? "" : $"Showing the latest {MaxRows} of {shown.Count:N0}. Export to CSV for all of them.";
		_more.Visibility = _more.Text == "" ? Visibility.Collapsed : Visibility.Visible;
	}

	public override bool DemoDetail()
	{
		// Picks the newest stop that has a requesting process; returns false when there is none.
		StopRow? s = Hist.Get(App.Data).Stops.LastOrDefault(x => x.Process != null);
		if (s == null) return false;
		ShowDetail(s);
		return true;
	}

	void ShowDetail(StopRow s)
	{
		var h = Hist.Get(App.Data);
		// Crash kinds have no measured duration, so the first row is labelled differently and Took
		// stays empty.
		bool gap = StopKind.IsCrash(s.Kind);
		var facts = new List<string[]>
		{
			new[] { gap ? "Last known running" : "Windows stopped",
				s.Approx ? "Time not recorded; it happened before the start at " + Fmt.WhenSec(s.Ts + 1) : Fmt.WhenSec(s.Ts) },
			new[] { "Took", gap ? "" : Fmt.Dur(s.Ms) + "  (" + s.Src + ")" },
			new[] { "From the System log", s.WinTotal == null || s.LogMs == null ? "" : Fmt.Dur(s.LogMs) + " from the request to Windows having stopped" },
			new[] { "Requested at", s.RequestTs is { } r ? Fmt.WhenSec(r) : "" },
			new[] { "Requested by", s.Process ?? (gap ? "" : "Not recorded in the System log") },
			new[] { "On behalf of", s.User ?? "" },
			new[] { "Reason given", s.Reason != null ? s.Reason + "  (" + s.ReasonCode + ")" : "" },
			new[] { "Comment", s.Comment ?? "" },
			new[] { "Stop code", s.BugCheck ?? "" },
			new[] { "What this means", s.Kind switch
			{
				StopKind.Fast => "Fast startup is on, so Windows signed everyone out and hibernated its core instead of closing down completely. The next power-on is a fast startup.",
				StopKind.Unexpected => "Windows was not shut down properly: the power was cut, the PC froze, or the power button was held down. Found by Windows at the next start.",
				StopKind.BlueScreen => "Windows crashed with a stop error (a blue screen).",
				_ => "",
			} },
		};
		var stack = new List<UIElement> { Kit.Facts(facts) };
		// The blame table and the raw Windows fields are added only when their builders return
		// something.
		var table = Kit.BlameTable(h.Blame("stop", s.Ts));
		if (table != null) stack.Add(table);
		var raw = Kit.RawFields(s.WinFields);
		if (raw != null) stack.Add(raw);
		_detail.Child = Kit.Detail(StopKind.Name(s.Kind) + "  ·  " + (s.Approx ? "before " + Fmt.When(s.Ts + 1) : Fmt.WhenSec(s.Ts)),
			() => _detail.Visibility = Visibility.Collapsed, [.. stack]);
		_detail.Visibility = Visibility.Visible;
		Kit.Reveal(_detail);
	}
}
