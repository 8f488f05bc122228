using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Text.Json;

namespace Daybreak.Core;

/// <summary>
/// Reads the Windows event logs and the installed-programs list and writes what it finds about
/// starts, stops, sleeps, crashes, slowdowns and installed changes into the database.
/// </summary>
public static class Importer
{
    const string KernelGeneral = "Microsoft-Windows-Kernel-General";
    const string KernelBoot = "Microsoft-Windows-Kernel-Boot";
    const string KernelPower = "Microsoft-Windows-Kernel-Power";
    const string Troubleshooter = "Microsoft-Windows-Power-Troubleshooter";
    const string Winlogon = "Microsoft-Windows-Winlogon";
    const string BugCheck = "Microsoft-Windows-WER-SystemErrorReporting";

    /// <summary>Runs the whole import.</summary>
    public static ImportStats Run(Db db)
    {
        var sw = Stopwatch.StartNew();
        var st = new ImportStats();

        ImportSystem(db, st);
        ImportDiagPerf(db, st);

        // A failure while importing changes is logged and leaves the start, stop and breakdown
        // counts in place.
        try { ImportChanges(db); } catch (Exception e) { Log.Write("Import of changes: " + e.Message); }

        st.TookMs = sw.ElapsedMilliseconds;
        return st;
    }

    static List<Ev> Read(string log, string provider, params int[] ids)
    {
        // A log or provider that cannot be read yields an empty list, so one missing source does
        // not stop the rest.
        try { return EventLogs.Read(log, EventLogs.Q(provider, ids)); }
        catch (Exception e)
        {
            Log.Write($"Reading {provider} from the {log} log: {e.Message}");
            return new();
        }
    }

    // ------------------------------------------------------------------
    // The system log: when the machine started, stopped and slept, and why.
    // ------------------------------------------------------------------

