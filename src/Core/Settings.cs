namespace Daybreak.Core;

/// <summary>Which notifications are wanted.</summary>
public sealed class Settings
{
    public bool SlowOn { get; set; } = true;
    public int SlowPct { get; set; } = 50;
    public bool UnexpectedOn { get; set; } = true;
    public bool RestartOn { get; set; } = true;
    public int RestartDays { get; set; } = 14;
    /// <summary>"system" follows the Windows theme, "dark" and "light" pin one.</summary>
    public string Theme { get; set; } = "system";
}

public static class StartKind
{
    /// <summary>
    /// Kinds are kept as plain ints in the rows, so renumbering changes what existing values mean.
    /// </summary>
    public const int Cold = 0, Fast = 1, Hibernate = 2;
    /// <summary>
    /// Any value other than Cold or Fast is labelled as a hibernation resume.
    /// </summary>
    public static string Name(int k) => k switch { Cold => "Cold boot", Fast => "Fast startup", _ => "Resume from hibernation" };
    public static string Plural(int k) => k switch { Cold => "Cold boots", Fast => "Fast startups", _ => "Resumes from hibernation" };
}

public static class StopKind
{
    /// <summary>
    /// IsCrash depends on Unexpected and BlueScreen being the highest values. A kind added after
    /// them would count as a crash.
    /// </summary>
    public const int Shutdown = 0, Restart = 1, Fast = 2, Hibernate = 3, Unexpected = 4, BlueScreen = 5;

    public static string Name(int k) => k switch
    {
        Shutdown => "Full shutdown", Restart => "Restart", Fast => "Shutdown (fast startup)",
        Hibernate => "Hibernate", Unexpected => "Unexpected shutdown", _ => "Blue screen",
    };

    /// <summary>True when Windows did not shut the machine down itself.</summary>
    public static bool IsCrash(int k) => k >= Unexpected;
}

public static class ChangeKind
{
    public const int Update = 0, Driver = 1, Program = 2;
    public static string Name(int k) => k switch { Update => "Windows update", Driver => "Driver", _ => "Program" };
}

public sealed class StartRow
{
    public long Id, Ts, KernelTs;
    public int Kind;
    /// <summary>Milliseconds before the OS proper: firmware, boot loader and everything between the power button and the first instruction of Windows.</summary>
    public long? PreOs;
    public long? ScreenMs;
    public string? ScreenSrc;
    /// <summary>The boot diagnostics' interactive-login phase stop, if this start was recorded by them.</summary>
    public long? LogonTs;
    public long? WinTotal, WinMain, WinPost;
    public bool WinDegraded;
    public string? WinDetail;
    public long? OwnScreen, OwnDesktop, OwnSettled;
    public string? OwnNote;

    private Dictionary<string, string>? _win;
    /// <summary>
    /// Parsed once and cached, so a change to WinDetail after the first read is not seen. StopRow
    /// and SleepRow parse again on every call.
    /// </summary>
    public Dictionary<string, string> WinFields => _win ??= Json.Fields(WinDetail);
    /// <summary>
    /// A missing field or one that is not a whole number gives null.
    /// </summary>
    public long? Win(string field) => WinFields.TryGetValue(field, out var v) && long.TryParse(v, out var d) ? d : null;
}

public sealed class StopRow
{
    public long Id, Ts;
    public int Kind;
    /// <summary>True when only the System log recorded it.</summary>
    public bool Approx;
    /// <summary>When the shutdown was requested, where that is known.</summary>
    public long? RequestTs;
    public string? Process, User, Reason, ReasonCode, Comment;
    public long? LogMs;
    public long? WinTotal;
    public bool WinDegraded;
    public string? WinDetail;
    public string? BugCheck;
    /// <summary>The strongest single figure either source can offer.</summary>
    public long? Ms => WinTotal ?? LogMs;
    /// <summary>
    /// Empty when neither source has a figure.
    /// </summary>
    public string Src => WinTotal != null ? "Windows boot diagnostics" : LogMs != null ? "System log" : "";
    public Dictionary<string, string> WinFields => Json.Fields(WinDetail);
}

public sealed class SleepRow
{
    public long Id, SleepTs, WakeTs;
    public int Target;
    public long? SuspendMs, WakeMs, DriverMs, BiosMs;
    public string? WakeSource;
    /// <summary>The suspend and resume durations as the boot diagnostics recorded them.</summary>
    public long? WinSuspend, WinResume;
    public bool WinDegraded;
    public string? WinDetail;
    /// <summary>How long the machine took to come back: the wake time plus the firmware time.</summary>
    public long? TotalWake => WakeMs != null ? WakeMs.Value + BiosMs.GetValueOrDefault() : null;
    public Dictionary<string, string> WinFields => Json.Fields(WinDetail);
}

/// <summary>One diagnosed culprit: a device, driver, service or delay Windows had to wait on while starting or stopping, as named by the boot diagnostics.</summary>
public sealed class Culprit
{
    public long ParentTs;
    public int EventId;
    public string Parent = "";
    public string Name = "";
    public string Friendly = "";
    public long? TotalMs, DegradationMs;
    /// <summary>
    /// Falls back to the raw name when no friendly name was recorded.
    /// </summary>
    public string Label => Friendly != "" ? Friendly : Name;
    /// <summary>The broad class of the event, from its last two digits: 1 application, 2 driver, 3 service, 6 background optimisation, 7 and 8 group policy, 9 device, 10 session manager.</summary>
    public string What => (EventId % 100) switch
    {
        1 => "Application", 2 => "Driver", 3 => "Service", 6 => "Background optimisation",
        7 or 8 => "Group policy", 9 => "Device", 10 => "Session manager", _ => "Other",
    };
}

public sealed class ChangeRow
{
    public long Ts;
    public int Kind;
    public string Title = "", Detail = "";
}

public sealed class AlertRow
{
    public long Id, Ts;
    public int Severity;
    public string Key = "", Title = "", Message = "";
}

public static class Json
{
    public static Dictionary<string, string> Fields(string? json)
    {
        if (string.IsNullOrEmpty(json)) return new();
        // Malformed JSON, or values that are not strings, give an empty map rather than an
        // exception.
        try { return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new(); } catch { return new(); }
    }
}
