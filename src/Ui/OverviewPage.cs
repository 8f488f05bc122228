/*
 * Builds a dashboard page of start, shutdown, restart, crash and sleep figures, and rebuilds it
 * from the stored history only when the live data's revision changes. Update runs with each
 * LiveData: it refreshes the access panel first, then compares d.Rev with the remembered revision
 * and returns early if they match. Otherwise it loads Hist from App.Data and keys most figures to
 * the kind of the latest start. It fills 30-day stats, trend text, a 90-day chart, the stop and
 * uptime tiles, and the six newest starts. Shown clears the remembered revision so the next Update
 * rebuilds everything.
 */
using System.Linq;
using System.Windows.Controls;
using Daybreak.Core;

namespace Daybreak.Ui
{
	public sealed class OverviewPage : PageBase
	{
		private readonly Border _accessCard;

		public override string Title => "Overview";

		private readonly Stat _last = new("Last start", 30);
		private readonly Stat _avg = new("30-day average", 30);
		private readonly Stat _best = new("Best in 30 days", 30);
		private readonly Stat _worst = new("Worst in 30 days", 30);
		private readonly TextBlock _trend = Kit.T("", 15, default, false, true);
		private readonly TextBlock _basis = Kit.T("", 12.5, Kit.Dim, false, true);
		private readonly TextBlock _chartTitle = Kit.Caption("Start times");
		private readonly BarChart _chart = new() { Height = 220, Parts = StartViews.Parts };

		private readonly Stat _shutdown = new("Last shutdown", 24);
		private readonly Stat _restart = new("Since the last full restart", 24);
		private readonly Stat _crashes = new("Unexpected shutdowns", 24);
		private readonly Stat _wake = new("Last wake from sleep", 24);

		private readonly Table _recent = StartViews.NewTable();

		private readonly AccessPanel _access = new();
		/// <summary>
		/// Starting at -1 makes the first Update rebuild, unless the data revision is itself -1.
		/// </summary>
		private int _rev = -1;

		public OverviewPage()
		{
			_accessCard = Kit.Card(_access, 20);
			_chart.Click = _ => Kit.Navigate?.Invoke("Startups");

			Content = Kit.Stack(14,
				_accessCard,
				Kit.Tiles(_last, _avg, _best, _worst),
				Kit.Card(Kit.Stack(8, _trend, _basis), 16),
				Kit.Titled(_chartTitle, _chart),
				Kit.Tiles(_shutdown, _restart, _crashes, _wake),
				Kit.Titled("Latest starts", _recent));
		}

		public override void Shown() => _rev = -1;