    static void ImportSystem(Db db, ImportStats st)
    {
        var evs = new List<Ev>();
        evs.AddRange(Read("System", KernelGeneral, 12, 13));   // Kernel boot, Kernel shutdown
        evs.AddRange(Read("System", KernelBoot, 27, 30));       // Boot type / boot performance
        evs.AddRange(Read("System", KernelPower, 42));           // Entering sleep
        evs.AddRange(Read("System", "User32", 1074));            // The program asked for the stop
        evs.AddRange(Read("System", "EventLog", 6008));          // The previous stop was unexpected
        evs.AddRange(Read("System", Winlogon, 7001));            // Someone signed in
        // The loop below relies on time order: a stop request must come before its stop, a sign-in
        // after its start, and an unexpected-stop report after the start it looks back to.
        evs.Sort((a, b) => a.Ts.CompareTo(b.Ts));

        // Arrange the events into whole rows, working through the whole history in time order.
        var starts = new List<StartRow>();
        var stops = new List<StopRow>();

        // When each session began, by the kernel's own account.
        var sessions = evs.Where(e => e.Provider == KernelGeneral && e.Id == 12)
            .Select(e => (e.Ts, StartTime: e.Time("StartTime") ?? e.Ts)).ToList();

        // The time the firmware handed over, matched to a start by moment rather than position.
        var firmware = evs.Where(e => e.Provider == KernelBoot && e.Id == 30
                                      && e.L("ExitBootServicesExit") is > 0)
            .Select(e => (e.Ts, Exit: e.L("ExitBootServicesExit")!.Value)).ToList();

        // The last request to stop; it goes with the next stop that follows it.
        Ev? request = null;

        StopRow NewStop(long ts, int kind)
        {
            var s = new StopRow { Ts = ts, Kind = kind };

            // A stop within a quarter of an hour of the request takes its details.
            if (request is { } r && ts >= r.Ts && ts - r.Ts < 900_000)
            {
                s.RequestTs = r.Ts;
                s.Process = r.S("param1");
                s.Reason = r.S("param3");
                s.ReasonCode = r.S("param4");
                s.Comment = r.S("param6");
                s.User = r.S("param7");
                s.LogMs = ts - r.Ts;
                // A plain kernel stop turns into a restart when the request's param5 mentions
                // "restart", in any case.
                if (kind == StopKind.Shutdown && (r.S("param5") ?? "").Contains("restart", StringComparison.OrdinalIgnoreCase))
                    s.Kind = StopKind.Restart;
            }

            // The request is cleared whether or not it matched, so each request is used by at most
            // one stop, and a stale one never reaches a later stop.
            request = null;
            return s;
        }

        foreach (var ev in evs)
        {
            switch (ev.Provider, ev.Id)
            {
                case (KernelBoot, 27):
                {
                    // BootType is clamped to 0..2, so an unknown or missing value becomes 0 or 2
                    // and never goes outside the kinds the rows expect.
                    int kind = (int)Math.Clamp(ev.L("BootType") ?? 0, 0, 2);
                    var s = new StartRow { Ts = ev.Ts, Kind = kind, KernelTs = ev.Ts };

                    // For this kind of start, use the moment the session began where it lies
                    // up to 15 seconds before the event.
                    if (kind == StartKind.Cold && sessions
                        .Where(k => Math.Abs(k.Ts - ev.Ts) < 3_000)
                        .Select(k => (long?)k.StartTime).FirstOrDefault() is { } began
                        && ev.Ts - began is >= 0 and < 15_000)
                        s.KernelTs = began;

                    // The time spent before the operating system took over.
                    if (firmware.Where(f => Math.Abs(f.Ts - ev.Ts) < 3_000)
                            .Select(f => (long?)f.Exit).FirstOrDefault() is { } exit)
                        s.PreOs = exit;

                    starts.Add(s);
                    break;
                }

                case (Winlogon, 7001):
                    // Only the first sign-in after a start is kept.
                    if (starts.Count > 0)
                    {
                        var s = starts[^1];
                        if (s.LogonTs is null) s.LogonTs = ev.Ts;
                    }
                    break;

                case ("User32", 1074):
                    request = ev;
                    break;

                case (KernelGeneral, 13):
                    stops.Add(NewStop(ev.Time("StopTime") ?? ev.Ts, StopKind.Shutdown));
                    break;

                case (KernelPower, 42):
                    switch (ev.L("TargetState"))
                    {
                        case 6: stops.Add(NewStop(ev.Ts, StopKind.Fast)); break;
                        case 5: stops.Add(NewStop(ev.Ts, StopKind.Hibernate)); break;
                    }
                    break;

                case ("EventLog", 6008):
                {
                    // The only record there is of a stop nothing reported. Where the time it gives
                    // lies between the start before and the start it was reported at, that time is
                    // kept; otherwise the stop is put just before that start and marked approximate.
                    if (UnexpectedTime(ev) is { } when)
                    {
                        // This takes the last start at or before the event and less than five
                        // minutes before it. For example, a start at 1,000,000 and an event at
                        // 1,200,000 gives a gap of 200,000, which is less than 300,000, so that
                        // start is found.
                        var found = starts.LastOrDefault(s => ev.Ts - s.Ts is >= 0 and < 300_000);
                        // When the found start is the first one, the lower bound is 0, so any
                        // reported time before the start counts as lying between.
                        long before = found is null ? 0
                            : starts.LastOrDefault(s => s.Ts < found.Ts)?.Ts ?? 0;
                        // With no start found, the reported time is kept if it lies before the
                        // event. With a start found, it must lie strictly between the start before
                        // and that start. Otherwise the row falls back to one millisecond before
                        // the found start, or before the event where no start was found.
                        bool kept = found == null ? when < ev.Ts : when > before && when < found.Ts;
                        stops.Add(kept ? new StopRow { Ts = when, Kind = StopKind.Unexpected }
                                       : new StopRow { Ts = (found?.Ts ?? ev.Ts) - 1, Kind = StopKind.Unexpected, Approx = true });
                    }
                    break;
                }
            }
        }

        // Sleeping. Each wake-up event records both the time the machine slept and the time it woke.
        var sleeps = new List<SleepRow>();
        foreach (var ev in Read("System", Troubleshooter, 1))
        {
            if (ev.Time("SleepTime") is not { } slept || ev.Time("WakeTime") is not { } woke) continue;

            long target = ev.L("TargetState") ?? 0;
            // TargetState 5 or above means the machine came back through a fresh start, so the
            // timings go onto start and stop rows rather than a sleep row. Targets below 2 are
            // dropped.
            if (target >= 5)
            {
                // The machine came back through a start: the wake-up timings belong to the start
                // closest to the moment it woke.
                if (starts.Where(s => Math.Abs(s.Ts - woke) < 10_000).MinBy(s => Math.Abs(s.Ts - woke)) is { } start)
                {
                    if (ev.L("WakeDuration") is { } wd)
                    {
                        // Only a positive BIOS duration replaces the firmware time already taken
                        // from the boot event.
                        if (ev.L("BiosInitDuration") is { } bios && bios > 0) start.PreOs = bios;
                        // The screen time is the hibernation read time plus the wake duration,
                        // with a missing read time counted as 0. For example, 4,000 + 2,500 gives
                        // 6,500 ms.
                        start.ScreenMs = (ev.L("HiberReadDuration") ?? 0) + wd;
                        start.ScreenSrc = "System log";
                    }
                }

                // And the going-down timings belong to the stop closest to the moment it slept.
                if (stops.Where(s => s.Kind is StopKind.Fast or StopKind.Hibernate
                                     && Math.Abs(s.Ts - slept) < 120_000).MinBy(s => Math.Abs(s.Ts - slept)) is { } stop)
                {
                    long suspend = ev.L("SleepDuration") ?? 0;
                    long down = suspend + (ev.L("HiberWriteDuration") ?? 0);
                    // This is only set when the stop had a matching request. It is the time from
                    // the request to sleeping, floored at 0, plus the suspend and hibernation
                    // write times. For example, a request 3,000 ms before sleeping with 1,200 +
                    // 800 ms gives 5,000.
                    stop.LogMs = stop.RequestTs is { } asked ? Math.Max(0, slept - asked) + down : null;
                }
            }
            else if (target >= 2)
            {
                sleeps.Add(new SleepRow
                {
                    SleepTs = slept, WakeTs = woke, Target = (int)target,
                    SuspendMs = ev.L("SleepDuration"), WakeMs = ev.L("WakeDuration"),
                    DriverMs = ev.L("DriverInitDuration"), BiosMs = ev.L("BiosInitDuration"),
                    WakeSource = WakeSource(ev),
                });
            }
        }

        foreach (var ev in Read("System", KernelPower, 41))
        {
            // A crash is attributed to the start before it, where that start came within five
            // minutes before the event.
            if (starts.FindLastIndex(s => s.Ts <= ev.Ts) is var i and >= 0 && ev.Ts - starts[i].Ts <= 300_000)
            {
                // Stops are searched strictly between the previous start, or time 0 for the first
                // start, and this start.
                long after = i > 0 ? starts[i - 1].Ts : 0;
                var between = stops.Where(s => s.Ts > after && s.Ts < starts[i].Ts).ToList();
                var row = between.LastOrDefault(s => s.Kind == StopKind.Unexpected);
                // A stop that was already recorded of another kind in that gap means the machine
                // did stop properly, so the crash event adds nothing. Only when the gap is empty
                // is an approximate row made one millisecond before the start.
                if (row is null) { if (between.Count > 0) continue; row = new StopRow { Ts = starts[i].Ts - 1, Kind = StopKind.Unexpected, Approx = true }; stops.Add(row); }

                // A bugcheck code of 0 leaves the row as a plain unexpected stop. A non-zero code
                // is written as eight hex digits, so 0x1A becomes "0x0000001A".
                if (ev.L("BugcheckCode") is { } code and not 0) { row.Kind = StopKind.BlueScreen; row.BugCheck = $"0x{code:X8}"; }
            }
        }

        foreach (var ev in Read("System", BugCheck, 1001))
        {
            if (starts.FindLastIndex(s => s.Ts <= ev.Ts) is var i and >= 0)
            {
                long after = i > 0 ? starts[i - 1].Ts : 0;
                // This only upgrades a stop that StopKind already counts as a crash in that gap.
                // It never adds a row.
                var row = stops.Where(s => StopKind.IsCrash(s.Kind) && s.Ts > after && s.Ts < starts[i].Ts).LastOrDefault();
                if (row is not null)
                {
                    row.Kind = StopKind.BlueScreen;
                    if (ev.S("param1") is { } text) row.BugCheck = text;
                }
            }
        }

        var dwm = Read("Application", "Desktop Window Manager", 9027).Select(e => e.Ts).ToList();
        foreach (var s in starts.Where(s => s.Kind == StartKind.Cold))
        {
            // FirstOrDefault yields 0 when no screen event falls within two minutes after the
            // kernel time, and the next line treats 0 as not found.
            long shown = dwm.FirstOrDefault(t => t > s.KernelTs && t - s.KernelTs < 120_000);
            if (shown == 0) continue;
            // Skipped where the sign-in came less than five seconds after the screen.
            if (s.LogonTs is { } logon && logon - shown < 5000) continue;
            s.ScreenMs = shown - s.KernelTs;
            s.ScreenSrc = "Application log";
        }

        // All rows are written in one batch.
        db.Batch(() =>
        {
            foreach (var s in starts) db.UpsertStart(s);
            foreach (var s in stops) db.UpsertStop(s);
            foreach (var s in sleeps) db.UpsertSleep(s);
        });

        st.Starts = starts.Count; st.Stops = stops.Count; st.Sleeps = sleeps.Count;
    }

