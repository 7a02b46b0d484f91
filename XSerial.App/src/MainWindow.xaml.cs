using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using XSerial.Abstractions;
using XSerial.Core.Display;
using XSerial.Core.Ports;
using XSerial.Core.Sessions;
using XSerial.Core.Simulation;

namespace XSerial.App;

/// <summary>
/// The tab strip, one <see cref="PortView"/> per tab, the settings pane and the status area of the
/// selected tab. The preview options run on <see cref="FakeSerialPort"/> and leave the settings
/// file alone.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly (double Width, double Height)[] ResizeSteps = [(1024, 640), (800, 560), (1600, 900), (1280, 800)];

    private readonly LaunchOptions _options;
    private readonly bool _preview;
    private readonly FakeSerialPort _fake;
    private readonly ShellViewModel _shell;
    private readonly AppSettings _settings;

    public MainWindow(LaunchOptions options)
    {
        InitializeComponent();
        _options = options;
        _preview = options.UsesFakePort || options.Split || options.ResizeTest;
        var real = new SystemSerialPort();
        _fake = options.UsesFakePort ? new FakeSerialPort(new PortInfo("COM7", "미리보기 장치")) : null;
        _shell = _fake is null ? new ShellViewModel(real, real) : new ShellViewModel(_fake, _fake);
        DataContext = _shell;
        _shell.Tabs.CollectionChanged += (_, _) => ShowViews();
        _shell.PropertyChanged += (_, _) => ShowViews();

        string error = null;
        if (_preview)
        {
            _settings = new AppSettings();
        }
        else
        {
            (_settings, error) = AppSettingsFile.Load();
        }

        PortTabSettings[] tabs = _settings.Tabs.Length == 0 ? [new PortTabSettings()] : _settings.Tabs;
        if ((options.Split || options.Duplicate) && tabs.Length < 2)
        {
            tabs = [.. tabs, new PortTabSettings()];
        }

        foreach (PortTabSettings tab in tabs)
        {
            _shell.AddTab(tab);
        }

        _shell.Selected = _shell.Tabs[0];
        if (error is not null)
        {
            _shell.Tabs[0].ShowMessage(error, true);
        }

        EscapeShortcut.Attach(this, Close);
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _shell.RefreshPortsAsync();
        _shell.Start();
        if (_fake is not null)
        {
            // The duplicate preview connects a second tab to the same port, which PortGuard refuses.
            foreach (PortSessionViewModel tab in _shell.Tabs.Take(_options.Duplicate ? 2 : 1))
            {
                _shell.Selected = tab;
                await tab.ToggleConnectionAsync();
            }

            SerialSession session = _shell.Tabs[0].Session;
            _ = Task.Run(() => FeedPreviewAsync(session));
        }

        if (_options.ResizeTest)
        {
            StepThroughSizes();
        }

        if (_options.CapturePath is not null)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            Capture(_options.CapturePath);
            Close();
        }
    }

    private void OnClosing(object sender, CancelEventArgs e)
    {
        if (!_preview)
        {
            string error = AppSettingsFile.Save(_settings with { Tabs = _shell.Tabs.Select(t => t.Snapshot()).ToArray() });
            if (error is not null)
            {
                MessageBox.Show(this, error, _shell.Version, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        foreach (PortSessionViewModel tab in _shell.Tabs)
        {
            _ = tab.DisposeAsync().AsTask();
        }
    }

    private void OnAddTab(object sender, RoutedEventArgs e) => _shell.AddTab(new PortTabSettings());

    private async void OnCloseTab(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is PortSessionViewModel tab)
        {
            await _shell.CloseTabAsync(tab);
        }
    }

    /// <summary>Keeps one view per tab; the selected one shows, or all side by side when split.</summary>
    private void ShowViews()
    {
        List<PortView> views = Views.Children.OfType<PortView>().ToList();
        foreach (PortView view in views.Where(v => !_shell.Tabs.Contains(v.DataContext)))
        {
            Views.Children.Remove(view);
        }

        foreach (PortSessionViewModel tab in _shell.Tabs.Where(t => !views.Any(v => v.DataContext == t)))
        {
            // In the split view a press inside a view selects its tab, so the settings pane and the
            // status area follow the view in use.
            var view = new PortView { DataContext = tab };
            view.PreviewMouseDown += (_, _) => _shell.Selected = tab;
            Views.Children.Add(view);
        }

        foreach (PortView view in Views.Children)
        {
            view.Visibility = _options.Split || view.DataContext == _shell.Selected ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Feeds the preview port the guide's summary lines and its plain-text lines: one every 100 ms,
    /// or without pause for the flood preview, unless the reader is a megabyte behind.
    /// </summary>
    private async Task FeedPreviewAsync(SerialSession session)
    {
        string[] lines = [.. LogFormatGuide.Examples.Select(x => x.Line), .. LogFormatGuide.Rejections.Select(x => x.Line)];
        long fed = 0;
        for (long i = 0; ; i++)
        {
            byte[] data = Encoding.UTF8.GetBytes(lines[i % lines.Length] + "\n");
            _fake.Feed(data);
            fed += data.Length;
            if (!_options.Flood)
            {
                await Task.Delay(100);
            }
            else if (fed - session.RxBytes > 1 << 20)
            {
                await Task.Delay(10);
            }
        }
    }

    private void StepThroughSizes()
    {
        int step = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            (Width, Height) = ResizeSteps[step++];
            if (step == ResizeSteps.Length)
            {
                timer.Stop();
            }
        };
        timer.Start();
    }

    /// <summary>Saves the window's content as a PNG at the screen's resolution.</summary>
    private void Capture(string path)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(Root);
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(Root.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(Root.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(Root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream file = File.Create(path);
        encoder.Save(file);
    }
}
