/*
 * Checks that Export writes starts inside an inclusive window as CSV, with quoted cells and
 * decimal points whatever the culture, and writes one row per session.
 */
using System.Globalization;
using Daybreak.Core;
using Xunit;

namespace Daybreak.Tests;

public class ExportTests : TempData
{
    [Fact]
    public void StartsAreWrittenForTheWindowInclusiveWithQuotedCellsAndInvariantSeconds()
    {
        // A one-day window.
        const long from = 1_780_000_000_000, to = from + Fmt.Day;
        // One start 1 ms before each bound, one on each bound and one 1 ms after; only the two on
        // the bounds are inside.
        foreach (var ts in new[] { from - 1, from, to, to + 1 }) Db.UpsertStart(Start(ts, screen: 12_345));
        // The comma in the note forces the cell to be quoted.
        Db.SetStartOwn(from, null, null, null, "Timed, in part");
        string file = Path.Combine(Paths.DataDir, "starts.csv");
        var culture = CultureInfo.CurrentCulture;
        // German culture writes decimals with a comma; the export must still write 12.345, and the
        // finally restores the culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { Assert.Equal(2, Export.Starts(Hist.Get(Db), from, to, file)); }
        finally { CultureInfo.CurrentCulture = culture; }

        var lines = File.ReadAllLines(file);
        // A header plus the two rows inside the window.
        Assert.Equal(3, lines.Length);
        Assert.Equal("Started,Type,Total s,Measured to,Before Windows s,To sign-in screen s,Sign-in to desktop s,Desktop to settled s,"
            + "Figures from,Windows' own total s,First sign-in,Windows blamed,Daybreak's measurement", lines[0]);
        // A screen time of 12345 ms is written as 12.345 seconds.
        Assert.StartsWith(Fmt.Local(from).ToString("yyyy-MM-dd HH:mm:ss") + ",Cold boot,12.345,Sign-in screen,", lines[1]);
        Assert.EndsWith(",\"Timed, in part\"", lines[1]);
    }

    [Fact]
    public void SessionsAreAllWritten()
    {
        long now = Fmt.Now;
        foreach (var days in new[] { 30, 20, 10 }) Db.UpsertStart(Start(now - days * Fmt.Day));
        string file = Path.Combine(Paths.DataDir, "sessions.csv");

        Assert.Equal(3, Export.Sessions(Hist.Get(Db), now, file));
        // Three sessions plus the header line.
        Assert.Equal(4, File.ReadAllLines(file).Length);
    }
}
