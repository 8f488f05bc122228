namespace Daybreak.Core;

/// <summary>
/// Raises alerts for slow starts, unexpected shutdowns and overdue restarts.
/// </summary>
public static class Alerts
{
    private sealed class Marker
    {
        public long Ts { get; set; }
    }

    public static void Check(Db db, Hist h, long now)
    {
        Settings s = db.LoadSettings();
        StartRow? last = h.Starts.LastOrDefault(x => x.Ts <= now);
        if (last == null)
            return;

        // Only a start within the last 12 hours can raise the slow or unexpected alerts, so an old
        // start found on a later check is ignored.
        bool recent = now - last.Ts < 12 * Fmt.Hour;

        // The stored marker holds the timestamp of the start already judged, so each start is
        // compared at most once even when the check runs repeatedly.
        if (s.SlowOn && recent && (db.GetState<Marker>("alerted_slow")?.Ts ?? 0L) != last.Ts)
        {
            // Peers are earlier starts of the same kind in the 30 days before this one; the start
            // itself is excluded from its own average.
            List<StartRow> peers = h.Starts.Where(x => x.Kind == last.Kind && x.Ts < last.Ts && x.Ts >= last.Ts - 30 * Fmt.Day).ToList();
            // The full measure is used only when this start has it and at least three peers do;
            // otherwise every start is compared up to the sign-in screen.
            Basis basis = Boot.Full(last) != null && peers.Count(p => Boot.Full(p) != null) >= 3 ? Basis.Full : Basis.Screen;
            List<double> vals = peers.Select(p => Boot.Value(p, basis)).Where(v => v != null).Select(v => (double)v!).ToList();
            long? cur = Boot.Value(last, basis);
            if (cur != null && vals.Count >= 3)
            {
                // The marker is written before the threshold test, so a start that turns out
                // normal is also not re-examined.
                db.SetState("alerted_slow", new Marker { Ts = last.Ts });
                double avg = vals.Average();
                // With SlowPct 50 and an average of 40 s, a start must exceed 60 s to alert.
                if (cur > avg * (1 + s.SlowPct / 100.0))
                    db.AddAlert("slow", 1, "This start was slow", $"{StartKind.Name(last.Kind)} took {Fmt.Dur(cur)}, {(cur / avg - 1) * 100:0}% longer than the 30-day average of {Fmt.Dur(avg)} ({Boot.BasisText(basis)}).");
            }
        }

        if (s.UnexpectedOn && recent)
        {
            StopRow? prev = h.StopBefore(last);
            // Keyed on the stop's timestamp, so one crash alerts once even across several later
            // starts.
            if (prev != null && StopKind.IsCrash(prev.Kind) && (db.GetState<Marker>("alerted_unexpected")?.Ts ?? 0L) != prev.Ts)
            {
                db.SetState("alerted_unexpected", new Marker { Ts = prev.Ts });
                string when = prev.Approx ? "before this start" : "at " + Fmt.Local(prev.Ts).ToString("HH:mm 'on' ddd d MMM");
                db.AddAlert("unexpected", 2,
                    prev.Kind == StopKind.BlueScreen ? "The PC stopped with a blue screen" : "The PC shut down unexpectedly",
                    prev.Kind == StopKind.BlueScreen
                        ? $"Windows crashed {when} with stop code {prev.BugCheck}."
                        : $"Windows was last running {when} and was not shut down properly: a power cut, a freeze or a held power button.");
            }
        }

        if (s.RestartOn)
        {
            StartRow? full = Uptime.LastFullStart(h);
            // This alert sets no marker; the trailing 3-day value passed to AddAlert is all that
            // governs how often it repeats.
            if (full != null && now - full.Ts > s.RestartDays * Fmt.Day)
                db.AddAlert("restart", 1, "Time for a restart", $"This PC has not been fully restarted for {(now - full.Ts) / Fmt.Day} days. Shutting down with fast startup on does not count; choose Restart.", 3 * Fmt.Day);
        }
    }
}
