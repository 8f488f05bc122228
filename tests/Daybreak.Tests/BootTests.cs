/*
 * Tests Boot's phase, basis and trend arithmetic and Uptime.Sessions on hand-built StartRow and
 * Hist values, with no database.
 */
using Daybreak.Core;
using Xunit;

namespace Daybreak.Tests;

public class BootTests
{
    /// <summary>
    /// Windows' totals with no WinMain; the two detail fields add up to a 5000 ms desktop phase.
    /// </summary>
    static readonly StartRow Windows = new()
    {
        PreOs = 5000, WinTotal = 30000, WinPost = 8000,
        WinDetail = """{"BootUserProfileProcessingTime":"3000","BootExplorerInitTime":"2000"}""",
    };
    /// <summary>
    /// Only Daybreak's own measurements, with no Windows total.
    /// </summary>
    static readonly StartRow Own = new() { PreOs = 1000, ScreenMs = 15000, OwnScreen = 12000, OwnDesktop = 4000 };

    [Fact]
    public void PhasesComeFromWindowsFiguresOrDaybreaksOwn()
    {
        // Without a main-path figure the main path is the total less post-boot time, and the desktop is carved out of it.
        Assert.Equal(new Boot.Phase(5000, 17000, 5000, 8000, Boot.SrcSys, Boot.SrcWin, Boot.SrcWin), Boot.Phases(Windows));
        // 35000 is PreOs 5000 plus WinTotal 30000.
        Assert.Equal(35000, Boot.Full(Windows));

        // No post-boot figure exists, so that phase is null and Full is null too.
        Assert.Equal(new Boot.Phase(1000, 12000, 4000, null, Boot.SrcSys, Boot.SrcOwn, Boot.SrcOwn), Boot.Phases(Own));
        Assert.Null(Boot.Full(Own));
        // 13000 is PreOs 1000 plus OwnScreen 12000; ScreenMs 15000 does not enter it.
        Assert.Equal(13000, Boot.Value(Own, Basis.Screen));
        Assert.Equal(13000, Boot.Best(Own));
    }

    [Fact]
    public void TheBasisIsAFullDesktopOnceThreeStartsHaveIt()
    {
        // Two starts with Windows' totals out of three are not enough for Basis.Full; three out of
        // four are.
        Assert.Equal(Basis.Screen, Boot.PickBasis([Windows, Windows, Own]));
        Assert.Equal(Basis.Full, Boot.PickBasis([Windows, Windows, Windows, Own]));
    }

    [Fact]
    public void TheTrendComparesThisMonthWithTheOneBefore()
    {
        // 100 days keeps every seeded timestamp positive.
        long now = 100 * Fmt.Day;
        string Trend(long[] month, long[] before)
        {
            // This month's starts sit 1, 2, … days before now, the month before's 31, 32, … days
            // before; then all are sorted oldest first.
            var starts = month.Select((ms, i) => new StartRow { Ts = now - (i + 1) * Fmt.Day, ScreenMs = ms })
                .Concat(before.Select((ms, i) => new StartRow { Ts = now - (31 + i) * Fmt.Day, ScreenMs = ms }))
                .OrderBy(s => s.Ts).ToList();
            return Boot.Trend(starts, StartKind.Cold, Basis.Screen, now);
        }

        // 20 s against 10 s reads as 10.0 s slower; one start in the month before is too few, and
        // 300 ms apart is about the same.
        Assert.StartsWith("No cold boots", Trend([], [10_000, 10_000]));
        Assert.Contains("too few", Trend([20_000, 20_000], [10_000]));
        Assert.Contains("10.0 s slower", Trend([20_000, 20_000], [10_000, 10_000]));
        Assert.Contains("10.0 s faster", Trend([10_000, 10_000], [20_000, 20_000]));
        Assert.Contains("about the same", Trend([10_000, 10_000], [10_300, 10_300]));
    }

    [Fact]
    public void SessionsEndAtTheirStopOrStayOpen()
    {
        // Starts at 1000, 2000, 3000 and 4000; a clean stop at 1500 and an approximate unexpected
        // stop at 3999.
        var h = new Hist
        {
            Starts = [new() { Ts = 1000 }, new() { Ts = 2000 }, new() { Ts = 3000 }, new() { Ts = 4000 }],
            Stops = [new() { Ts = 1500 }, new() { Ts = 3999, Kind = StopKind.Unexpected, Approx = true }],
        };

        var s = Uptime.Sessions(h, 5000);

        // The first session ends at its stop; the second has no stop before the next start, so its
        // end is unknown.
        Assert.Equal((1500L, true, false), (s[0].End, s[0].EndKnown, s[0].Running));
        Assert.Equal((null, false), (s[1].Stop, s[1].EndKnown));
        Assert.Equal((3999L, false), (s[2].Stop!.Ts, s[2].EndKnown));
        // The last session is still running: 5000 − 4000 = 1000 ms.
        Assert.Equal((1000L, true), (s[3].Length, s[3].Running));
    }
}