    /// <summary>
    /// "The previous stop was unexpected" (event 6008) carries the time in its binary data from
    /// offset 16: year, month, day of the week, day, hour, minute, second and millisecond.
    /// </summary>
    static long? UnexpectedTime(Ev ev)
    {
        var b = ev.Binary;
        // The time is eight 16-bit words from offset 16, which ends at byte 32. Shorter data
        // cannot hold them all.
        if (b == null || b.Length < 32) return null;
        ushort Word(int i) => BitConverter.ToUInt16(b, 16 + i * 2);
        // Word 2, the day of the week, is not used. An out-of-range field makes the DateTimeOffset
        // constructor throw, which becomes null, and the time is read as UTC.
        try { return new DateTimeOffset(Word(0), Word(1), Word(3), Word(4), Word(5), Word(6), Word(7), TimeSpan.Zero).ToUnixTimeMilliseconds(); }
        catch { return null; }
    }

    /// <summary>
    /// What woke the machine, from the wake source type and its text.
    /// </summary>
    static string WakeSource(Ev ev)
    {
        string text = (ev.S("WakeSourceText") ?? "").Trim();
        switch (ev.L("WakeSourceType"))
        {
            // A missing type and type 0 are treated alike: the text if there is any, else "Not
            // recorded".
            case null: case 0: return text == "" ? "Not recorded" : text;
            case 1: return "Power button";
            case 5: return text == "" ? "A device" : "Device: " + text;
            case 6: case 7: return text == "" ? "A timer" : "Timer: " + text;
            default: return text == "" ? $"Other (type {ev.L("WakeSourceType")})" : text;
        }
    }

