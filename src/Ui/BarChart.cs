namespace Daybreak.Ui;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// Stacked bar chart, drawn directly. Each bucket is a stack with one coloured part per series.
/// A labelled key sits in the top margin, and faint lines mark round intervals.
/// Triangle markers at the top show changes. Hovering a stack shows its breakdown in a
/// tooltip and outlines it; clicking calls <see cref="Click" />.
/// </summary>
public sealed class BarChart : FrameworkElement
{
    private static readonly Typeface Face = new("Segoe UI");
    public List<Bar> Bars = [];
    public (string Name, SolidColorBrush Brush)[] Parts = [];
    public List<Mark> Marks = [];
    public long From, To;    // ms
    public double? Average;  // optional dashed line, in the chart's own units
    public Func<double, string> Format = v => Core.Fmt.Dur(v * 1000);
    public Action<object>? Click;          // the hovered bar's tag
    public string Empty = "Nothing recorded in this period";
    private Point? _hover;
    private Bar? _over;

    public BarChart()
    {
        Height = 210;
        MouseMove += (_, e) => { _hover = e.GetPosition(this); InvalidateVisual(); };
        MouseLeave += (_, _) => { _hover = null; _over = null; Cursor = Cursors.Arrow; InvalidateVisual(); };
        MouseLeftButtonUp += (_, _) => { if (_over != null) Click?.Invoke(_over.Tag); };
        Kit.ThemeChanged += InvalidateVisual;
    }

