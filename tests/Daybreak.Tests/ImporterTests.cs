/*
 * Checks that Importer.ApplyDiagPerf puts Diagnostics-Performance totals (events 100, 200, 300) on
 * existing start, stop and sleep rows and files culprit events under their parent, even when the
 * same events are applied twice.
 */
using Daybreak.Core;
using Xunit;

namespace Daybreak.Tests;

public class ImporterTests : TempData
{
    /// <summary>
    /// A fixed Unix time in milliseconds, so the test does not depend on the clock.
    /// </summary>
    const long T0 = 1_780_000_000_000;

    /// <summary>
    /// Round-trip ISO 8601 text, the form the events' time fields take here.
    /// </summary>
    static string Iso(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToString("o");

    /// <summary>
    /// Builds an event with the given id, time, activity id and named data fields.
    /// </summary>
    static Ev Event(int id, long ts, Guid? activity, params (string Name, string Value)[] data)
    {
        var ev = new Ev { Id = id, Ts = ts, Activity = activity, Provider = "Microsoft-Windows-Diagnostics-Performance" };
        foreach (var (name, value) in data) ev.Data[name] = value;
        return ev;
    }

    [Fact]
    public void DetailedBootDataLandsOnItsRowsAndCulpritsUnderTheirParents()
    {
        var boot = Guid.NewGuid();
        // The stop comes an hour after T0, the sleep two hours after, and the wake ten minutes
        // after the sleep.
        long stopTs = T0 + 3_600_000, sleepTs = T0 + 7_200_000, wakeTs = sleepTs + 600_000;
        // The row's KernelTs equals event 100's BootStartTime, while its Ts is 20 s later.
        Db.UpsertStart(new StartRow { Ts = T0 + 20_000, KernelTs = T0 });
        Db.UpsertStop(new StopRow { Ts = stopTs });
        Db.UpsertSleep(new SleepRow { SleepTs = sleepTs, WakeTs = wakeTs, Target = 4 });
        var evs = new List<Ev>
        {
            Event(100, T0 + 120_000, boot, ("BootStartTime", Iso(T0)), ("BootTime", "30000"), ("MainPathBootTime", "22000"),
                  ("BootPostBootTime", "8000"), ("BootIsDegradation", "true"), ("Unused", "")),
            Event(200, stopTs + 90_000, null, ("ShutdownEndTime", Iso(stopTs)), ("ShutdownTime", "5000")),
            Event(300, wakeTs + 30_000, null, ("StandbySuspendTotal", "1000"), ("StandbyResumeTotal", "2000")),
            // Far from its parent in time, but it shares the boot's activity id.
            Event(101, T0 + 7_000_000, boot, ("Name", "slow.exe"), ("FriendlyName", "Slow App"), ("TotalTime", "4000"), ("DegradationTime", "1500")),
            // No activity id: the nearest shutdown takes it.
            Event(203, stopTs + 91_000, null, ("Path", @"C:\svc.dll"), ("TotalTime", "900")),
            // More than ten minutes from any sleep: dropped.
            Event(301, wakeTs + 30_000 + 700_000, null, ("Name", "late.sys")),
        };

        Importer.ApplyDiagPerf(Db, new ImportStats(), evs);
        // Applied twice: the counts and values below stay the same.
        Importer.ApplyDiagPerf(Db, new ImportStats(), evs);

        var start = Db.Starts().Single();
        Assert.Equal((30000L, 22000L, 8000L, true), (start.WinTotal!.Value, start.WinMain!.Value, start.WinPost!.Value, start.WinDegraded));
        // WinFields keeps the event's fields but not the empty "Unused".
        Assert.Equal("30000", start.WinFields["BootTime"]);
        Assert.False(start.WinFields.ContainsKey("Unused"));
        Assert.Equal(5000, Db.Stops().Single().WinTotal);
        var sleep = Db.Sleeps().Single();
        Assert.Equal((1000L, 2000L), (sleep.WinSuspend!.Value, sleep.WinResume!.Value));

        var culprits = Db.Culprits();
        // Only the two matched culprits are stored; the late 301 event is absent.
        Assert.Equal(2, culprits.Count);
        // Filed under the start's Ts, not T0; its FriendlyName appears as Label.
        Assert.Equal(("start", T0 + 20_000, "slow.exe", "Slow App", 1500L), (culprits[0].Parent, culprits[0].ParentTs, culprits[0].Name, culprits[0].Label, culprits[0].DegradationMs!.Value));
        // The Path field becomes this culprit's Name.
        Assert.Equal(("stop", stopTs, @"C:\svc.dll"), (culprits[1].Parent, culprits[1].ParentTs, culprits[1].Name));
    }
}