    // ------------------------------------------------------------------
    // The breakdowns: what a start, a stop or a sleep was spending its time on.
    // Reading this log needs administrator rights.
    // ------------------------------------------------------------------

    /// <summary>
    /// Reads the breakdown log and writes it; where it cannot be read, says why in the counts.
    /// </summary>
    static void ImportDiagPerf(Db db, ImportStats st)
    {
        List<Ev> evs;
        try
        {
            evs = EventLogs.Read(EventLogs.DiagPerf, "*");
            st.DiagPerf = true;
        }
        catch (UnauthorizedAccessException)
        {
            // Counts stay at zero and the note explains why the breakdowns are absent.
            st.DiagPerfNote = "Windows only lets administrators read this log.";
            return;
        }
        catch (Exception e) { st.DiagPerfNote = e.Message; return; }

        ApplyDiagPerf(db, st, evs);
    }

    /// <summary>
    /// Matches a reading of the breakdown log to the starts, stops and sleeps already stored and
    /// writes their timings and the culprits behind them.
    /// </summary>
    public static void ApplyDiagPerf(Db db, ImportStats st, List<Ev> evs)
    {
        // Attached by time.
        var starts = db.Starts();
        var stops = db.Stops();
        var sleeps = db.Sleeps();
        // Parents are collected in the first pass so that culprits can be matched in the second,
        // whatever order the log returns them in.
        var parents = new List<(int Kind, string Parent, long ParentTs, long ClosedTs, Guid? Activity)>();

        db.Batch(() =>
        {
            foreach (var ev in evs)
            {
                if (ev.Id == 100)
                {
                    long anchor = ev.Time("BootStartTime") ?? ev.Ts;
                    // The start closest to when the boot began, else the last one shortly before the event.
                    var s = starts.Where(x => Math.Abs(x.KernelTs - anchor) < 180_000)
                                  .MinBy(x => Math.Abs(x.KernelTs - anchor))
                            ?? starts.LastOrDefault(x => x.Ts <= ev.Ts && ev.Ts - x.Ts < 1_800_000);
                    if (s is null) continue;

                    db.SetStartWin(s.Ts, ev.L("BootTime"), ev.L("MainPathBootTime"), ev.L("BootPostBootTime"),
                                   ev.S("BootIsDegradation") == "true", DataJson(ev));
                    // The parent is keyed by the stored start's Ts, while ClosedTs is the
                    // breakdown event's own time, which is what culprits are measured against.
                    parents.Add((1, "start", s.Ts, ev.Ts, ev.Activity));
                    st.WinStarts++;
                }
                else if (ev.Id == 200)
                {
                    long anchor = ev.Time("ShutdownEndTime") ?? ev.Ts;
                    var s = stops.Where(x => Math.Abs(x.Ts - anchor) < 180_000)
                                 .MinBy(x => Math.Abs(x.Ts - anchor))
                            ?? stops.LastOrDefault(x => x.Ts <= ev.Ts);
                    if (s is null) continue;

                    db.SetStopWin(s.Ts, ev.L("ShutdownTime"), ev.S("ShutdownIsDegradation") == "true", DataJson(ev));
                    parents.Add((2, "stop", s.Ts, ev.Ts, ev.Activity));
                    st.WinStops++;
                }
                else if (ev.Id == 300)
                {
                    // The sleep must have woken no later than one minute after the event and less
                    // than half an hour before it. The last such sleep in the stored order is
                    // taken.
                    var s = sleeps.LastOrDefault(x => x.WakeTs <= ev.Ts + 60_000 && ev.Ts - x.WakeTs < 1_800_000);
                    if (s is null) continue;
                    db.SetSleepWin(s.SleepTs, ev.L("StandbySuspendTotal"), ev.L("StandbyResumeTotal"),
                                   ev.S("StandbyIsDegradation") == "true", DataJson(ev));
                    parents.Add((3, "sleep", s.SleepTs, ev.Ts, ev.Activity));
                    st.WinSleeps++;
                }
            }

            // Ids from 101 to 399 that are not multiples of 100 are culprits, and id / 100 gives
            // the parent kind. For example, 104 gives 1 (a start) and 352 gives 3 (a sleep).
            foreach (var ev in evs.Where(e => e.Id % 100 != 0 && e.Id > 100 && e.Id < 400))
            {
                var owner = parents.Where(p => p.Kind == ev.Id / 100)
                                   .OrderBy(p => Math.Abs(p.ClosedTs - ev.Ts)).ToList();
                // A culprit goes first to a parent of the same kind that shares its activity id.
                // Otherwise it goes to the parent that closed nearest in time, if that is within
                // ten minutes. Otherwise it is dropped.
                if (owner.FindIndex(p => p.Activity != null && p.Activity == ev.Activity) is var i and >= 0) { }
                else if (owner.Count > 0 && Math.Abs(owner[0].ClosedTs - ev.Ts) < 600_000) i = 0;
                else continue;

                var (_, parent, parentTs, _, _) = owner[i];
                // The name falls back through Name, Path and FriendlyName, so a culprit row always
                // has a name.
                string name = ev.S("Name") ?? ev.S("Path") ?? ev.S("FriendlyName") ?? "(not named)";
                db.AddCulprit(new Culprit
                {
                    Parent = parent, ParentTs = parentTs, EventId = ev.Id, Name = name,
                    Friendly = ev.S("FriendlyName") ?? "", TotalMs = ev.L("TotalTime"),
                    DegradationMs = ev.L("DegradationTime"),
                });
                st.Culprits++;
            }
        });
    }

