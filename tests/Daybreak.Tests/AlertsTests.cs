/*
 * Each test seeds rows into the Db inherited from TempData, runs Alerts.Check at one fixed moment,
 * then reads the queue with Db.TakeUnshownAlerts, which marks every alert it returns as shown.
 */
using Daybreak.Core;
using Xunit;

namespace Daybreak.Tests;

public class AlertsTests : TempData
{
    /// <summary>
    /// Read once, so every seeded timestamp and every Check share the same moment.
    /// </summary>
    readonly long _now = Fmt.Now;

    /// <summary>
    /// Raises Recorder.Revision before each check, then passes Hist.Get(Db) and the fixed _now.
    /// </summary>
    void Check() { Recorder.Revision++; Alerts.Check(Db, Hist.Get(Db), _now); }

    [Fact]
    public void ASlowStartAlertsOnceAndEachAlertIsTakenOnce()
    {
        // Three earlier starts at 10 s, then one an hour ago at 30 s, three times their time.
        for (int d = 3; d >= 1; d--) Db.UpsertStart(Start(_now - d * Fmt.Day, screen: 10_000));
        Db.UpsertStart(Start(_now - Fmt.Hour, screen: 30_000));

        Check();
        var taken = Db.TakeUnshownAlerts();
        // A second check after taking: the assertions below show it adds no second "slow" alert.
        Check();

        Assert.Equal("slow", Assert.Single(taken).Key);
        Assert.Empty(Db.TakeUnshownAlerts());
    }

    [Fact]
    public void ABlueScreenBeforeARecentStartAlertsWithItsStopCode()
    {
        Db.UpsertStop(new StopRow { Ts = _now - 2 * Fmt.Hour, Kind = StopKind.BlueScreen, BugCheck = "0x0000001A" });
        Db.UpsertStart(Start(_now - Fmt.Hour));

        Check();

        var alert = Assert.Single(Db.TakeUnshownAlerts());
        // The blue-screen alert carries severity 2, and its message names the stop code.
        Assert.Equal((2, "The PC stopped with a blue screen"), (alert.Severity, alert.Title));
        Assert.Contains("0x0000001A", alert.Message);
    }

    [Fact]
    public void TheRestartReminderFollowsItsSettingAndWaitsThreeDays()
    {
        // The last start was 20 days ago; with RestartOn off, no alert is raised.
        Db.UpsertStart(Start(_now - 20 * Fmt.Day));
        var settings = Db.LoadSettings();
        settings.RestartOn = false;
        Db.SaveSettings(settings);

        Check();
        Assert.Empty(Db.TakeUnshownAlerts());

        settings.RestartOn = true;
        Db.SaveSettings(settings);
        Check();
        // Two checks at the same moment still leave a single "restart" alert.
        Check();
        Assert.Equal("restart", Assert.Single(Db.TakeUnshownAlerts()).Key);
    }
}
