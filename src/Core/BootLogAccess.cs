using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;

namespace Daybreak.Core;

/// <summary>
/// Diagnostics-Performance is readable by administrators only, so on an ordinary account every read of it
/// is denied. <see cref="Request"/> asks Windows for approval and relaunches the program elevated, which
/// adds read access for the current account to the log's access rule.
///
/// The grant is strictly additive and keeps existing access intact.
///
/// The account is handed across as a SID on the elevated command line.
/// </summary>
public static class BootLogAccess
{
    public enum Outcome { Granted, Cancelled, Failed }

    public static bool CanRead(out string why)
    {
        why = "";
        try
        {
            using var r = new EventLogReader(new EventLogQuery(EventLogs.DiagPerf, PathType.LogName, "*"));
            // Reading one record is enough to prove access; a log with no records still returns
            // true.
            r.ReadEvent()?.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException) { why = "Windows only lets administrators read this log."; }
        catch (Exception ex)               { why = ex.Message; }
        return false;
    }

    public static Outcome Request()
    {
        try
        {
            // The SID travels rather than the account name, so the elevated process grants exactly
            // the account that asked, even if elevation runs as another user.
            var accountKey = WindowsIdentity.GetCurrent().User!.Value;
            var psi = new ProcessStartInfo(Environment.ProcessPath!, "--grant-boot-log " + accountKey)
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            // Runas through the shell opens the approval prompt; a declined prompt surfaces as
            // Win32 error 1223 and is reported as Cancelled.
            using var p = Process.Start(psi);
            if (p is null) return Outcome.Failed;
            p.WaitForExit();
            Log.Write($"Enable detailed boot data: the administrator step finished with code {p.ExitCode}.");
            // A zero exit code alone is not trusted; access is re-checked from this unelevated
            // process.
            return p.ExitCode == 0 && CanRead(out _) ? Outcome.Granted : Outcome.Failed;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        { return Outcome.Cancelled; }
        catch (Exception ex)
        { Log.Write("Enable detailed boot data: " + ex.Message); return Outcome.Failed; }
    }

    public static int Grant(string sid)
    {
        try
        {
            var account = new SecurityIdentifier(sid);
            using var cfg = new EventLogConfiguration(EventLogs.DiagPerf);
            var sddl = cfg.SecurityDescriptor;
            // Allow ACE with read access (0x1) for the account.
            var ace = "(A;;0x1;;;" + account.Value + ")";
            // If the same ACE is already present nothing is written, so repeated grants leave the
            // descriptor unchanged.
            if (sddl.Contains(ace, StringComparison.OrdinalIgnoreCase)) return 0;
            // The SACL section starts at "S:"; the new ACE goes at the end of the DACL, just before it.
            var i = sddl.IndexOf(")S:", StringComparison.Ordinal);
            // With no SACL section the ACE is appended to the end, which is then the DACL.
            cfg.SecurityDescriptor = i >= 0 ? sddl.Insert(i + 1, ace) : sddl + ace;
            cfg.SaveChanges();
            return 0;
        }
        catch (Exception ex) { Log.Write("Grant boot log access: " + ex); return 1; }
    }
}
