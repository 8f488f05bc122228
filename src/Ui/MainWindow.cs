using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Daybreak.Core;

namespace Daybreak.Ui;

/// <summary>The dashboard: one entry a page in the side column, the recorder's status under them, and the current page beside it.</summary>
public sealed class MainWindow : Window
{
    readonly Dictionary<string, PageBase> _pages = new()
    {
        ["Overview"] = new OverviewPage(), ["Startups"] = new StartupsPage(), ["Shutdowns"] = new ShutdownsPage(),
        ["Sleep"] = new SleepPage(), ["Uptime"] = new UptimePage(), ["Settings"] = new SettingsPage(), ["Licence"] = new LicencePage(),
    };
    readonly Dictionary<string, Border> _entries = new();
    readonly ScrollViewer _view = new() { Background = Kit.Bg, Padding = new(24), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly TextBlock _status = Kit.T("", 12, Kit.Faint, wrap: true);
    string _key = "Overview";
    // A page shown before the first poll still gets this moment's figures.
    LiveData _data = new() { Now = Fmt.Now, Rev = Recorder.Revision };

    /// <summary>Set before Close when the app exits; otherwise closing only hides the window.</summary>
    public bool Quitting;

    public IEnumerable<string> PageKeys => _pages.Keys;

    public MainWindow()
    {
        Title = "Daybreak";
        Width = 1280; Height = 860; MinWidth = 900; MinHeight = 560;
        Background = Kit.Bg;

        var list = new StackPanel { Margin = new(12, 20, 12, 0) };
        foreach (var (key, page) in _pages)
        {
            var entry = new Border { Child = Kit.T(page.Title, 14), Padding = new(12, 8, 12, 8), CornerRadius = new(6), Cursor = System.Windows.Input.Cursors.Hand };
            entry.MouseLeftButtonUp += (_, _) => Go(key);
            _entries[key] = entry;
            list.Children.Add(entry);
        }
        _status.Margin = new(24, 12, 16, 20);
        var side = new DockPanel { Width = 210, Background = Kit.Side };
        DockPanel.SetDock(_status, Dock.Bottom);
        side.Children.Add(_status);
        side.Children.Add(list);

        var root = new DockPanel();
        DockPanel.SetDock(side, Dock.Left);
        root.Children.Add(side);
        root.Children.Add(_view);
        Content = root;

        Kit.Navigate = Go;
        Go(_key);
    }

    public void Go(string key)
    {
        // Without a licence only the Licence page is in reach, whoever asks for another: the
        // tray's balloons, Kit.Navigate and --shot all come through here.
        if (!Licensing.Full) key = "Licence";
        _key = key;
        _view.Content = _pages[key];
        _view.ScrollToTop();
        foreach (var (k, entry) in _entries) entry.Background = k == key ? Kit.Panel2 : Brushes.Transparent;
        ShowEntries();
        _pages[key].Shown();
        _pages[key].Update(_data);
    }

    public void OnData(LiveData d)
    {
        _data = d;
        _status.Text = d.Status.Text;
        // A lapse takes the window to the Licence page; a licence brings the other entries back on
        // this poll, while the page shown stays until another is picked.
        if (!Licensing.Full && _key != "Licence") { Go("Licence"); return; }
        ShowEntries();
        _pages[_key].Update(d);
    }

    void ShowEntries()
    {
        foreach (var (k, entry) in _entries)
            entry.Visibility = Licensing.Full || k == "Licence" ? Visibility.Visible : Visibility.Collapsed;
    }

    public bool DemoDetail() => _pages[_key].DemoDetail();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing the window stops nothing: the recorder and the tray carry on until Exit.
        if (!Quitting) { e.Cancel = true; Hide(); }
        base.OnClosing(e);
    }
}
