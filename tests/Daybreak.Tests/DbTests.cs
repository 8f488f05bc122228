/*
 * Checks that a repeat upsert of a start keeps Windows' and Daybreak's columns, and that settings
 * round-trip through the state table.
 */
using Daybreak.Core;
using Xunit;

namespace Daybreak.Tests;

public class DbTests : TempData
{
    [Fact]
    public void ReadingTheLogAgainKeepsWhatWasAdded()
    {
        Db.UpsertStart(Start(1000, StartKind.Cold, screen: 9000));
        Db.SetStartWin(1000, 30000, 22000, 8000, true, "{}");
        Db.SetStartOwn(1000, 12000, 4000, 6000, "Timed in full.");

        // Same Ts, so ON CONFLICT updates only the log's own columns and leaves WinTotal,
        // WinDegraded and the Own fields alone.
        Db.UpsertStart(Start(1000, StartKind.Fast, screen: 7000));

        var s = Db.Starts().Single();
        Assert.Equal((StartKind.Fast, 7000L), (s.Kind, s.ScreenMs!.Value));
        Assert.Equal((30000L, true, 6000L, "Timed in full."), (s.WinTotal!.Value, s.WinDegraded, s.OwnSettled!.Value, s.OwnNote));
    }

    [Fact]
    public void SettingsHaveDefaultsUntilSaved()
    {
        // No "settings" row exists yet, so LoadSettings falls back to new Settings() and its
        // defaults.
        var s = Db.LoadSettings();
        Assert.Equal((true, 50, true, true, 14, "system"), (s.SlowOn, s.SlowPct, s.UnexpectedOn, s.RestartOn, s.RestartDays, s.Theme));

        s.SlowOn = false; s.SlowPct = 80; s.RestartDays = 7; s.Theme = "dark";
        Db.SaveSettings(s);

        // Read back from the JSON stored under the "settings" key.
        var back = Db.LoadSettings();
        Assert.Equal((false, 80, 7, "dark"), (back.SlowOn, back.SlowPct, back.RestartDays, back.Theme));
    }
}
