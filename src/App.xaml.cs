using System.Drawing;
using Microsoft.Win32;
using WF = System.Windows.Forms;
using Daybreak.Core;
using Daybreak.Ui;
using Mint.Client;

namespace Daybreak;

public partial class App : System.Windows.Application
{
    /// <summary>The app's database, opened at startup.</summary>
    public static Db Data { get; private set; } = null!;

    readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    readonly Recorder _recorder = new();
    System.Threading.Mutex? _single;
    MainWindow? _window;
    WF.NotifyIcon? _tray;
    CancellationTokenSource? _recorderStop;
    System.Threading.Thread? _recorderThread;
    string? _themeOverride;
    bool _stoppedSaid;
    string _balloonPage = "Overview";
    int _tipRev = -1;
    bool _tipFull = true;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        // Closing the window should not stop anything.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Write("UI: " + ex.Exception);
            // Marking the exception handled keeps a UI fault from ending the process, which would
            // also end the recorder thread.
            ex.Handled = true;
        };

        // BootLogAccess.Request starts an elevated copy with these arguments and waits for its exit
        // code. It only grants the log and opens nothing, and it comes before the mutex, which the
        // running copy holds.
        int grantAt = Array.IndexOf(e.Args, "--grant-boot-log");
        if (grantAt >= 0 && grantAt + 1 < e.Args.Length)
        {
            Shutdown(BootLogAccess.Grant(e.Args[grantAt + 1]));
            return;
        }

        // The mutex is held for the whole life of the process; when "first" is false another copy
        // already owns the name, and only the --shot run continues past the next check.
        _single = new System.Threading.Mutex(true, "Local\\Daybreak.Dashboard", out var first);
        var show = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Local\\Daybreak.Dashboard.Show");
        int shotAt = Array.IndexOf(e.Args, "--shot");
        // A second copy started with --shot is let through even when one is already running, so
        // screenshots can be taken without closing the running app.
        if (!first && shotAt < 0)
        {
            // Already running: bring it forwards, do nothing else.
            show.Set();
            Shutdown();
            return;
        }

        // The recorder lives in this process, so the running copy has to hear
        // about it when somebody opens Daybreak instead of wondering why
        // nothing happened.
        if (first)
        {
            new System.Threading.Thread(() =>
            {
                // Each Set on the named event wakes this wait once, since the handle resets
                // itself; every request to open marshals ShowWindow onto the UI thread, because
                // this background thread cannot touch the window.
                while (show.WaitOne())
                    Dispatcher.BeginInvoke(new Action(ShowWindow));
            })
            { IsBackground = true }.Start();
        }

        // The database has to open before ApplyTheme reads settings from it and before the
        // recorder is started.
        Data = new Db();
        Licensing.Reload();

        int themeAt = Array.IndexOf(e.Args, "--theme");
        if (themeAt >= 0 && themeAt + 1 < e.Args.Length) _themeOverride = e.Args[themeAt + 1];
        ApplyTheme();
        SystemEvents.UserPreferenceChanged += (_, _) => Dispatcher.BeginInvoke(new Action(ApplyTheme));
        SystemEvents.PowerModeChanged += (_, a) =>
        {
            // The machine coming back is also when somebody comes back.
            if (a.Mode == PowerModes.Resume) _recorder.Wake(false);
        };

        _window = new MainWindow();

        // The window exists before the recorder starts, so the first Poll always has a window to
        // pass data to.
        if (Licensing.Full) StartRecorder();

        // Screenshot mode walks every page and writes a PNG per page,
        // with no tray icon and no notifications.
        if (shotAt >= 0 && shotAt + 1 < e.Args.Length)
        {
            Screenshots(e.Args[shotAt + 1]);
            // Returning here skips the tray, the poll timer and the licence check; Screenshots
            // shuts the app down itself when it finishes.
            return;
        }

        SetupTray();
        SettingsPage.AutostartFirstRun();

        _timer.Tick += (_, _) => Poll();
        _timer.Start();
        Poll();

        // Starting at boot should not put a window in the way. Opening the
        // app afterwards does, even if it was already running.
        if (!e.Args.Contains("--tray")) ShowWindow();

        // Not awaited on purpose: startup finishes at once, and LicenceBackground catches and logs
        // its own failures.
        LicenceBackground();
    }

    void ApplyTheme() => Kit.ApplyTheme(_themeOverride ?? Data.LoadSettings().Theme);

    async Task LicenceBackground()
    {
        try
        {
            var result = await Licensing.Client.RefreshAsync();
            Licensing.Set(result.Status);
            // The update check waits twenty seconds after the licence refresh instead of starting
            // at the same moment.
            await Task.Delay(TimeSpan.FromSeconds(20));
            var check = await Licensing.Client.CheckForUpdateAsync();
            if (check.Update is { } update)
            {
                Licensing.PendingUpdate = update;
                _balloonPage = "Licence";
                // _balloonPage tells the balloon's click handler which page to open, and the last
                // balloon shown decides it.
                _tray?.ShowBalloonTip(10000, "Daybreak " + update.Version + " is available",
                    "Open Daybreak and go to Licence to install it.", WF.ToolTipIcon.Info);
            }
        }
        catch (MintUnreachableException) { /* offline is expected */ }
        catch (Exception ex) { Log.Write("Licence check: " + ex.Message); }
    }

    /// <summary>The window has handed the download to the installer and is waiting to go.</summary>
    public static void QuitForUpdate() => ((App)Current).Quit();

    /// <summary>The dashboard's button, which does not wait out the sleep interval.</summary>
    public static void Rescan() => ((App)Current)._recorder.Wake(true);

    void ShowWindow()
    {
        _window!.Show();
        if (_window.WindowState == System.Windows.WindowState.Minimized)
            _window.WindowState = System.Windows.WindowState.Normal;
        _window.Activate();
    }

    void SetupTray()
    {
        var menu = new WF.ContextMenuStrip();
        menu.Items.Add("Open Daybreak", null, (_, _) => ShowWindow());
        menu.Items.Add("Exit", null, (_, _) => Quit());

        _tray = new WF.NotifyIcon { Text = "Daybreak", Visible = true, ContextMenuStrip = menu };
        try { _tray.Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); }
        catch { _tray.Icon = SystemIcons.Application; }
        _tray.MouseClick += (_, a) => { if (a.Button == System.Windows.Forms.MouseButtons.Left) ShowWindow(); };
        // The balloon page is read at click time, so a click on an older balloon opens the page of
        // the newest one.
        _tray.BalloonTipClicked += (_, _) => { ShowWindow(); _window!.Go(_balloonPage); };
    }

    void Quit()
    {
        _timer.Stop();
        StopRecorder();
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        // Quitting is set before Close, so the window treats this close as an exit and not as a
        // hide.
        _window!.Quitting = true;
        _window.Close();
        Shutdown();
    }

    static LiveData Read() => new()
    {
        Now = Fmt.Now,
        Status = Recorder.Status,
        Rev = Recorder.Revision,
    };

    /// <summary>
    /// End of trial: the recorder stops, exactly as if the app had been exited,
    /// until a valid key is entered. The window stays open and shows only the Licence page.
    /// </summary>
    void RunOnlyWhenLicensed()
    {
        // A thread that has stopped on its own counts as not running, so the next licensed poll
        // starts a fresh one.
        var running = _recorderThread?.IsAlive == true;

        if (Licensing.Full)
        {
            // Clearing the flag lets the stopped balloon show again if the licence lapses later.
            _stoppedSaid = false;
            if (!running) StartRecorder();
            return;
        }

        if (running)
        {
            StopRecorder();
            Log.Write("Stopped: " + Licensing.Status.Message);
        }

        // The stopped balloon is shown once per lapse, not on every two-second poll.
        if (_stoppedSaid) return;
        _stoppedSaid = true;

        _balloonPage = "Licence";
        _tray?.ShowBalloonTip(15000, "Daybreak has stopped",
            Licensing.Status.State == LicenceState.TrialExpired
                ? "The 14-day trial has ended. Open Daybreak and enter a licence key to keep recording this PC's starts and shutdowns."
                : "This PC's licence needs attention. Open Daybreak to sort it out.",
            WF.ToolTipIcon.Warning);
        Log.Write("Notification shown: Daybreak has stopped");
    }

    void Poll()
    {
        try
        {
            var d = Read();

            RunOnlyWhenLicensed();

            _window?.OnData(d);

            var full = Licensing.Full;
            // The tooltip is rebuilt only when the recorder revision or the licence state changes,
            // and not on every tick.
            if (_tray != null && (d.Rev != _tipRev || full != _tipFull))
            {
                _tipRev = d.Rev;
                _tipFull = full;
                var last = Hist.Get(Data).Starts.LastOrDefault();
                var tip = full
                    ? last != null
                        ? $"Daybreak  ·  last start {Fmt.Dur(Boot.Best(last))}  ·  {StartKind.Name(last.Kind).ToLowerInvariant()}, {Fmt.Local(last.Ts):d MMM HH:mm}"
                        : "Daybreak"
                    : "Daybreak  ·  stopped, a licence is needed";
                // Tooltip text is cut to 120 characters so that a long start summary still fits.
                _tray.Text = tip.Length > 120 ? tip[..120] : tip;
            }

            // Alerts are taken whether or not they are shown, so alerts that are older than an
            // hour or that come in while unlicensed are dropped for good, and at
            // most the two newest are shown.
            foreach (var a in Data.TakeUnshownAlerts().Where(a => Licensing.Full && d.Now - a.Ts < Fmt.Hour).TakeLast(2))
            {
                // Both the "unexpected" key and any unknown key open the Uptime page.
                _balloonPage = a.Key switch { "slow" => "Startups", "unexpected" => "Uptime", _ => "Uptime" };
                _tray?.ShowBalloonTip(10000, a.Title, a.Message,
                    a.Severity >= 2 ? WF.ToolTipIcon.Error : WF.ToolTipIcon.Warning);
                Log.Write("Notification shown: " + a.Title);
            }
        }
        catch (Exception ex) { Log.Write("Poll: " + ex.Message); }
    }

    void StartRecorder()
    {
        // Each start gets a new token source, so a cancelled token from an earlier run cannot stop
        // the new thread.
        _recorderStop = new CancellationTokenSource();
        var token = _recorderStop.Token;
        _recorderThread = new System.Threading.Thread(() => _recorder.Run(Data, token))
        { IsBackground = true, Name = "Daybreak recorder" };
        _recorderThread.Start();
    }

    void StopRecorder()
    {
        _recorderStop?.Cancel();
        // Waits at most three seconds; a recorder still running after that is a background thread
        // and does not keep the process alive.
        _recorderThread?.Join(3000);
    }

    async void Screenshots(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            _window!.Show();
            // Waits up to 120 × 500 ms = 60 s for the recorder to report its import as done, then
            // carries on either way.
            for (int i = 0; i < 120 && !Recorder.Status.Imported; i++) await Task.Delay(500);
            await Task.Delay(1500);   // let the charts animate in

            foreach (var key in _window.PageKeys.ToList())
            {
                _window.Go(key);
                // Fresh data is pushed after each page change, because the poll timer never runs
                // in screenshot mode.
                _window.OnData(Read());
                await Task.Delay(700);
                Capture(Path.Combine(folder, key + ".png"));

                // Pages that can show a detail pane also get a second shot
                // with that pane open.
                if (_window.DemoDetail())
                {
                    await Task.Delay(700);
                    Capture(Path.Combine(folder, key + "-detail.png"));
                }
            }
        }
        catch (Exception ex) { Log.Write("Screenshots: " + ex); }
        // Reached after both success and failure, so a screenshot run always exits.
        StopRecorder();
        _window!.Quitting = true;
        Shutdown();
    }

    void Capture(string file)
    {
        var content = (System.Windows.FrameworkElement)_window!.Content!;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(content);
        // Pixel size is layout size times the DPI scale; for example 800 × 600 at 150% gives a
        // 1200 × 900 bitmap.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)(content.ActualWidth * dpi.DpiScaleX), (int)(content.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(content);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var f = File.Create(file);
        enc.Save(f);
    }
}

