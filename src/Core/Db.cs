using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Daybreak.Core;

/// <summary>
/// Daybreak's database, a SQLite file at <see cref="Paths.DbFile"/>. The recorder's thread and the
/// UI thread share one Db, so every member takes the same lock, and Batch holds it across its action.
/// </summary>
public sealed class Db
{
    // Nothing is ever deleted: the history outlives Windows' own logs. Ts (SleepTs for sleeps) is
    // each row's key, since the importer reads the whole log again every half hour.
    const string Schema = """
        CREATE TABLE IF NOT EXISTS starts (Ts INTEGER NOT NULL UNIQUE, KernelTs INTEGER NOT NULL, Kind INTEGER NOT NULL,
            PreOs INTEGER, ScreenMs INTEGER, ScreenSrc TEXT, LogonTs INTEGER,
            WinTotal INTEGER, WinMain INTEGER, WinPost INTEGER, WinDegraded INTEGER NOT NULL DEFAULT 0, WinDetail TEXT,
            OwnScreen INTEGER, OwnDesktop INTEGER, OwnSettled INTEGER, OwnNote TEXT);
        CREATE TABLE IF NOT EXISTS stops (Ts INTEGER NOT NULL UNIQUE, Kind INTEGER NOT NULL, Approx INTEGER NOT NULL,
            RequestTs INTEGER, Process TEXT, User TEXT, Reason TEXT, ReasonCode TEXT, Comment TEXT, LogMs INTEGER, BugCheck TEXT,
            WinTotal INTEGER, WinDegraded INTEGER NOT NULL DEFAULT 0, WinDetail TEXT);
        CREATE TABLE IF NOT EXISTS sleeps (SleepTs INTEGER NOT NULL UNIQUE, WakeTs INTEGER NOT NULL, Target INTEGER NOT NULL,
            SuspendMs INTEGER, WakeMs INTEGER, DriverMs INTEGER, BiosMs INTEGER, WakeSource TEXT,
            WinSuspend INTEGER, WinResume INTEGER, WinDegraded INTEGER NOT NULL DEFAULT 0, WinDetail TEXT);
        CREATE TABLE IF NOT EXISTS culprits (Parent TEXT NOT NULL, ParentTs INTEGER NOT NULL, EventId INTEGER NOT NULL,
            Name TEXT NOT NULL, Friendly TEXT NOT NULL, TotalMs INTEGER, DegradationMs INTEGER, UNIQUE (Parent, ParentTs, EventId, Name));
        CREATE TABLE IF NOT EXISTS changes (Ts INTEGER NOT NULL, Kind INTEGER NOT NULL, Title TEXT NOT NULL, Detail TEXT NOT NULL,
            UNIQUE (Ts, Kind, Title));
        CREATE TABLE IF NOT EXISTS state (Name TEXT PRIMARY KEY, Value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS alerts (Key TEXT NOT NULL, Ts INTEGER NOT NULL, Severity INTEGER NOT NULL,
            Title TEXT NOT NULL, Message TEXT NOT NULL, Shown INTEGER NOT NULL DEFAULT 0);
        """;

    readonly object _gate = new();
    readonly SqliteConnection _con;
    SqliteTransaction? _tx;

    public Db()
    {
        Paths.EnsureDataDir();
        _con = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _con.Open();
        Run(Schema);
    }

    public static long FileSize() => new FileInfo(Paths.DbFile) is { Exists: true } f ? f.Length : 0;

    /// <summary>Runs the action in one transaction, holding the lock throughout.</summary>
    public void Batch(Action action)
    {
        lock (_gate)
        {
            _tx = _con.BeginTransaction();
            // Disposing a transaction that was not committed rolls it back.
            try { action(); _tx.Commit(); }
            finally { _tx.Dispose(); _tx = null; }
        }
    }

    // ---- reading, oldest first: Hist, the pages and the detectors rely on time order ----

    public List<StartRow> Starts() => Query("SELECT rowid, * FROM starts ORDER BY Ts", ReadStart);
    public StartRow? LastStart() => Query("SELECT rowid, * FROM starts ORDER BY Ts DESC LIMIT 1", ReadStart).FirstOrDefault();

    public List<StopRow> Stops() => Query("SELECT rowid, * FROM stops ORDER BY Ts", r => new StopRow
    {
        Id = r.GetInt64(0), Ts = N(r, "Ts")!.Value, Kind = (int)N(r, "Kind")!.Value, Approx = N(r, "Approx") == 1,
        RequestTs = N(r, "RequestTs"), Process = S(r, "Process"), User = S(r, "User"), Reason = S(r, "Reason"),
        ReasonCode = S(r, "ReasonCode"), Comment = S(r, "Comment"), LogMs = N(r, "LogMs"), BugCheck = S(r, "BugCheck"),
        WinTotal = N(r, "WinTotal"), WinDegraded = N(r, "WinDegraded") == 1, WinDetail = S(r, "WinDetail"),
    });

