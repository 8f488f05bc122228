// A stand-in for the maker's licensing and update library, which no registry serves, and for its
// licence server, which can't be reached from here. It never contacts a server: it runs the free
// trial for real, holds no licence, accepts no key and finds no update.
using System.Diagnostics;
using System.Globalization;

namespace Mint.Client;

public sealed class MintOptions
{
    public string ServerUrl { get; init; } = "";
    public string Product { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public DateOnly ReleasedOn { get; init; }
    public string LicencePublicKey { get; init; } = "";
    public string ReleasePublicKey { get; init; } = "";
    public int TrialDays { get; init; }
    public string DataDirectory { get; init; } = "";
}

public enum LicenceState { Trial, TrialExpired, Licensed, Grace, Revoked, VersionNotCovered }

public sealed record Licence(DateOnly UpdatesUntil, DateTimeOffset? OfflineUntil);

public sealed record LicenceStatus(LicenceState State, string Message)
{
    /// <summary>False unless GetStatus found the trial running, so a status nobody checked never lets the program run.</summary>
    public bool CanRun { get; init; }
    public int TrialDaysLeft { get; init; }
    public Licence? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
}

public enum CheckOutcome { Confirmed, Unreachable, Revoked }

public sealed record RefreshResult(LicenceStatus Status, CheckOutcome Outcome);

public sealed record ActivateResult(bool Success, LicenceStatus Status, string Message);

public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class MintUnreachableException() : Exception("The licence server could not be reached.");

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintClient(MintOptions options)
{
    // Kept in the library's own folder of the account's local data, not in DataDirectory, so a new
    // data folder or a deleted licence folder keeps the same trial.
    string TrialDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mint", options.Product);
    string TrialFile => Path.Combine(TrialDir, "trial");

    /// <summary>
    /// The free trial: the first call records today, and the trial runs for TrialDays whole days
    /// from then.
    /// </summary>
    public LicenceStatus GetStatus()
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (!File.Exists(TrialFile))
        {
            Directory.CreateDirectory(TrialDir);
            File.WriteAllText(TrialFile, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        var began = DateOnly.ParseExact(File.ReadAllText(TrialFile).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A clock set back before the first day gives no more than the whole trial.
        int left = Math.Clamp(options.TrialDays - (today.DayNumber - began.DayNumber), 0, options.TrialDays);
        return left > 0
            ? new(LicenceState.Trial, $"The free trial has {left} day{(left == 1 ? "" : "s")} left.") { TrialDaysLeft = left, CanRun = true }
            : new(LicenceState.TrialExpired, $"The {options.TrialDays}-day trial has ended.");
    }

    public Task<RefreshResult> RefreshAsync(bool force = false) => Task.FromResult(new RefreshResult(GetStatus(), CheckOutcome.Unreachable));

    /// <summary>No licence server answers here, so no key is ever accepted.</summary>
    public Task<ActivateResult> ActivateAsync(string key)
        => Task.FromResult(new ActivateResult(false, GetStatus(), "This licence key was not accepted."));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() => Task.FromException<UpdateCheck>(new MintUnreachableException());

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress)
        => Task.FromException<string>(new MintUnreachableException());

    public void LaunchInstaller(string path, UpdateInfo update) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
}