public static class Licensing
{
    public const string ServerUrl = "https://ralsatia.com";
    public const string Product = "daybreak";
    /// <summary>The public half of the key licences are signed with.</summary>
    const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";

    /// <summary>The public half of the key releases are signed with.</summary>
    const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";

    /// <summary>How long a PC can run on the free trial before it needs a licence.</summary>
    public const int TrialDays = 14;

    /// <summary>The release this copy was built as.</summary>
    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    static MintClient? _client;

    public static readonly DateOnly ReleasedOn = new(2026, 10, 10);

    static LicenceStatus _status = new(LicenceState.Trial, "Looking up your licence.");
    static long _statusAt;

    public static event Action? Changed;

    /// <summary>Where a licence is bought.</summary>
    public static string StoreUrl => ServerUrl + "/p/" + Product;
    public static string ManageUrl => ServerUrl + "/licence";

    /// <summary>Set when the page answered with a release newer than this one.</summary>
    public static UpdateInfo? PendingUpdate { get; set; }

    /// <summary>
    /// The client is built lazily on first use, after every option it needs is a compile-time
    /// constant or ready.
    /// </summary>
    public static MintClient Client => _client ??= new MintClient(new MintOptions
    {
        ServerUrl = ServerUrl,
        Product = Product,
        AppVersion = Version,
        ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey,
        TrialDays = TrialDays,
        DataDirectory = Core.Paths.LicenceDir,
    });

