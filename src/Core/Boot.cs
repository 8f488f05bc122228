namespace Daybreak.Core;

/// <summary>What a start is measured to: Screen is power-on to the sign-in screen, Full to a settled desktop.</summary>
public enum Basis { Screen, Full }

/// <summary>
/// Where a start's milliseconds went, and the totals a start is ranked by.
/// </summary>
public static class Boot
{
    /// <summary>Where each number came from.</summary>
    public const string SrcWin = "Windows boot diagnostics", SrcSys = "System log", SrcApp = "Application log", SrcOwn = "Daybreak";

    /// <summary>
    /// A start split into consecutive phases, in milliseconds: before the OS, up to the sign-in
    /// screen, on to the desktop, and until the desktop settled, with the source of each.
    /// </summary>
    public sealed record Phase(long? Pre, long? Screen, long? Desktop, long? Settled, string PreSrc, string ScreenSrc, string RestSrc);

    /// <summary>
    /// One number per phase: Windows' own boot diagnostics when the start has them, otherwise
    /// Daybreak's own timing and the sign-in screen read from the log.
    /// </summary>
    public static Phase Phases(StartRow s)
    {
        // Pre-OS time only ever comes from the System log, so its source is empty when it is
        // missing.
        var kernel = s.PreOs is null ? "" : SrcSys;
        if (s.WinTotal is long total)
        {
            // Without a main-path figure, the main path is the total less post-boot time; 30000
            // total with 8000 post gives 22000.
            var main = s.WinMain ?? total - (s.WinPost ?? 0);
            // Desktop is known only when both profile and Explorer times are present; one alone
            // leaves it null.
            var desk = s.Win("BootUserProfileProcessingTime") is long a && s.Win("BootExplorerInitTime") is long b ? a + b : (long?)null;
            // The desktop phase is carved out of the main path, so Screen is main minus desktop,
            // floored at zero; Settled falls back to whatever the total leaves after the main
            // path.
            return new(s.PreOs, Math.Max(0, main - (desk ?? 0)), desk, s.WinPost ?? Math.Max(0, total - main), kernel, SrcWin, SrcWin);
        }
        // Daybreak's own sign-in timing wins over the log's screen time.
        var own = s.OwnScreen ?? s.ScreenMs;
        return new(s.PreOs, own, s.OwnDesktop, s.OwnSettled, kernel, s.OwnScreen is not null ? SrcOwn : s.ScreenSrc ?? "", s.OwnDesktop is not null || s.OwnSettled is not null ? SrcOwn : "");
    }

    /// <summary>Power-on to the sign-in screen, in milliseconds; null when the screen was not timed.</summary>
    public static long? ToScreen(StartRow s) => Phases(s) is { Screen: { } n } ? (s.PreOs ?? 0) + n : null;

    /// <summary>
    /// Power-on to a settled desktop: Windows' own total when it has one, otherwise the sum of the
    /// phases when all of them were timed, else null.
    /// </summary>
    public static long? Full(StartRow s)
    {
        var p = Phases(s);
        // Windows' total starts after the pre-OS phase, so that phase is added on; a missing one
        // counts as zero.
        if (s.WinTotal is long total) return (p.Pre ?? 0) + total;
        // Without Windows' total, every phase after the pre-OS one must be timed; any gap makes
        // the full figure null rather than too short.
        return p is { Screen: { } a, Desktop: { } b, Settled: { } c } ? (p.Pre ?? 0) + a + b + c : null;
    }

    /// <summary>A start's milliseconds on the chosen basis.</summary>
    public static long? Value(StartRow s, Basis b) => b == Basis.Screen ? ToScreen(s) : Full(s);

    /// <summary>Full where the row has it and Screen where it does not: the basis a histogram reports.</summary>
    public static long? Best(StartRow s) => Full(s) ?? ToScreen(s);

    /// <summary>
    /// The basis a trend is drawn on: a settled desktop once at least three starts have a full
    /// figure, the sign-in screen before that.
    /// </summary>
    public static Basis PickBasis(IEnumerable<StartRow> rows) => rows.Count(r => Full(r) is not null) >= 3 ? Basis.Full : Basis.Screen;

    /// <summary>What the basis measures, for a trend's first line.</summary>
    public static string BasisText(Basis b) => b == Basis.Screen ? "power-on to the sign-in screen" : "power-on to a settled desktop";

    /// <summary>How far a start was known to have got: to a settled desktop, only to the sign-in screen, or neither.</summary>
    public static string ReachText(StartRow s) => Full(s) is not null ? "Settled desktop" : ToScreen(s) is not null ? "Sign-in screen" : "–";

    /// <summary>The sources a start's phases were drawn from, for a tooltip.</summary>
    public static string Sources(StartRow s)
    {
        var p = Phases(s);
        // A source is listed only if its phase produced a number, so a source string never stands
        // for a missing value.
        string[] all = [p.PreSrc, p.Screen is not null ? p.ScreenSrc : "", p.Desktop is not null || p.Settled is not null ? p.RestSrc : ""];
        return string.Join(" + ", all.Where(x => x != "").Distinct());
    }

    /// <summary>
    /// Mean time of one kind of start over the last 30 days, and the change from the 30 days
    /// before, in words.
    /// </summary>
    public static string Trend(IReadOnlyList<StartRow> starts, int kind, Basis basis, long now)
    {
        double[] In(long from, long to) => starts.Where(s => s.Kind == kind && s.Ts >= from && s.Ts < to).Select(s => Value(s, basis)).Where(v => v is not null).Select(v => (double)v!).ToArray();
        // The upper bound is now plus one so a start stamped exactly now falls inside the window.
        var month = In(now - 30 * Fmt.Day, now + 1);
        var prev = In(now - 60 * Fmt.Day, now - 30 * Fmt.Day);
        var label = StartKind.Plural(kind);
        if (month.Length == 0) return $"No {label.ToLowerInvariant()} have been timed in the last 30 days.";
        // One month alone, or fewer than two starts in either month, gives only an average and no
        // comparison.
        if (month.Length < 2 || prev.Length < 2) return $"{label} have averaged {Fmt.Dur(month.Average())} over the last 30 days. There are too few from the month before to say whether that is slower or faster.";
        var now30 = month.Average();
        var before = prev.Average();
        var delta = now30 - before;
        // Within 5% of the month before, or half a second, counts as level.
        if (Math.Abs(delta) < Math.Max(500, before * 0.05)) return $"{label} are taking about the same time as the month before: {Fmt.Dur(now30)} on average, against {Fmt.Dur(before)}.";
        return $"{label} are starting {Fmt.Dur(Math.Abs(delta))} {(delta > 0 ? "slower" : "faster")} than the month before: {Fmt.Dur(now30)} on average, {(delta > 0 ? "up" : "down")} from {Fmt.Dur(before)}.";
    }
}
