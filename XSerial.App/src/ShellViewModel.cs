using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using XSerial.Abstractions;
using XSerial.Core.Sessions;

namespace XSerial.App;

/// <summary>
/// The main window's data: the tabs, which share one port list, and the UI timer that drives
/// them. Each tab gets its own session over the same opener and enumerator.
/// </summary>
public sealed class ShellViewModel : INotifyPropertyChanged
{
    /// <summary>Port list refreshes, counted in timer ticks of 33 ms: about every 2 s.</summary>
    private const int PortRefreshTicks = 60;

    private readonly ISerialPortOpener _opener;
    private readonly IPortEnumerator _enumerator;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private PortSessionViewModel _selected;
    private int _tick;

    public ShellViewModel(ISerialPortOpener opener, IPortEnumerator enumerator)
    {
        _opener = opener;
        _enumerator = enumerator;
        _timer.Tick += async (_, _) =>
        {
            foreach (PortSessionViewModel tab in Tabs)
            {
                tab.Tick();
            }

            if (++_tick % PortRefreshTicks == 0)
            {
                await RefreshPortsAsync();
            }
        };
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>Program name and version, for the title and the log format guide.</summary>
    public string Version { get; } = $"xserial {typeof(ShellViewModel).Assembly.GetName().Version?.ToString(3)}";

    public ObservableCollection<PortInfo> Ports { get; } = [];

    public ObservableCollection<PortSessionViewModel> Tabs { get; } = [];

    public PortSessionViewModel Selected
    {
        get => _selected;
        set
        {
            if (_selected != value)
            {
                _selected = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>Starts the timer, which ticks every tab and refreshes the port list.</summary>
    public void Start() => _timer.Start();

    public PortSessionViewModel AddTab(PortTabSettings settings)
    {
        var tab = new PortSessionViewModel(new SerialSession(_opener, _enumerator), Ports, settings);
        tab.PortGuard = port => Guard(tab, port);
        tab.SelectPreferredPort();
        Tabs.Add(tab);
        Selected = tab;
        return tab;
    }

    public async Task CloseTabAsync(PortSessionViewModel tab)
    {
        int index = Tabs.IndexOf(tab);
        // Read first: the tab strip clears the selection as soon as the tab is removed.
        bool wasSelected = Selected == tab;
        Tabs.Remove(tab);
        if (wasSelected)
        {
            Selected = Tabs.Count == 0 ? null : Tabs[Math.Min(index, Tabs.Count - 1)];
        }

        await tab.DisposeAsync();
    }

    /// <summary>Brings the shared list in line with the enumerator, then lets each tab pick its port.</summary>
    public async Task RefreshPortsAsync()
    {
        IReadOnlyList<PortInfo> ports = await _enumerator.ListAsync(CancellationToken.None);
        foreach (PortInfo gone in Ports.Except(ports).ToList())
        {
            Ports.Remove(gone);
        }

        foreach (PortInfo added in ports.Except(Ports).ToList())
        {
            Ports.Add(added);
        }

        foreach (PortSessionViewModel tab in Tabs)
        {
            tab.SelectPreferredPort();
        }
    }

    /// <summary>Refuses a port that another tab holds.</summary>
    private string Guard(PortSessionViewModel tab, string port)
    {
        PortHolder[] holders = Tabs
            .Select(t => new PortHolder(t.Id, t.Session.Settings?.PortName ?? t.SelectedPort?.PortName, t.State))
            .ToArray();
        string holder = PortExclusivity.FindHolder(holders, port, tab.Id);
        return holder is null
            ? null
            : $"{port} 포트는 다른 탭({Tabs.First(t => t.Id == holder).Header})이 쓰고 있습니다.";
    }

    private void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