    /// <summary>
    /// Kept for a minute, so frequent reads do not go back to disk each time.
    /// </summary>
    public static LicenceStatus Status
    {
        get
        {
            // With a 60,000 ms gap, reads within a minute return the cached status; TickCount64 is
            // monotonic, so a change to the clock does not affect the cache.
            if (Environment.TickCount64 - _statusAt >= 60_000) Reload();
            return _status;
        }
    }

    /// <summary>Whether the recorder may run.</summary>
    public static bool Full => Status.CanRun && !Core.Paths.DevExpired;

    public static void Reload()
    {
        // The time is stamped before the read, so a failing read is not retried before a minute
        // has passed and the old status stays in use.
        _statusAt = Environment.TickCount64;
        try { _status = Client.GetStatus(); }
        catch (Exception ex) { Core.Log.Write("Licence: " + ex.Message); }
    }

    /// <summary>Takes the answer of a background check.</summary>
    public static void Set(LicenceStatus status)
    {
        _status = status;
        _statusAt = Environment.TickCount64;
        // Set raises Changed but Reload does not, so only background answers notify listeners.
        Changed?.Invoke();
    }

    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.TrialExpired => "Trial ended",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.Grace => "Licence needs a check",
        LicenceState.VersionNotCovered => "Version not covered",
        _ => s.State.ToString(),
    };
}
