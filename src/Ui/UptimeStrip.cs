/*
 * Draws an uptime calendar: Set stores the day count, spans, crash times and the current time,
 * sizes the element to one row per day and asks for a redraw. OnRender draws an hour scale across
 * the top, then for each day, newest first, clips every span and crash to that day's local
 * midnight-to-midnight window, draws them and sums the day's total. Nothing is drawn until Set has
 * supplied a nonzero now.
 */
namespace Daybreak.Ui;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// One row per day, midnight to midnight, newest first. Spans of the first kind are drawn
/// in the accent colour and others in faint violet. Crashes are red ticks, and the day's
/// uptime total sits on the right.
/// </summary>
public sealed class UptimeStrip : FrameworkElement
{
    private const double RowH = 17;
    private const double Top = 20;
    public int Days = 35;
    public List<(long, long, int)> Spans = [];
    public List<long> Crashes = [];
    private long _now;

    public UptimeStrip() { Kit.ThemeChanged += InvalidateVisual; }

    public void Set(int days, List<(long, long, int)> spans, List<long> crashes, long now)
    {
        Days = days; Spans = spans; Crashes = crashes; _now = now;
        // Height follows the row count, so the default 35 days gives 20 + 35 * 17 + 4 = 619.
        Height = Top + days * RowH + 4;
        InvalidateVisual();
    }

    private FormattedText Text(string s, Brush brush, double size = 11)
        => new(s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, brush,
               VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        // Below 200 wide the fixed label margins of 92 on the left and 86 on the right leave too
        // little room for the bars.
        if (width < 200 || _now == 0) return;
        double left = 92;
        var right = width - 86;
        var span = right - left;
        for (var hour = 0; hour <= 24; hour += 3)
        {
            var t = Text(hour.ToString("00") + ":00", Kit.Dim);
            dc.DrawText(t, new Point(left + span * hour / 24 - t.Width / 2, 0));
        }
        var today = Core.Fmt.Local(_now).Date;
        for (var k = 0; k < Days; k++)
        {
            var day = today.AddDays(-k);
            var from = Core.Fmt.Unix(day);
            var to = Core.Fmt.Unix(day.AddDays(1));
            var y = Top + k * RowH;
            var weekend = day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
            dc.DrawText(Text(day.ToString("ddd d MMM"), weekend ? Kit.Faint : Kit.Dim), new Point(0, y));
            dc.DrawRoundedRectangle(Kit.Panel2, null, new Rect(left, y + 2, span, 11), 2, 2);
            long total = 0;
            foreach (var (start, end, kind) in Spans)
            {
                var a = Math.Max(start, from);
                // Clipping to _now keeps today's row from drawing or counting time that has not
                // happened yet.
                var b = Math.Min(Math.Min(end, to), _now);
                if (b <= a) continue;
                // other kinds lie within the first kind's spans and count against the total
                total += kind == 0 ? b - a : a - b;
                // Positions are fractions of the day, so a span from 06:00 to 12:00 covers the
                // second quarter of the row.
                var x0 = left + span * (a - from) / (to - from);
                var x1 = left + span * (b - from) / (to - from);
                dc.DrawRectangle(kind == 0 ? Kit.Accent : Kit.Alpha(Kit.Violet, 110), null, new Rect(x0, y + 2, Math.Max(x1 - x0, 1), 11));
            }
            foreach (var crash in Crashes.Where(c => c >= from && c < to))
            {
                var x = left + span * (crash - from) / (to - from);
                dc.DrawRectangle(Kit.Bad, null, new Rect(x - 1.5, y, 3, 15));
            }
            if (total > 0)
                dc.DrawText(Text(total >= 86340000 ? "24h" : Core.Fmt.Span(total), Kit.Dim), new Point(right + 10, y));
        }
    }

    private static readonly Typeface Face = new("Segoe UI");
}
