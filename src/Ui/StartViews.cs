/*
 * Turns recorded starts into chart bars and table rows and turns recorded changes into chart
 * marks. Each start is split into four phases by Boot.Phases and paired with what Windows blamed,
 * taken from Hist.BlameText for the same timestamp. Bars carry the phases in seconds in the order
 * given by Parts, with the full breakdown kept in the tooltip lines.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Daybreak.Core;

namespace Daybreak.Ui;

/// <summary>How a start reads as four bars: the BIOS, then to the sign-in screen, sign-in, and to
/// settled. Where it came from is in the tip, with what each phase took and what Windows blamed.</summary>
internal static class StartViews
{
    /// <summary>
    /// The order here matches the order of the four values in each bar, and each read builds a new
    /// array.
    /// </summary>
    public static (string label, SolidColorBrush brush)[] Parts => new[]
    {
        ("Before Windows", Kit.Grey),
        ("To sign-in screen", Kit.Accent),
        ("Sign-in to desktop", Kit.Blue),
        ("Desktop to settled", Kit.Good)
    };

    /// <summary>
    /// A missing time gives NaN instead of zero, for example 2500 becomes 2.5 and null becomes NaN.
    /// </summary>
    static double Sec(long? ms) => ms / 1000.0 ?? double.NaN;

    public static List<Bar> Bars(IEnumerable<StartRow> starts, Hist h) => starts.Select(s =>
    {
        var p = Boot.Phases(s);
        // The first tip line gives when and what kind of start it was, the second gives the total
        // and the point it was measured to.
        var tip = new List<string> { $"{Fmt.When(s.Ts)}  ·  {StartKind.Name(s.Kind)}", $"Total {Fmt.Dur(Boot.Best(s))}, measured to the {Boot.ReachText(s).ToLowerInvariant()}" };
        // Phases that were not measured are left out of the tip rather than shown as empty.
        if (p.Pre is { } pre) tip.Add($"Before Windows  {Fmt.Dur(pre)}");
        if (p.Screen is { } scr) tip.Add($"To sign-in screen  {Fmt.Dur(scr)}");
        if (p.Desktop is { } desk) tip.Add($"Sign-in to desktop  {Fmt.Dur(desk)}");
        if (p.Settled is { } sett) tip.Add($"Desktop to settled  {Fmt.Dur(sett)}");
        tip.Add("From: " + Boot.Sources(s));
        var blamed = h.BlameText("start", s.Ts);
        // The blame line is added only when there is blame text.
        if (blamed is { Length: > 0 }) tip.Add("Windows blamed: " + blamed);

        // A start without a time to the sign-in screen gets no segments; otherwise it gets all
        // four, with NaN for any missing phase.
        return new Bar
        {
            T = s.Ts,
            Parts = p.Screen is null ? System.Array.Empty<double>() : new[] { Sec(p.Pre), Sec(p.Screen), Sec(p.Desktop), Sec(p.Settled) },
            Tip = tip.ToArray(),
            Tag = s
        };
    }).ToList();

    /// <summary>Changes become marks along a chart's axis. Same-kind changes inside one day fold into
    /// one mark with a count, listing up to six titles.</summary>
    public static List<Mark> Marks(IEnumerable<ChangeRow> changes, long from, long to) =>
        changes.Where(c => c.Ts >= from && c.Ts <= to)
               .GroupBy(c => (Fmt.Local(c.Ts).Date, c.Kind))
               .Select(g => new Mark
               {
                   T = Fmt.Unix(g.Key.Date.AddHours(12)),
                   Kind = g.Key.Kind,
                   Lines = new List<string>
                   {
                       $"{g.Key.Date:ddd d MMM yyyy}  ·  {ChangeKind.Name(g.Key.Kind)}{(g.Count() > 1 ? $" ({g.Count()})" : "")}"
                   }.Concat(g.Take(6).Select(c => c.Title.Length > 70 ? c.Title[..70] + "…" : c.Title))
                    .Concat(g.Count() > 6 ? new[] { $"and {g.Count() - 6} more" } : new string[0]).ToArray()
               })
               .ToList();

    /// <summary>The shared shape of a boot table.</summary>
    public static Table NewTable() => new(("Started", 1.5, false), ("Type", 1.3, false),
        ("Total", .7, true), ("Before Windows", .9, true), ("To sign-in", .8, true), ("To desktop", .8, true),
        ("To settled", .8, true), ("Measured to", 1, false), ("Windows blamed", 1.7, false));

    /// <summary>
    /// Fills the columns in the order of NewTable; the last column shows the blame text, or
    /// "Nothing" when Windows gave a total but blamed nothing, or stays empty. The Type column
    /// takes the start kind's colour, Total the normal text colour, and the blame column the
    /// warning colour when Windows marked the start as degraded. A click handler, when given,
    /// receives the clicked StartRow rather than the row index.
    /// </summary>
    public static void Fill(Table table, List<StartRow> rows, Hist h, string empty, System.Action<StartRow>? click = null)
    {
        table.SetRows(rows.Select(s =>
        {
            var p = Boot.Phases(s);
            return new[]
            {
                Fmt.When(s.Ts), StartKind.Name(s.Kind),
                Fmt.Dur(Boot.Best(s)),
                Fmt.Dur(p.Pre), Fmt.Dur(p.Screen), Fmt.Dur(p.Desktop), Fmt.Dur(p.Settled),
                Boot.ReachText(s),
                h.BlameText("start", s.Ts) is { Length: > 0 } b ? b : s.WinTotal is not null ? "Nothing" : ""
            };
        }).ToList(), (r, c) => c switch
        {
            2 => Kit.Fg,
            1 => Kit.StartColor(rows[r].Kind),
            8 when rows[r].WinDegraded => Kit.Watch,
            _ => null
        }, empty, click is null ? null : i => click(rows[i]));
    }
}