    // ------------------------------------------------------------------
    // Changes: what was installed when.
    // ------------------------------------------------------------------

    static void ImportChanges(Db db)
    {
        var changes = new List<ChangeRow>();

        // Windows components installed without an error.
        foreach (var ev in Read("Setup", "Microsoft-Windows-Servicing", 2))
        {
            // A package counts only when its intended state is "Installed" and any error code
            // given is 0. A missing error code is accepted.
            if (ev.S("IntendedPackageStateTextized") != "Installed"
                || ev.L("ErrorCode") is { } code && code != 0) continue;
            if (ev.S("PackageIdentifier") is { } pi)
                changes.Add(new ChangeRow { Ts = ev.Ts, Kind = ChangeKind.Update,
                    Title = "Windows update " + pi, Detail = "Installed by " + (ev.S("Client") ?? "Windows") + ". From the Setup log." });
        }

        foreach (var ev in Read("System", "Microsoft-Windows-WindowsUpdateClient", 19))
        {
            if (ev.S("updateTitle") is not { } title) continue;
            if (title.Contains("Security Intelligence Update", StringComparison.OrdinalIgnoreCase)
                || title.Contains("Definition Update", StringComparison.OrdinalIgnoreCase)
                || System.Text.RegularExpressions.Regex.IsMatch(title, @"^[0-9A-Z]{12}-")) continue;
            bool driver = title.Contains("driver", StringComparison.OrdinalIgnoreCase);
            changes.Add(new ChangeRow { Ts = ev.Ts, Kind = driver ? ChangeKind.Driver : ChangeKind.Update,
                Title = title, Detail = "Installed by Windows Update. From the System log." });
        }

        foreach (var ev in Read("System", "Microsoft-Windows-UserPnp", 20001))
        {
            if (ev.S("DriverName") is not { } drv) continue;
            changes.Add(new ChangeRow { Ts = ev.Ts, Kind = ChangeKind.Driver,
                Title = ("Driver installed: " + drv + " " + ev.S("DriverVersion")).TrimEnd(),
                Detail = "For " + (ev.S("DeviceInstanceID") ?? "a device") + ". From the System log." });
        }

        var driverVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ev in Read("Microsoft-Windows-Kernel-PnP/Configuration", "Microsoft-Windows-Kernel-PnP", 400))
        {
            if (ev.S("DeviceInstanceId") is not { } dev || ev.S("DriverName") is not { } name
                || ev.S("DriverVersion") is not { } ver) continue;
            string v = name + " " + ver;
            // The restart that first logged a driver has nothing before it to compare it with.
            if (driverVersions.TryGetValue(dev, out var old) && old != v)
                changes.Add(new ChangeRow { Ts = ev.Ts, Kind = ChangeKind.Driver,
                    Title = ("Driver changed: " + ev.S("DriverProvider") + " " + v).Replace("  ", " "),
                    Detail = $"Was {old}, for {dev}. From the Kernel-PnP configuration log." });
            // The version is stored on every event, so each change is compared with the one just
            // before it.
            driverVersions[dev] = v;
        }

