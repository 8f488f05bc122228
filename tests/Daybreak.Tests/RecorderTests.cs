/*
 * Runs a real Recorder pass on its own thread, where no event log can be read, and checks
 * Measure's note on the newest start.
 */
using Daybreak.Core;
using Xunit;

namespace Daybreak.Tests;

public class RecorderTests : TempData
{
    [Fact]
    public void OnePassEndsImportedWithoutDetailedDataAndCancellingEndsTheLoop()
    {
        // Remembered so that the assertions can show the pass raised it.
        int revision = Recorder.Revision;
        using var stop = new CancellationTokenSource();
        var thread = new Thread(() => new Recorder().Run(Db, stop.Token));
        thread.Start();
        // Polls every 100 ms, up to 30 s, until a pass has finished importing and is not busy.
        for (int i = 0; i < 300 && !(Recorder.Status.Imported && !Recorder.Status.Busy); i++) Thread.Sleep(100);

        // Taken before cancelling, so the assertions see the finished pass.
        var status = Recorder.Status;
        stop.Cancel();

        // The event logs can't be read here, so the pass imports nothing and says why.
        Assert.True(status.Imported);
        Assert.False(status.DiagPerf);
        Assert.NotEqual("", status.DiagPerfNote);
        Assert.Equal("Up to date. Detailed boot data is off", status.Text);
        Assert.NotEqual(revision, Recorder.Revision);
        // Cancelling must end Run within five seconds.
        Assert.True(thread.Join(5000));
    }

    [Fact]
    public void MeasureNotesTheNewestStartOnce()
    {
        Db.UpsertStart(Start(Fmt.Now - 2 * Fmt.Day));
        Db.UpsertStart(Start(Fmt.Now - Fmt.Hour));

        // The first run returns a result; the second returns null because the newest start already
        // has its note.
        Assert.NotNull(Measure.Run(Db, CancellationToken.None, _ => { }));
        Assert.Null(Measure.Run(Db, CancellationToken.None, _ => { }));

        var starts = Db.Starts();
        // Only the newest start gets a note; the older one stays null.
        Assert.Null(starts[0].OwnNote);
        Assert.Equal("Windows logged no sign-in for this session after the start.", starts[1].OwnNote);
    }
}
