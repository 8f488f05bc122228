/*
 * Runs a background loop that imports event-log data, times the current start once, and checks
 * alerts. It publishes progress through static fields that other threads read. Status is always
 * replaced with a new record, and Revision is bumped whenever stored data changes.
 */
namespace Daybreak.Core;

public sealed record RecorderStatus(string Text, bool Busy, bool Imported, bool DiagPerf, string DiagPerfNote, long LastImport);

/// <summary>
/// The import loop: read the event logs every 30 minutes, time the current start on the first pass, and check for alert-worthy unusualness.
/// </summary>
public sealed class Recorder
{
    private const int IntervalMs = 30 * 60_000;
    /// <summary>Bumped after each import and each new measurement, so open windows know to redraw.</summary>
    public static volatile int Revision;
    public static volatile RecorderStatus Status = new("Starting…", true, false, false, "", 0);

    private readonly AutoResetEvent _wake = new(false);
    private volatile bool _now;

    public void Wake(bool immediately = false) { _now = immediately; _wake.Set(); }

    public void Run(Db db, CancellationToken stop)
    {
        Log.Write("Recorder started.");
        bool first = true;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // A first-time read means no import has succeeded in this run and the starts table
                // is empty. It also forces the import summary into the log.
                bool fresh = !Status.Imported && db.Count("starts") == 0;
                Status = Status with { Text = fresh ? "Reading the event logs for the first time…" : "Reading the event logs…", Busy = true };
                var r = Importer.Run(db);
                Revision++;
                if (first || fresh)
                    Log.Write($"Import: {r.Starts} starts, {r.Stops} shutdowns, {r.Sleeps} sleeps from the System log in {r.TookMs} ms. Detailed boot data: "
                        + (r.DiagPerf ? $"{r.WinStarts} starts, {r.WinStops} shutdowns, {r.WinSleeps} sleeps, {r.Culprits} causes." : $"not readable ({r.DiagPerfNote})"));
                Status = new RecorderStatus("", true, true, r.DiagPerf, r.DiagPerfNote, Fmt.Now);

                if (first)
                {
                    if (Measure.Run(db, stop, text => Status = Status with { Text = text }) != null)
                        Revision++;
                    // first is cleared only after Measure.Run returns, so an exception earlier in
                    // the pass leaves it set, and the next pass tries the measurement again.
                    first = false;
                }

                Alerts.Check(db, Hist.Get(db), Fmt.Now);
                Status = Status with { Text = r.DiagPerf ? "Up to date with the event logs" : "Up to date. Detailed boot data is off", Busy = false };
            }
            catch (Exception e)
            {
                Log.Write("Recorder: " + e);
                Status = Status with { Text = "The event logs could not be read; see the log file", Busy = false };
            }

            int which = WaitHandle.WaitAny(new[] { stop.WaitHandle, _wake }, IntervalMs);
            // Index 0 is the stop token, which ends the loop. A plain Wake still waits up to 45 s
            // and ends the loop if stop fires meanwhile. Wake(true) and the 30-minute timeout go
            // straight to the next import.
            if (which == 0 || (which == 1 && !_now && stop.WaitHandle.WaitOne(45_000))) break;
            _now = false;
        }
    }
}
