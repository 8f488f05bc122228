/*
 * Writes parts of a Hist out as CSV files. Each public method picks rows whose time falls inside
 * the window, including both ends; Sessions instead takes every row from Uptime.Sessions up to
 * now. It then writes a header and one line per row, and returns the number of data rows, not
 * counting the header. Free-text cells pass through Q, and times and numbers use the invariant
 * culture.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Daybreak.Core;

/// <summary>
/// Writes a window of the record out as comma-separated text for a spreadsheet.
/// </summary>
public static class Export
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Passing false overwrites any existing file. UTF8Encoding(true) puts a byte-order mark at the
    /// start.
    /// </summary>
    static StreamWriter Open(string file)
        => new StreamWriter(file, false, new UTF8Encoding(true));

    /// <summary>
    /// A null time gives an empty cell rather than a placeholder.
    /// </summary>
    static string Time(long? ts) => ts is { } t ? Fmt.Local(t).ToString("yyyy-MM-dd HH:mm:ss", Inv) : "";

    /// <summary>
    /// Milliseconds become seconds with three decimals, so 1234 gives "1.234". The invariant
    /// culture keeps a dot as the decimal mark, so the number is never split at a comma.
    /// </summary>
    static string Secs(long? ms) => ms is { } m ? (m / 1000.0).ToString("0.000", Inv) : "";

    static string Q(string? text)
    {
        text ??= "";
        // A value is quoted only if it holds a comma, quote or line break, and inner quotes are
        // doubled: a "b",c becomes "a ""b"",c". Null becomes an empty cell.
        return text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Cells are joined as given and each line ends in CRLF, so any cell that may hold a comma must
    /// go through Q first.
    /// </summary>
    static void Line(StreamWriter w, params string[] cells)
        => w.Write(string.Join(",", cells) + "\r\n");

    /// <summary>
    /// Each culprit shows its degradation time when it has one, and otherwise its total time.
    /// </summary>
    static string Blame(Hist h, string parent, long ts)
        => string.Join("; ", h.Blame(parent, ts).Select(c => $"{c.What}: {c.Label} ({Secs(c.DegradationMs ?? c.TotalMs)} s)"));

    public static int Starts(Hist h, long from, long to, string file)
    {
        var rows = h.Starts.Where(s => s.Ts >= from && s.Ts <= to).ToList();
        using var w = Open(file);
        Line(w, "Started", "Type", "Total s", "Measured to", "Before Windows s", "To sign-in screen s",
             "Sign-in to desktop s", "Desktop to settled s", "Figures from", "Windows' own total s",
             "First sign-in", "Windows blamed", "Daybreak's measurement");
        foreach (var s in rows)
        {
            var p = Boot.Phases(s);
            Line(w, Time(s.Ts), StartKind.Name(s.Kind), Secs(Boot.Best(s)), Boot.ReachText(s),
                 Secs(p.Pre), Secs(p.Screen), Secs(p.Desktop), Secs(p.Settled),
                 Q(Boot.Sources(s)), Secs(s.WinTotal), Time(s.LogonTs), Q(Blame(h, "start", s.Ts)),
                 Q(s.OwnNote));
        }
        return rows.Count;
    }

    public static int Stops(Hist h, long from, long to, string file)
    {
        var rows = h.Stops.Where(s => s.Ts >= from && s.Ts <= to).ToList();
        using var w = Open(file);
        Line(w, "Stopped", "Time is approximate", "Type", "Duration s", "Figure from", "Requested at",
             "Requested by", "User", "Reason", "Reason code", "Comment", "Stop code", "Windows blamed");
        foreach (var s in rows)
            Line(w, Time(s.Ts), s.Approx ? "Yes" : "No", StopKind.Name(s.Kind), Secs(s.Ms), s.Src, Time(s.RequestTs),
                 Q(s.Process), Q(s.User), Q(s.Reason), Q(s.ReasonCode), Q(s.Comment), Q(s.BugCheck),
                 Q(Blame(h, "stop", s.Ts)));
        return rows.Count;
    }

    public static int Sleeps(Hist h, long from, long to, string file)
    {
        var rows = h.Sleeps.Where(s => s.SleepTs >= from && s.SleepTs <= to).ToList();
        using var w = Open(file);
        Line(w, "Slept", "Woke", "Asleep minutes", "Going to sleep s", "Waking s", "Of which firmware s",
             "Of which drivers s", "Woken by", "Windows' own suspend s", "Windows' own resume s", "Windows blamed");
        foreach (var s in rows)
            Line(w, Time(s.SleepTs), Time(s.WakeTs), ((s.WakeTs - s.SleepTs) / 60000.0).ToString("0.#", Inv),
                 Secs(s.SuspendMs), Secs(s.TotalWake), Secs(s.BiosMs), Secs(s.DriverMs), Q(s.WakeSource),
                 Secs(s.WinSuspend), Secs(s.WinResume), Q(Blame(h, "sleep", s.SleepTs)));
        return rows.Count;
    }

    public static int Sessions(Hist h, long now, string file)
    {
        var rows = Uptime.Sessions(h, now);
        using var w = Open(file);
        Line(w, "Started", "Start type", "Ended", "Hours", "Ended by", "Stop code");
        foreach (var v in rows)
        {
            // A running session reads "still running", and an unknown end reads "not recorded".
            // Hours divide by 3.6e6, so 5400000 ms gives "1.50". Hours are left blank when the end
            // is unknown.
            Line(w, Time(v.Start.Ts), StartKind.Name(v.Start.Kind),
                 v.Running ? "still running" : v.EndKnown ? Time(v.End) : "not recorded",
                 v.EndKnown ? (v.Length / 3.6e6).ToString("0.00", Inv) : "",
                 v.Running ? "" : v.Stop is null ? "Not recorded" : StopKind.Name(v.Stop.Kind),
                 Q(v.Stop?.BugCheck));
        }
        return rows.Count;
    }

    public static int Changes(Hist h, long from, long to, string file)
    {
        var rows = h.Changes.Where(c => c.Ts >= from && c.Ts <= to).ToList();
        using var w = Open(file);
        Line(w, "When", "Kind", "What", "Detail");
        foreach (var c in rows)
            Line(w, Time(c.Ts), ChangeKind.Name(c.Kind), Q(c.Title), Q(c.Detail));
        return rows.Count;
    }
}