    public void Set(List<Bar> bars, long from, long to, List<Mark>? marks = null, double? average = null)
    {
        // Forcing To past From keeps the span at least 1 ms, so X() never divides by zero when a
        // period is empty or reversed.
        Bars = bars; From = from; To = Math.Max(to, from + 1); Marks = marks ?? [];
        Average = average;
        InvalidateVisual();
    }
    private FormattedText Text(string s, Brush brush, double size = 11)
        => new(s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, brush,
               VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// Round up to 1, 2, 4, 6, 8 or 10 times a power of ten.
    private static double Nice(double max)
    {
        if (max <= 0 || double.IsNaN(max)) return 1;
        var mag = Math.Pow(10, Math.Floor(Math.Log10(max)));
        foreach (var m in new[] { 1, 2, 4, 6, 8, 10 }) if (max <= m * mag) return m * mag;
        return 10 * mag;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        if (w < 20 || h < 12) return;
        // a full-size transparent backing, or the chart takes no hovers in the gaps between its bars
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
        // The 10% headroom keeps the tallest stack or the average line clear of the top gridline.
        // The dashed average also counts toward the scale, so it always stays on screen.
        var yMax = Nice(Math.Max(Bars.Select(b => b.Total).DefaultIfEmpty(0).Max(), Average ?? 0) * 1.1);
        const double top = 24;                       // room for the legend and the change marks
        var bottom = h - 20;
        // The left margin fits the wider of the top and middle axis labels, since the widest
        // formatted value is not always the largest one.
        var left = Math.Max(Text(Format(yMax), Kit.Dim).Width, Text(Format(yMax / 2), Kit.Dim).Width) + 10;
        var right = w - 6;
        var pw = right - left; var ph = bottom - top;
        if (pw < 30 || ph < 10) return;

        // A 10 px inset on each side keeps bars at From and To from being cut off at the plot
        // edges.
        double X(long t) => left + 10 + (double)(t - From) / (To - From) * (pw - 20);
        double Y(double v) => bottom - Math.Clamp(v / yMax, 0, 1) * ph;
        var line = new Pen(Kit.Line, 1);
        for (var i = 0; i <= 4; i++)
        {
            // Rounding to a whole pixel plus 0.5 puts a 1 px line on a single device row, so it
            // draws sharp instead of smeared over two rows.
            var v = yMax * i / 4; var y = Math.Round(Y(v)) + 0.5;
            dc.DrawLine(line, new Point(left, y), new Point(right, y));
            var t = Text(Format(v), Kit.Dim);
            dc.DrawText(t, new Point(left - t.Width - 8, y - t.Height / 2));
        }
        // the time axis: label steps the span actually needs, at its meaningful boundaries
        DrawTimeAxis(dc, X, bottom);
        // dashed markers for changes, behind the bars
        foreach (var m in Marks.Where(m => m.T >= From && m.T <= To))
        {
            var colour = Kit.ChangeColor(m.Kind);
            var x = Math.Round(X(m.T)) + 0.5;
            dc.DrawLine(new Pen(Kit.Alpha(colour, 150), 1) { DashStyle = new DashStyle([3, 3], 0) }, new Point(x, top), new Point(x, bottom));
            var tri = new StreamGeometry();
            using (var g = tri.Open()) { g.BeginFigure(new Point(x - 4, top - 6), true, true); g.LineTo(new Point(x + 4, top - 6), false, false); g.LineTo(new Point(x, top), false, false); }
            dc.DrawGeometry(colour, null, tri);
        }
        var visible = Bars.Where(b => b.T >= From && b.T <= To && b.Total > 0).ToList();
        // For example, a 600 px plot with 30 bars gives 580/30*0.7 ≈ 13.5 px. The width never
        // drops below 3 or exceeds 16.
        var bw = Math.Clamp((pw - 20) / Math.Max(visible.Count, 1) * 0.7, 3, 16);   // thinner as the bars multiply
        foreach (var b in visible)
        {
            var x = X(b.T); var y = bottom;
            for (var index = 0; index < b.Parts.Length && index < Parts.Length; index++)
            {
                // Only the parts that both the bar and the series list define are drawn. NaN or
                // non-positive values add no height, so the stack stays contiguous.
                if (double.IsNaN(b.Parts[index]) || b.Parts[index] <= 0) continue;
                var height = b.Parts[index] / yMax * (bottom - top);
                dc.DrawRectangle(Parts[index].Brush, null, new Rect(x - bw / 2, y - height, bw, Math.Max(height, 0.5)));
                y -= height;
            }
        }
        if (Average is double avg && avg > 0)
        {
            var y = Math.Round(Y(avg)) + 0.5;
            dc.DrawLine(new Pen(Kit.Dim, 1) { DashStyle = new DashStyle([4, 4], 0) }, new Point(left, y), new Point(right, y));
            var t = Text("- - -  average " + Format(avg), Kit.Dim);
            dc.DrawText(t, new Point(right - t.Width - 2, top - 14));
        }
        // the key, in the top margin where nothing is drawn
        var lx = left + 2;
        void Key(string name, Brush brush, bool mark)
        {
            if (mark) dc.DrawEllipse(brush, null, new Point(lx + 5, top - 9), 3.5, 3.5);
            else dc.DrawRoundedRectangle(brush, null, new Rect(lx, top - 13, 10, 9), 2, 2);
            var t = Text(name, Kit.Dim);
            dc.DrawText(t, new Point(lx + 15, top - 16));
            lx += t.Width + 30;
        }
        // A series gets a key entry only if it is named and actually shows in a visible bar.
        for (var i = 0; i < Parts.Length; i++)
            if (Parts[i].Name != "" && visible.Any(b => i < b.Parts.Length && b.Parts[i] > 0)) Key(Parts[i].Name, Parts[i].Brush, false);
        foreach (var k in Marks.Where(m => m.T >= From && m.T <= To).Select(m => m.Kind).Distinct().OrderBy(k => k))
            Key(Daybreak.Core.ChangeKind.Name(k), Kit.ChangeColor(k), true);

        if (visible.Count == 0)
        {
            var t = Text(Empty, Kit.Faint, 12);
            dc.DrawText(t, new Point(left + (pw - t.Width) / 2, top + (ph - t.Height) / 2));
        }

        // The hovered bar is chosen again on each render. Click reads _over, so it always acts on
        // what was last outlined.
        _over = null;
        if (_hover is Point p && p.X >= left - 4 && p.X <= right + 4)
        {
            var bar = visible.MinBy(b => Math.Abs(X(b.T) - p.X));
            var mark = Marks.Where(m => m.T >= From && m.T <= To).MinBy(m => Math.Abs(X(m.T) - p.X));
            // The hit zone is half the bar width plus 3 px, and never less than 6 px, so thin bars
            // can still be hovered. A bar wins over a nearby change marker.
            if (bar != null && Math.Abs(X(bar.T) - p.X) <= Math.Max(bw / 2 + 3, 6) && p.Y >= top)
            {
                _over = bar;
                dc.DrawRectangle(null, new Pen(Kit.Fg, 1), new Rect(X(bar.T) - bw / 2 - 1.5, Y(bar.Total) - 1.5, bw + 3, bottom - Y(bar.Total) + 2));
                Tip(dc, bar.Tip, X(bar.T), p.Y, left, right, top, bottom);
            }
            else if (mark != null && Math.Abs(X(mark.T) - p.X) <= 6)
                Tip(dc, mark.Lines, X(mark.T), p.Y, left, right, top, bottom);
        }
        // The hand cursor only shows when a click would do something.
        Cursor = _over != null && Click != null ? Cursors.Hand : Cursors.Arrow;
    }

    /// A small box showing a bucket's or a change's breakdown; flips to the left of the cursor near the right edge.
    private void Tip(DrawingContext dc, string[] lines, double px, double py, double left, double right, double top, double bottom)
    {
        if (lines.Length == 0) return;
        var texts = lines.Select((l, i) => Text(l, i == 0 ? Kit.Fg : Kit.Dim, i == 0 ? 12 : 11.5)).ToList();
        double width = texts.Max(t => t.Width) + 20, height = texts.Sum(t => t.Height + 3) + 10;
        // If the box would pass the right edge, it flips left of the cursor, but it never goes
        // past the left edge.
        double x = px + 12 + width > right ? Math.Max(left, px - 12 - width) : px + 12;
        // The box is clamped so it stays above the bottom axis and never goes above the control.
        double y = Math.Max(0, Math.Min(py - height / 2, bottom - height));
        dc.DrawRoundedRectangle(Kit.Panel2, new Pen(Kit.Line, 1), new Rect(x, y, width, height), 6, 6);
        var at = y + 6;
        foreach (var t in texts) { dc.DrawText(t, new Point(x + 10, at)); at += t.Height + 3; }
    }

    /// Time labels at steps from an hour to a year, the first that gives at most eight labels.
    /// A label is only drawn if it fits after the previous one and inside the chart.
    private void DrawTimeAxis(DrawingContext dc, Func<long, double> x, double bottom)
    {
        var span = (To - From) / 1000;
        long[] steps = [3600, 6 * 3600, 86400, 2 * 86400, 7 * 86400, 14 * 86400, 30 * 86400, 91 * 86400, 182 * 86400, 365 * 86400];
        // For example, a 30-day span skips the 1-hour to 2-day steps, which would give more than 8
        // labels, and uses 7 days, giving about 4 labels. Spans longer than about 8 years fall
        // back to one year.
        var step = steps.FirstOrDefault(s => span / s <= 8, steps[^1]);
        var format = step >= 30 * 86400 ? "MMM yyyy" : step >= 86400 ? "d MMM" : "ddd HH:mm";
        // align the steps to local time using the current offset from UTC
        var zone = (long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalSeconds;
        var last = double.MinValue;
        // This rounds From up to a multiple of step in local time. With a daily step and a UTC+1
        // offset, labels land on local midnight instead of 01:00.
        for (var t = (From / 1000 + zone + step - 1) / step * step - zone; t <= To / 1000; t += step)
        {
            var t2 = Text(Core.Fmt.Local(t * 1000).ToString(format), Kit.Dim);
            var px = x(t * 1000) - t2.Width / 2;
            // A label is skipped when it would sit closer than 8 px to the previous one or run
            // past the control's right edge.
            if (px >= last + 8 && px + t2.Width <= ActualWidth) { dc.DrawText(t2, new Point(px, bottom + 4)); last = px + t2.Width; }
        }
    }
}

/// <summary>One stack on a <see cref="BarChart"/>: its time, a value per series, the tooltip's lines and what a click hands on.</summary>
public sealed class Bar
{
    public long T;
    /// <summary>A NaN part is a missing one, not a zero.</summary>
    public double[] Parts = [];
    public string[] Tip = [];
    public object? Tag;
    public double Total => Parts.Where(p => p > 0).Sum();
}

/// <summary>A change marker along a chart's axis: its time, its ChangeKind and its tooltip's lines.</summary>
public sealed class Mark
{
    public long T;
    public int Kind;
    public string[] Lines = [];
}
