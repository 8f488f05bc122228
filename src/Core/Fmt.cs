/*
 * Converts Unix-millisecond times to and from local DateTime values, and formats durations,
 * elapsed spans, timestamps and byte counts as short display text.
 */
namespace Daybreak.Core;

/// <summary>Times are Unix milliseconds throughout; these turn them into text.</summary>
public static class Fmt
{
    public const long Sec = 1000, Min = 60_000, Hour = 3_600_000, Day = 86_400_000;

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    public static long Unix(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();

    public static string Dur(double? ms)
    {
        // Null or NaN gives a placeholder, and negatives clamp to zero. For example, 125000 ms is
        // 125 s, so the minutes branch returns "2 m 05 s".
        if (ms is not { } v || double.IsNaN(v)) return "–";
        double s = Math.Max(0, v) / 1000;
        if (s < 60) return s.ToString("0.0") + " s";
        if (s < 3600) return $"{(int)(s / 60)} m {(int)(s % 60):00} s";
        return $"{(int)(s / 3600)} h {(int)(s % 3600 / 60):00} m";
    }

    public static string Span(long ms)
    {
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        // Whole days come from TotalDays, while Hours and Minutes are the remainders, so 90061000
        // ms gives "1d 1h 1m". Seconds appear only under a minute.
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h {t.Minutes}m";
        if (t.TotalHours >= 1) return $"{t.Hours}h {t.Minutes}m";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m";
        return $"{t.Seconds}s";
    }

    public static string When(long ms) => Local(ms).ToString("ddd d MMM yyyy, HH:mm");

    public static string WhenSec(long ms) => Local(ms).ToString("ddd d MMM yyyy, HH:mm:ss");

    public static string Size(double bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        int unit = 0;
        // Divides by 1024 until the value is below 1024 or the unit is TB. For example, 1536 gives
        // "1.5 KB", while 150000 gives 146.48 KB, shown as "146 KB" because values of 100 or more
        // drop the decimal.
        while (bytes >= 1024 && unit < units.Length - 1) { bytes /= 1024; unit++; }
        return bytes.ToString(unit == 0 || bytes >= 100 ? "0" : "0.0") + " " + units[unit];
    }
}
