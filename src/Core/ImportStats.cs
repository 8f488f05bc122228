namespace Daybreak.Core;

/// <summary>
/// Counts from one import.
/// </summary>
public sealed class ImportStats
{
    public int Starts, Stops, Sleeps;
    public int WinStarts, WinStops, WinSleeps, Culprits;
    /// <summary>
    /// Whether the Diagnostics-Performance log could be read during this import; DiagPerfNote holds
    /// the reason when it could not.
    /// </summary>
    public bool DiagPerf;
    public string DiagPerfNote = "";
    public long TookMs;
}