    public List<SleepRow> Sleeps() => Query("SELECT rowid, * FROM sleeps ORDER BY SleepTs", r => new SleepRow
    {
        Id = r.GetInt64(0), SleepTs = N(r, "SleepTs")!.Value, WakeTs = N(r, "WakeTs")!.Value, Target = (int)N(r, "Target")!.Value,
        SuspendMs = N(r, "SuspendMs"), WakeMs = N(r, "WakeMs"), DriverMs = N(r, "DriverMs"), BiosMs = N(r, "BiosMs"),
        WakeSource = S(r, "WakeSource"), WinSuspend = N(r, "WinSuspend"), WinResume = N(r, "WinResume"),
        WinDegraded = N(r, "WinDegraded") == 1, WinDetail = S(r, "WinDetail"),
    });

    public List<ChangeRow> Changes() => Query("SELECT * FROM changes ORDER BY Ts, rowid", r => new ChangeRow
    {
        Ts = N(r, "Ts")!.Value, Kind = (int)N(r, "Kind")!.Value, Title = S(r, "Title")!, Detail = S(r, "Detail")!,
    });

    /// <summary>In the order they were stored, which is the order Windows logged them in.</summary>
    public List<Culprit> Culprits() => Query("SELECT * FROM culprits ORDER BY rowid", r => new Culprit
    {
        Parent = S(r, "Parent")!, ParentTs = N(r, "ParentTs")!.Value, EventId = (int)N(r, "EventId")!.Value,
        Name = S(r, "Name")!, Friendly = S(r, "Friendly")!, TotalMs = N(r, "TotalMs"), DegradationMs = N(r, "DegradationMs"),
    });

    /// <summary>The table name is always one of the callers' own constants, never input.</summary>
    public long Count(string table) => Query("SELECT COUNT(*) FROM " + table, r => r.GetInt64(0))[0];

    // ---- the System log's rows: a repeat read updates its own fields and keeps Windows' and Daybreak's figures ----

    public void UpsertStart(StartRow s) => Run("""
        INSERT INTO starts (Ts, KernelTs, Kind, PreOs, ScreenMs, ScreenSrc, LogonTs) VALUES ($1, $2, $3, $4, $5, $6, $7)
        ON CONFLICT (Ts) DO UPDATE SET KernelTs = excluded.KernelTs, Kind = excluded.Kind, PreOs = excluded.PreOs,
            ScreenMs = excluded.ScreenMs, ScreenSrc = excluded.ScreenSrc, LogonTs = excluded.LogonTs
        """, s.Ts, s.KernelTs, s.Kind, s.PreOs, s.ScreenMs, s.ScreenSrc, s.LogonTs);

    public void UpsertStop(StopRow s) => Run("""
        INSERT INTO stops (Ts, Kind, Approx, RequestTs, Process, User, Reason, ReasonCode, Comment, LogMs, BugCheck)
        VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11)
        ON CONFLICT (Ts) DO UPDATE SET Kind = excluded.Kind, Approx = excluded.Approx, RequestTs = excluded.RequestTs,
            Process = excluded.Process, User = excluded.User, Reason = excluded.Reason, ReasonCode = excluded.ReasonCode,
            Comment = excluded.Comment, LogMs = excluded.LogMs, BugCheck = excluded.BugCheck
        """, s.Ts, s.Kind, s.Approx, s.RequestTs, s.Process, s.User, s.Reason, s.ReasonCode, s.Comment, s.LogMs, s.BugCheck);

    public void UpsertSleep(SleepRow s) => Run("""
        INSERT INTO sleeps (SleepTs, WakeTs, Target, SuspendMs, WakeMs, DriverMs, BiosMs, WakeSource) VALUES ($1, $2, $3, $4, $5, $6, $7, $8)
        ON CONFLICT (SleepTs) DO UPDATE SET WakeTs = excluded.WakeTs, Target = excluded.Target, SuspendMs = excluded.SuspendMs,
            WakeMs = excluded.WakeMs, DriverMs = excluded.DriverMs, BiosMs = excluded.BiosMs, WakeSource = excluded.WakeSource
        """, s.SleepTs, s.WakeTs, s.Target, s.SuspendMs, s.WakeMs, s.DriverMs, s.BiosMs, s.WakeSource);

    // ---- Windows' own figures, and Daybreak's ----

    public void SetStartWin(long ts, long? total, long? main, long? post, bool degraded, string detailJson)
        => Run("UPDATE starts SET WinTotal = $2, WinMain = $3, WinPost = $4, WinDegraded = $5, WinDetail = $6 WHERE Ts = $1",
               ts, total, main, post, degraded, detailJson);

    public void SetStopWin(long ts, long? total, bool degraded, string detailJson)
        => Run("UPDATE stops SET WinTotal = $2, WinDegraded = $3, WinDetail = $4 WHERE Ts = $1", ts, total, degraded, detailJson);

    public void SetSleepWin(long sleepTs, long? suspend, long? resume, bool degraded, string detailJson)
        => Run("UPDATE sleeps SET WinSuspend = $2, WinResume = $3, WinDegraded = $4, WinDetail = $5 WHERE SleepTs = $1",
               sleepTs, suspend, resume, degraded, detailJson);