		public override void Update(LiveData d)
		{
			_access.Refresh(d.Status);
			// This runs before the revision check, so the card's visibility follows status on
			// every Update. It is hidden while DiagPerf is set or before import has finished.
			_accessCard.Visibility = d.Status.DiagPerf || !d.Status.Imported ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
			if (d.Rev == _rev) return;
			_rev = d.Rev;

			Hist h = Hist.Get(App.Data);
			long now = d.Now;

			// With no starts, only the trend and basis text change, and the tiles keep whatever
			// they showed before. The message depends on whether import has finished.
			if (h.Starts.Count == 0)
			{
				_trend.Text = d.Status.Imported ? "Windows' event logs hold no record of a start yet." : "Reading the Windows event logs…";
				_basis.Text = "";
				return;
			}

			StartRow last = h.Starts[^1];
			// Only starts of the latest start's kind from the last 30 days count, so figures never
			// mix kinds.
			var candidates = h.Starts.Where(s => s.Kind == last.Kind && s.Ts >= now - 30 * Fmt.Day).ToList();
			Basis basis = Boot.PickBasis(candidates);
			// Starts with no value under the chosen basis are dropped, so timed can be shorter
			// than candidates.
			var timed = candidates.Select(s => (s, Boot.Value(s, basis))).Where(x => x.Item2.HasValue).Select(x => (x.s, v: x.Item2!.Value)).ToList();

			string want = StartKind.Name(last.Kind).ToLowerInvariant();
			// If the latest start has no value under the basis, Boot.Best is shown instead.
			_last.Set(Fmt.Dur(Boot.Value(last, basis) ?? Boot.Best(last)), $"{StartKind.Name(last.Kind)}, {Fmt.When(last.Ts)}", Kit.StartColor(last.Kind));
			if (timed.Count == 0)
			{
				_avg.Set("–", $"no {want} timed in 30 days");
				_best.Set("–"); _worst.Set("–");
			}
			else
			{
				var best = timed.MinBy(x => x.v);
				var worst = timed.MaxBy(x => x.v);
				_avg.Set(Fmt.Dur(timed.Average(x => x.v)), $"over {timed.Count} {(timed.Count == 1 ? StartKind.Name(last.Kind) : StartKind.Plural(last.Kind)).ToLowerInvariant()}");
				_best.Set(Fmt.Dur(best.v), Fmt.When(best.s.Ts), Kit.Good);
				// Worst is flagged only with two or more values and when it exceeds 1.5 times the
				// average. For example, 10, 10 and 40 s average 20, and 40 > 30, so it is flagged.
				_worst.Set(Fmt.Dur(worst.v), Fmt.When(worst.s.Ts), timed.Count > 1 && worst.v > timed.Average(x => x.v) * 1.5 ? Kit.Watch : null);
			}

			_trend.Text = Boot.Trend(h.Starts, last.Kind, basis, now);

			var others = h.Starts.Where(s => s.Kind != last.Kind && s.Ts >= now - 30 * Fmt.Day).ToList();
			// Each other kind becomes a phrase such as "2 …", with singular or plural chosen by
			// its count.
			var kinds = others.GroupBy(s => s.Kind).Select(g => $"{g.Count()} {(g.Count() == 1 ? StartKind.Name(g.Key) : StartKind.Plural(g.Key)).ToLowerInvariant()}").ToList();
			_basis.Text = $"These figures are for {StartKind.Plural(last.Kind).ToLowerInvariant()}, the way this PC last started, and run from {Boot.BasisText(basis)}. Time spent waiting at the sign-in screen is never counted."
				+ (kinds.Count > 0 ? $" The last 30 days also had {string.Join(" and ", kinds)}, kept apart on the Startups page." : "")
				+ (basis == Basis.Screen ? " Sign-in to a settled desktop is timed by Daybreak at each sign-in from now on, and by Windows once detailed boot data is on." : "");

			long from = now - 90 * Fmt.Day;
			var chart = h.Starts.Where(s => s.Kind == last.Kind && s.Ts >= from).ToList();
			_chartTitle.Text = $"{StartKind.Plural(last.Kind)}  ·  last 90 days".ToUpperInvariant();
			// The chart's average uses Boot.Best rather than the chosen basis, with values divided
			// by 1000. A line is drawn only with at least two values.
			var values = chart.Select(Boot.Best).Where(v => v.HasValue).Select(v => v!.Value / 1000.0).ToList();
			_chart.Set(StartViews.Bars(chart, h), from, now, StartViews.Marks(h.Changes, from, now), values.Count > 1 ? values.Average() : null);

			var shut = h.Stops.LastOrDefault();
			if (shut != null)
			{
				// A crash shows its kind name in place of a duration and takes the Bad colour. An
				// approximate stop is shown as "before" Ts + 1.
				_shutdown.Set(StopKind.IsCrash(shut.Kind) ? StopKind.Name(shut.Kind) : Fmt.Dur(shut.Ms),
					$"{(StopKind.IsCrash(shut.Kind) ? "" : StopKind.Name(shut.Kind) + ", ")}{(shut.Approx ? "before " + Fmt.When(shut.Ts + 1) : Fmt.When(shut.Ts))}",
					StopKind.IsCrash(shut.Kind) ? Kit.Bad : null);
			}
			else _shutdown.Set("–", "none on record");

			var settings = App.Data.LoadSettings();
			// The tile is flagged once the time since the last cold boot exceeds RestartDays days.
			StartRow? cold = Uptime.LastFullStart(h);
			if (cold != null)
				_restart.Set(Fmt.Span(now - cold.Ts), $"cold boot on {Fmt.When(cold.Ts)}", now - cold.Ts > settings.RestartDays * Fmt.Day ? Kit.Watch : null);
			else _restart.Set("–", "no cold boot on record");

			// The count covers 90 days, but latest searches all history, so the shown date can
			// fall outside that window.
			int crashes = h.Stops.Count(s => StopKind.IsCrash(s.Kind) && s.Ts >= now - 90 * Fmt.Day);
			var latest = h.Stops.LastOrDefault(s => StopKind.IsCrash(s.Kind));
			_crashes.Set(crashes.ToString(), $"in the last 90 days{(latest != null ? $"; the latest on {Fmt.Local(latest.Ts):d MMM yyyy}" : "")}", crashes > 0 ? Kit.Watch : Kit.Good);

			// The resume time reported by Windows is preferred, with TotalWake used when it is
			// null.
			var sleep = h.Sleeps.LastOrDefault();
			if (sleep != null)
				_wake.Set(Fmt.Dur(sleep.WinResume ?? sleep.TotalWake), Fmt.When(sleep.WakeTs));
			else _wake.Set("–", "this PC has not slept on record");

			// The six newest starts of any kind are listed, newest first.
			var list = h.Starts.TakeLast(6).Reverse().ToList();
			StartViews.Fill(_recent, list, h, "No starts on record yet.", _ => Kit.Navigate?.Invoke("Startups"));
		}
	}
}
