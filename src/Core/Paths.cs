/*
 * Resolves the data folder and the database, log and licence paths inside it, and appends
 * timestamped lines to a log file that restarts once it grows too large.
 */
namespace Daybreak.Core;

public static class Paths
{
    /// <summary>The data folder; the DAYBREAK_DATA_DIR environment variable overrides it.</summary>
    public static string DataDir => Environment.GetEnvironmentVariable("DAYBREAK_DATA_DIR") is { Length: > 0 } d
        ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Daybreak");
    public static string DbFile => Path.Combine(DataDir, "daybreak.db");
    public static string LogFile => Path.Combine(DataDir, "daybreak.log");
    public static string LicenceDir => Path.Combine(DataDir, "Licence");

    /// <summary>Development switch: show every screen as if the trial were over.</summary>
    public static bool DevExpired => Environment.GetEnvironmentVariable("DAYBREAK_DEV_EXPIRED") == "1";

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}

public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        // Any failure while logging is swallowed, so Write never throws to its caller.
        try
        {
            // Serialises writers within this process, so one thread's size check, delete and
            // append cannot interleave with another's.
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var info = new FileInfo(Paths.LogFile);
                // Past 2,000,000 bytes the file is deleted, and the append below starts a new one,
                // so older lines are lost.
                if (info.Exists && info.Length > 2_000_000) info.Delete();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
