using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace Daybreak.Core;

/// <summary>What our own watchers saw of one start. All durations are in milliseconds.</summary>
public sealed class MeasureResult
{
    public long StartTs { get; set; }
    public long? Screen { get; set; }
    public long? Desktop { get; set; }
    public long? Settled { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>
/// Times one start for itself: when the first screen appeared, when sign-in finished, and when the PC went quiet afterwards. Hibernation resumes are not timed. Read-only everywhere except SetStartOwn.
/// </summary>
public static class Measure
{
    private const long LateMs = 240_000;
    private const int CalmSeconds = 10, GiveUpSeconds = 600;
    private const double HeavyAt = 20;

    /// <param name="force">Measure even a start already on record, for the Details window. It writes nothing then, because another call for the same start must still be able to finish the job this run began.</param>
    public static MeasureResult? Run(Db db, CancellationToken stop, Action<string> status, bool force = false)
    {
        var start = db.LastStart();
        // Nothing is timed when no start is on record or it was a hibernation resume. An OwnNote
        // means this start was already measured, so an unforced run returns null rather than
        // measure it twice.
        if (start == null || start.Kind == StartKind.Hibernate || (!force && start.OwnNote != null)) return null;

        int session = Process.GetCurrentProcess().SessionId;
        var procs = Processes();
        var result = new MeasureResult { StartTs = start.Ts };
        var notes = new List<string>();

        // On a cold boot, the first screen is when Winlogon started, measured from the kernel's start.
        if (start.Kind == StartKind.Cold)
        {
            // Only a Winlogon started within five minutes after the kernel counts, and the
            // earliest wins, so a later Winlogon for another session is not taken. Example: kernel
            // at 1,000,000 and Winlogon at 1,012,500 give a first screen of 12,500 ms.
            if (procs.Where(p => p.Name == "winlogon.exe" && p.Created >= start.KernelTs && p.Created - start.KernelTs < 300_000).OrderBy(p => p.Created).Select(p => (long?)p.Created).FirstOrDefault() is { } screen)
                result.Screen = screen - start.KernelTs;
        }

        // The first sign-in Windows logged for this session after the start.
        var logon = Logon(session, start.Ts);
        if (logon == null)
        {
            notes.Add("Windows logged no sign-in for this session after the start.");
            goto write;
        }

        // Sign-in to desktop runs until Explorer started in this session.
        if (start.LogonTs.HasValue && Math.Abs(start.LogonTs.Value - logon.Value) > 5_000)
        {
            notes.Add("This was not the first sign-in after the start, so sign-in to desktop was not timed.");
            goto write;
        }
        // Explorer may be up to 2 s ahead of the logged sign-in, and the window closes five
        // minutes after it.
        if (procs.Where(p => p.Name == "explorer.exe" && p.Session == session && p.Created >= logon - 2000 && p.Created - logon < 300_000).OrderBy(p => p.Created).Select(p => (long?)p.Created).FirstOrDefault() is not { } desktop)
        {
            notes.Add("Explorer has been restarted since sign-in, so sign-in to desktop could not be timed.");
            goto write;
        }
        // Clamped at zero because Explorer may have started up to 2 s before the logged sign-in.
        result.Desktop = Math.Max(0, desktop - logon.Value);

        // Waiting for the PC to settle only makes sense shortly after sign-in, unless forced.
        long late = Fmt.Now - logon.Value;
        // LateMs is four minutes.
        if (!force && late > LateMs) { notes.Add("Desktop to settled was not timed: Daybreak opened " + Fmt.Span(late) + " after sign-in."); goto write; }

        status("Timing this start: waiting for the PC to settle…");
        if (Settle(stop) is not { } settled)
        {
            // A stopped wait writes nothing, so a later run can still time this start.
            if (stop.IsCancellationRequested) return null;
            notes.Add($"The PC had not settled {GiveUpSeconds / 60} minutes after sign-in, so desktop to settled was not timed.");
            goto write;
        }
        // Measured from Explorer's start, not from sign-in.
        result.Settled = Math.Max(0, settled - desktop);
        write:
        result.Note = notes.Count == 0 ? "Timed in full." : string.Join(" ", notes);
        if (!force)
            db.SetStartOwn(start.Ts, result.Screen, result.Desktop, result.Settled, result.Note);
        Log.Write($"Own measurement of the start at {Fmt.WhenSec(start.Ts)}: screen {Fmt.Dur(result.Screen)}, desktop {Fmt.Dur(result.Desktop)}, settled {Fmt.Dur(result.Settled)}. {result.Note}");
        return result;
    }

    private static List<(string Name, int Session, long Created)> Processes()
    {
        var list = new List<(string, int, long)>();
        try
        {
            using var search = new ManagementObjectSearcher("SELECT Name, SessionId, CreationDate FROM Win32_Process WHERE Name = 'winlogon.exe' OR Name = 'explorer.exe'");
            foreach (ManagementObject p in search.Get())
            using (p)
            {
                // Processes without a readable creation time are skipped.
                if (p["CreationDate"] is not string date) continue;
                // Names are lower-cased so the comparisons in Run match whatever case WMI reports.
                list.Add((((string)p["Name"]).ToLowerInvariant(), Convert.ToInt32(p["SessionId"]), Fmt.Unix(ManagementDateTimeConverter.ToDateTime(date))));
            }
        }
        catch (Exception e) { Log.Write("Process start times: " + e.Message); }
        // After a WMI failure the list is empty, so the screen and desktop go untimed instead of
        // failing the whole run.
        return list;
    }

    private static long? Logon(int session, long after)
    {
        // The session filter keeps out sign-ins to other sessions made after the start.
        try { return EventLogs.Read("System", EventLogs.Q("Microsoft-Windows-Winlogon", 7001)).Where(e => e.Ts >= after && e.L("TSId") == session).Select(e => (long?)e.Ts).FirstOrDefault(); }
        catch (Exception e) { Log.Write("Sign-in time: " + e.Message); return null; }
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    /// <summary>Samples CPU and disk once a second and returns the moment the PC went quiet, or null when it had not after ten minutes or the wait was stopped.</summary>
    private static long? Settle(CancellationToken stop)
    {
        PerformanceCounter? disk = null;
        // The first NextValue of a rate counter only primes it. Real readings start from the next
        // call.
        try { disk = new PerformanceCounter("PhysicalDisk", "% Idle Time", "_Total", true); disk.NextValue(); }
        catch (Exception e) { Log.Write("Disk idle counter: " + e.Message); disk = null; }
        try
        {
            // The idle time is included in the kernel time, so busy is kernel plus user minus
            // idle. Example: over one second, kernel 6,000,000, user 2,000,000 and idle 7,000,000
            // ticks give 12.5% CPU.
            GetSystemTimes(out long idle, out long kernel, out long user);
            int calm = 0;
            for (int i = 0; i < GiveUpSeconds; i++)
            {
                if (stop.WaitHandle.WaitOne(1000)) return null;
                GetSystemTimes(out long i2, out long k2, out long u2);
                long total = (k2 - kernel) + (u2 - user);
                double cpu = total <= 0 ? 0 : 100.0 * (total - (i2 - idle)) / total;
                idle = i2; kernel = k2; user = u2;
                // Without the disk counter the disk counts as idle, and only the CPU decides.
                float diskIdle = 100;
                try { if (disk != null) diskIdle = Math.Clamp(disk.NextValue(), 0, 100); } catch { }
                // A busy second starts the count again, so only CalmSeconds quiet seconds in a row
                // count. Returns when quiet began, CalmSeconds before now, not when it was confirmed.
                calm = cpu < HeavyAt && diskIdle > 80 ? calm + 1 : 0;
                if (calm >= CalmSeconds) return Fmt.Now - CalmSeconds * Fmt.Sec;
            }
            return null;
        }
        finally { disk?.Dispose(); }
    }
}
