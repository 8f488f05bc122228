using Daybreak.Core;

// Paths reads DAYBREAK_DATA_DIR at each call, and the recorder's state is static, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Daybreak.Tests;

/// <summary>A real database in a data folder of its own, as the program opens it.</summary>
public abstract class TempData : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "daybreak-test-" + Guid.NewGuid().ToString("N"));
    protected readonly Db Db;

    protected TempData()
    {
        Environment.SetEnvironmentVariable("DAYBREAK_DATA_DIR", _dir);
        Db = new Db();
        // Hist keeps its snapshot until the revision moves, so each test reads its own database.
        Recorder.Revision++;
    }

    protected static StartRow Start(long ts, int kind = StartKind.Cold, long? screen = null)
        => new() { Ts = ts, KernelTs = ts, Kind = kind, ScreenMs = screen };

    public void Dispose() => Directory.Delete(_dir, true);
}
