namespace Daybreak.Core;

/// <summary>Everything Daybreak has on hand, read from the database: the pages and detectors share it.</summary>
public sealed class Hist
{
    public List<StartRow> Starts = new();
    public List<StopRow> Stops = new();
    public List<SleepRow> Sleeps = new();
    public List<ChangeRow> Changes = new();
    /// <summary>The culprits recorded for each parent record, keyed by the parent and its timestamp.</summary>
    readonly Dictionary<(string Parent, long ParentTs), List<Culprit>> _blame = new();

    static int _rev = -1;
    static readonly object Gate = new();
    static Hist? _cache;

    /// <summary>The newest snapshot of the database, read again only when the recorder's revision has changed.</summary>
    public static Hist Get(Db db)
    {
        // One lock covers both the check and the rebuild, so two threads never load the database
        // at once.
        lock (Gate)
        {
            int rev = Recorder.Revision;
            // The snapshot is rebuilt only when the recorder's revision moves, so callers get the
            // same instance in between.
            if (_cache is not null && _rev == rev) return _cache;
            var h = new Hist { Starts = db.Starts(), Stops = db.Stops(), Sleeps = db.Sleeps(), Changes = db.Changes() };
            foreach (var c in db.Culprits())
            {
                // Culprits are grouped under their parent and timestamp; a parent with none gets
                // no entry.
                if (!h._blame.TryGetValue((c.Parent, c.ParentTs), out var l)) h._blame[(c.Parent, c.ParentTs)] = l = new List<Culprit>();
                l.Add(c);
            }
            _rev = rev;
            return _cache = h;
        }
    }

    public List<Culprit> Blame(string parent, long ts)
        => _blame.TryGetValue((parent, ts), out var l) ? l : new List<Culprit>();

    /// <summary>The first two culprits with their cost, and how many more there are.</summary>
    public string BlameText(string parent, long ts)
    {
        var list = Blame(parent, ts);
        if (list.Count == 0) return "";
        // Degradation is preferred as the cost, falling back to the total time.
        var text = string.Join(", ", list.Take(2).Select(c => $"{c.Label} ({Fmt.Dur(c.DegradationMs ?? c.TotalMs)})"));
        return list.Count <= 2 ? text : $"{text} +{list.Count - 2}";
    }

    /// <summary>The last shutdown between the previous start and this one.</summary>
    public StopRow? StopBefore(StartRow s)
    {
        // Lookup is by reference; a row not in Starts gives -1 and so the same window as the first
        // start.
        int i = Starts.IndexOf(s);
        // For the first start the window opens at zero, so any earlier shutdown counts.
        long after = i > 0 ? Starts[i - 1].Ts : 0;
        return Stops.LastOrDefault(x => x.Ts > after && x.Ts < s.Ts);
    }
}

/// <summary>One run of the machine, from a start to the shutdown that ended it.</summary>
public sealed class Session
{
    public StartRow Start = null!;
    public StopRow? Stop;
    public long End;                      // the shutdown, or now when the machine is still up
    public bool Running;                  // still up, measuring to now
    public long Length => End - Start.Ts;
    /// <summary>False when End is not a measured shutdown: none was recorded before the next start, or its time is approximate.</summary>
    public bool EndKnown = true;
}

public static class Uptime
{
    /// <summary>
    /// The runs of the machine in time order, each ended by the last shutdown recorded before the next start.
    /// </summary>
    public static List<Session> Sessions(Hist h, long now)
    {
        var res = new List<Session>();
        for (int i = 0; i < h.Starts.Count; i++)
        {
            var s = h.Starts[i];
            bool last = i == h.Starts.Count - 1;
            var next = last ? long.MaxValue : h.Starts[i + 1].Ts;
            // Only a shutdown strictly between this start and the next closes the session; with
            // several, the last one wins.
            StopRow? e = h.Stops.LastOrDefault(x => x.Ts > s.Ts && x.Ts < next);
            if (e is null)
                res.Add(last ? new Session { Start = s, End = now, Running = true }
                             : new Session { Start = s, End = s.Ts, EndKnown = false });   // no shutdown recorded before the next start
            else res.Add(new Session { Start = s, Stop = e, End = e.Ts, EndKnown = !e.Approx });
        }
        return res;
    }

    /// <summary>The newest full boot.</summary>
    public static StartRow? LastFullStart(Hist h) => h.Starts.LastOrDefault(s => s.Kind == StartKind.Cold);
}