        // Programs installed by Windows Installer without an error.
        foreach (var ev in Read("Application", "MsiInstaller", 1033))
        {
            // The fourth insertion string must be exactly "0" for the install to be kept.
            if (ev.List.Count < 4 || ev.List[3] != "0") continue;
            string product = ev.List[0];
            if (product is not { Length: > 0 }) continue;
            changes.Add(new ChangeRow { Ts = ev.Ts, Kind = ChangeKind.Program,
                Title = (product + " " + ev.List[1]).TrimEnd(),
                Detail = "Installed by Windows Installer. From the Application log." });
        }

        // Add or Remove Programs: the day only, as that is all it keeps.
        changes.AddRange(InstalledPrograms());

        db.Batch(() => { foreach (var c in changes) db.AddChange(c); });
    }

    static IEnumerable<ChangeRow> InstalledPrograms()
    {
        // Both views of the machine-wide list and the account's own. An entry listed more than
        // once with the same name, version and day is kept once.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (hive, view) in new (RegistryHive, RegistryView)[] {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default) })
        {
            RegistryKey? list = null;
            try { list = RegistryKey.OpenBaseKey(hive, view).OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall"); }
            catch { continue; }
            if (list is null) continue;
            using (list)
            {
                foreach (var name in list.GetSubKeyNames())
                {
                    ChangeRow? row = null;
                    try
                    {
                        using var k = list.OpenSubKey(name);
                        if (k?.GetValue("DisplayName") as string is not { } title || title.Trim() == "") continue;
                        if (k.GetValue("SystemComponent") is int sc && sc == 1) continue;
                        // Entries with a parent key are listed under another program and are
                        // skipped.
                        if (k.GetValue("ParentKeyName") != null) continue;
                        if (k.GetValue("InstallDate") is not string raw
                            || !DateTime.TryParseExact(raw.Trim(), "yyyyMMdd", null,
                                   System.Globalization.DateTimeStyles.None, out var d)) continue;
                        string text = (title.Trim() + " " + (k.GetValue("DisplayVersion") as string)).TrimEnd();
                        // The key is the title with version plus the raw date string. A repeat
                        // across the three registry views is therefore dropped only when all of
                        // these match.
                        if (!found.Add(text + raw)) continue;
                        // Only the day is known, so noon is used. This keeps the local day
                        // unchanged under most time-zone shifts.
                        row = new ChangeRow { Ts = Fmt.Unix(d.AddHours(12)), Kind = ChangeKind.Program,
                            Title = text,
                            Detail = "Day taken from the installed-programs list; the time of day is not recorded." };
                    }
                    catch { continue; }
                    if (row != null) yield return row;
                }
            }
        }
    }

    /// <summary>
    /// Empty values are left out of the stored JSON.
    /// </summary>
    internal static string DataJson(Ev ev) => JsonSerializer.Serialize(
        ev.Data.Where(kv => kv.Value != "").ToDictionary(kv => kv.Key, kv => kv.Value));
}