    public void SetStartOwn(long ts, long? screen, long? desktop, long? settled, string note)
        => Run("UPDATE starts SET OwnScreen = $2, OwnDesktop = $3, OwnSettled = $4, OwnNote = $5 WHERE Ts = $1",
               ts, screen, desktop, settled, note);

    /// <summary>Stored once however often the import repeats: the same parent, parent time, event id and name.</summary>
    public void AddCulprit(Culprit c) => Run("""
        INSERT OR IGNORE INTO culprits (Parent, ParentTs, EventId, Name, Friendly, TotalMs, DegradationMs) VALUES ($1, $2, $3, $4, $5, $6, $7)
        """, c.Parent, c.ParentTs, c.EventId, c.Name, c.Friendly, c.TotalMs, c.DegradationMs);

    /// <summary>Stored once however often the import repeats: the same time, kind and title.</summary>
    public void AddChange(ChangeRow c)
        => Run("INSERT OR IGNORE INTO changes (Ts, Kind, Title, Detail) VALUES ($1, $2, $3, $4)", c.Ts, c.Kind, c.Title, c.Detail);

    // ---- small values kept as JSON ----

    public T? GetState<T>(string key)
        => Query("SELECT Value FROM state WHERE Name = $1", r => r.GetString(0), key) is [var json] ? JsonSerializer.Deserialize<T>(json) : default;

    public void SetState<T>(string key, T value)
        => Run("INSERT INTO state (Name, Value) VALUES ($1, $2) ON CONFLICT (Name) DO UPDATE SET Value = excluded.Value",
               key, JsonSerializer.Serialize(value));

    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();

    public void SaveSettings(Settings s) => SetState("settings", s);

    // ---- alerts ----

    /// <summary>
    /// Stamped now and not yet shown. With repeatAfterMs above 0, nothing is added while an alert
    /// with the same key is younger than that.
    /// </summary>
    public void AddAlert(string key, int severity, string title, string message, long repeatAfterMs = 0)
    {
        lock (_gate)
        {
            long now = Fmt.Now;
            if (repeatAfterMs > 0 && Query("SELECT 1 FROM alerts WHERE Key = $1 AND Ts > $2", r => 1, key, now - repeatAfterMs).Count > 0) return;
            Run("INSERT INTO alerts (Key, Ts, Severity, Title, Message) VALUES ($1, $2, $3, $4, $5)", key, now, severity, title, message);
        }
    }

    /// <summary>The alerts not taken yet, oldest first; each is marked so that it comes back once.</summary>
    public List<AlertRow> TakeUnshownAlerts()
    {
        lock (_gate)
        {
            var list = Query("SELECT rowid, * FROM alerts WHERE Shown = 0 ORDER BY Ts, rowid", r => new AlertRow
            {
                Id = r.GetInt64(0), Ts = N(r, "Ts")!.Value, Severity = (int)N(r, "Severity")!.Value,
                Key = S(r, "Key")!, Title = S(r, "Title")!, Message = S(r, "Message")!,
            });
            Run("UPDATE alerts SET Shown = 1 WHERE Shown = 0");
            return list;
        }
    }

    // ---- plumbing ----

    static StartRow ReadStart(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), Ts = N(r, "Ts")!.Value, KernelTs = N(r, "KernelTs")!.Value, Kind = (int)N(r, "Kind")!.Value,
        PreOs = N(r, "PreOs"), ScreenMs = N(r, "ScreenMs"), ScreenSrc = S(r, "ScreenSrc"), LogonTs = N(r, "LogonTs"),
        WinTotal = N(r, "WinTotal"), WinMain = N(r, "WinMain"), WinPost = N(r, "WinPost"), WinDegraded = N(r, "WinDegraded") == 1,
        WinDetail = S(r, "WinDetail"), OwnScreen = N(r, "OwnScreen"), OwnDesktop = N(r, "OwnDesktop"),
        OwnSettled = N(r, "OwnSettled"), OwnNote = S(r, "OwnNote"),
    };

    static long? N(SqliteDataReader r, string column) => r.GetOrdinal(column) is var i && r.IsDBNull(i) ? null : r.GetInt64(i);
    static string? S(SqliteDataReader r, string column) => r.GetOrdinal(column) is var i && r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>Values go in as parameters $1, $2, … in order; a null becomes NULL.</summary>
    SqliteCommand Command(string sql, object?[] args)
    {
        var c = _con.CreateCommand();
        c.CommandText = sql;
        // Inside a Batch every command has to join its transaction.
        c.Transaction = _tx;
        for (int i = 0; i < args.Length; i++) c.Parameters.AddWithValue("$" + (i + 1), args[i] ?? DBNull.Value);
        return c;
    }

    void Run(string sql, params object?[] args)
    {
        lock (_gate) { using var c = Command(sql, args); c.ExecuteNonQuery(); }
    }

    List<T> Query<T>(string sql, Func<SqliteDataReader, T> row, params object?[] args)
    {
        lock (_gate)
        {
            using var c = Command(sql, args);
            using var r = c.ExecuteReader();
            var list = new List<T>();
            while (r.Read()) list.Add(row(r));
            return list;
        }
    }
}
