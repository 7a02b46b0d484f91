/*
 * Wraps one SerialSession for the windows that bind to it. It holds the port, speed, frame, flow
 * and send choices, turns them into SerialSettings to connect, and composes bytes to send. On each
 * Tick it pulls new records from the session store into a text or hex display builder and feeds
 * new text lines into the LogSummary. Header, state colour, metrics and control-line text are
 * re-derived from the session on every tick, with metrics only on every 8th. _lastSequence marks
 * how far the store has been read; Clear and Rebuild move it and raise BuilderReset so views
 * rebind. Settings arrive as PortTabSettings in the constructor and leave through Snapshot.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using XSerial.Abstractions;
using XSerial.Core.Display;
using XSerial.Core.Records;
using XSerial.Core.Sending;
using XSerial.Core.Sessions;

namespace XSerial.App;

/// <summary>포트당 세션 한 개. 표시 창·요약 창·설정 창이 같은 인스턴스를 공유한다.</summary>
public sealed class PortSessionViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>
    /// Line capacity handed to every new display builder; the builder's EvictedLines count feeds
    /// the trim note in MetricsText.
    /// </summary>
    private const int LineCapacity = 200_000;
    /// <summary>
    /// Caps the records copied per Tick. A larger burst is spread over later ticks, because
    /// _lastSequence only advances to the last record actually copied.
    /// </summary>
    private const int MaxRecordsPerTick = 4_000;

    private readonly SerialSession _session;
    /// <summary>
    /// Reused buffer for each tick's records, cleared at the start of every Tick.
    /// </summary>
    private readonly List<SessionRecord> _scratch = [];
    private readonly RateEstimator _rate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    private IDisplayBuilder _builder;
    /// <summary>
    /// Sequence of the last record appended to the builder; Tick asks the store for records after
    /// it.
    /// </summary>
    private long _lastSequence;
    /// <summary>
    /// Store sequence at the last Clear. Rebuild never rewinds below it, so cleared records stay
    /// hidden after switching between text and hex.
    /// </summary>
    private long _clearedAfter;
    /// <summary>
    /// Builder TotalAdded value already fed to the summary; set back to 0 whenever a builder is
    /// replaced or reset.
    /// </summary>
    private long _lastLineTotal;
    private int _tick;
    /// <summary>
    /// Set when the session went idle with status text containing "분리"; selects the danger brush
    /// until the state changes again.
    /// </summary>
    private bool _lostWhileIdle;
    /// <summary>
    /// Last state seen by UpdateState, which does its transition work only when the session state
    /// differs from it.
    /// </summary>
    private SessionState _lastState;

    private PortInfo _selectedPort;
    private string _baudText;
    private string _selectedFrame;
    private Choice<SerialHandshake> _selectedFlow;
    private bool _dtr;
    private bool _rts;
    private bool _hexView;
    private bool _showSummary;
    private bool _timestamps;
    private bool _autoReconnect;
    private Choice<LineEnding> _selectedLineEnding;
    private Choice<SendMode> _selectedSendMode;

    public LogSummary Summary { get; } = new();

    // ── 선택지 ──

    public ObservableCollection<PortInfo> Ports { get; }

    /// <summary>
    /// Suggested values only; BaudText is free text and is parsed when connecting.
    /// </summary>
    public int[] BaudRates { get; } =
        [300, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 74880, 115200, 230400, 250000,
         460800, 500000, 921600, 1000000, 1500000, 2000000, 3000000];

    public string[] Frames => FrameFormat.Common;

    public Choice<SerialHandshake>[] Flows { get; } =
    [
        new(SerialHandshake.None, "없음"),
        new(SerialHandshake.RequestToSend, "RTS/CTS"),
        new(SerialHandshake.XonXoff, "XON/XOFF"),
    ];

    public Choice<LineEnding>[] LineEndings { get; } = Enum.GetValues<LineEnding>()
        .Select(e => new Choice<LineEnding>(e, SendComposer.EndingLabel(e)))
        .ToArray();

    public Choice<SendMode>[] SendModes { get; } =
    [
        new(SendMode.Text, "텍스트"),
        new(SendMode.Hex, "HEX"),
    ];

    // ── 단일 값 ──

    private string _sendText = string.Empty;
    private string _header = "새 포트";
    private string _connectText = "연결";
    private bool _canEditSettings = true;
    private bool _canSend;
    private string _stateText = "연결 안 됨";
    private Brush _stateBrush = Resource("TextDimBrush");
    private string _metricsText = string.Empty;
    private string _linesText = string.Empty;
    private string _errorText = "오류 0";
    private bool _hasErrors;
    private string _message;
    private bool _messageIsError;
    private bool _isSummaryEmpty = true;
    private bool _isEmpty = true;

    public PortSessionViewModel(SerialSession session, ObservableCollection<PortInfo> ports, PortTabSettings settings)
    {
        _session = session;
        Ports = ports;
        _baudText = settings.BaudRate.ToString(CultureInfo.InvariantCulture);
        // An unknown saved frame falls back to "8N1".
        _selectedFrame = FrameFormat.Common.Contains(settings.Frame) ? settings.Frame : "8N1";
        // Matched by label, so a saved label missing from Flows falls back to Flows[0], no flow
        // control.
        _selectedFlow = Flows.FirstOrDefault(f => f.Label == settings.Flow) ?? Flows[0];
        _dtr = settings.Dtr;
        _rts = settings.Rts;
        _hexView = settings.HexView;
        _timestamps = settings.Timestamps;
        _showSummary = settings.ShowSummary;
        _autoReconnect = settings.AutoReconnect;
        // First throws InvalidOperationException if the saved value has no entry; the same holds
        // for the send mode on the next line.
        _selectedLineEnding = LineEndings.First(l => l.Value == settings.LineEnding);
        _selectedSendMode = SendModes.First(m => m.Value == settings.SendMode);
        PreferredPort = settings.PortName;
        Id = settings.Id;
        // Applied at once so the session has the saved choice before any connect;
        // ToggleConnectionAsync assigns it again.
        _session.AutoReconnect = _autoReconnect;
        _builder = NewBuilder();
        _lastLineTotal = 0;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>연결 전에 포트를 검사하는 훅 — 앱이 주입한다. null이 아닌 문구를 돌려주면 연결하지 않는다.</summary>
    public Func<string, string> PortGuard { get; set; }

    /// <summary>바인딩 포트가 없으면 돌아갈 이름. 탭을 잠깐 선택했다가 떠나도 번호를 잃지 않는다.</summary>
    public string PreferredPort { get; private set; }

    // ── 설정 (창이 직접 바인딩한다) ──

    /// <summary>영속 식별자.</summary>
    public string Id { get; }

    public PortInfo SelectedPort
    {
        get => _selectedPort;
        // The header follows the selection only when Set reports an actual change.
        set { if (Set(ref _selectedPort, value)) UpdateHeader(); }
    }

    public string BaudText { get => _baudText; set => Set(ref _baudText, value); }

    public string SelectedFrame { get => _selectedFrame; set => Set(ref _selectedFrame, value); }

    public Choice<SerialHandshake> SelectedFlow
    {
        get => _selectedFlow;
        // IsRtsEditable depends on the flow, so its binding is refreshed too.
        set { if (Set(ref _selectedFlow, value)) OnPropertyChanged(nameof(IsRtsEditable)); }
    }

    public bool Dtr { get => _dtr; set => Set(ref _dtr, value); }

    /// <summary>하드웨어 흐름 제어가 소유한 선은 창이 쓰지 않는다.</summary>
    public bool Rts { get => _rts; set => Set(ref _rts, value); }

    /// <summary>
    /// False while connected or when RTS/CTS is selected, because the hardware handshake drives
    /// RTS.
    /// </summary>
    public bool IsRtsEditable => CanEditSettings && SelectedFlow.Value != SerialHandshake.RequestToSend;

    /// <summary>표시 방식. 바뀌면 표시 엔진을 다시 만든다.</summary>
    public bool HexView
    {
        get => _hexView;
        // Rebuild replaces the builder and re-reads the retained store records.
        set { if (Set(ref _hexView, value)) Rebuild(); }
    }

    public bool ShowSummary { get => _showSummary; set => Set(ref _showSummary, value); }

    public bool Timestamps { get => _timestamps; set => Set(ref _timestamps, value); }

    public bool AutoReconnect
    {
        get => _autoReconnect;
        // Forwarded so the change also applies to a session that is already running.
        set { if (Set(ref _autoReconnect, value)) _session.AutoReconnect = value; }
    }

    public Choice<LineEnding> SelectedLineEnding { get => _selectedLineEnding; set => Set(ref _selectedLineEnding, value); }

    public Choice<SendMode> SelectedSendMode
    {
        get => _selectedSendMode;
        set { if (Set(ref _selectedSendMode, value)) OnPropertyChanged(nameof(IsLineEndingEnabled)); }
    }

    public bool IsLineEndingEnabled => SelectedSendMode.Value == SendMode.Text;

    public string SendText { get => _sendText; set => Set(ref _sendText, value); }

    // ── 상태 표시 ──

    public string Header { get => _header; private set => Set(ref _header, value); }

    public string ConnectText { get => _connectText; private set => Set(ref _connectText, value); }

    /// <summary>연결되면 포트 설정을 잠근다.</summary>
    public bool CanEditSettings
    {
        get => _canEditSettings;
        private set { if (Set(ref _canEditSettings, value)) OnPropertyChanged(nameof(IsRtsEditable)); }
    }

    public bool CanSend { get => _canSend; private set => Set(ref _canSend, value); }

    public string StateText { get => _stateText; private set => Set(ref _stateText, value); }

    public Brush StateBrush { get => _stateBrush; private set => Set(ref _stateBrush, value); }

    /// <summary>RX/TX 누적·수신 속도·버린 양을 한 줄로.</summary>
    public string MetricsText { get => _metricsText; private set => Set(ref _metricsText, value); }

    /// <summary>연결된 동안만 제어선 상태를 보인다.</summary>
    public string LinesText { get => _linesText; private set => Set(ref _linesText, value); }

    public string ErrorText { get => _errorText; private set => Set(ref _errorText, value); }

    public bool HasErrors { get => _hasErrors; private set => Set(ref _hasErrors, value); }

    public string Message { get => _message; private set => Set(ref _message, value); }

    public bool MessageIsError { get => _messageIsError; private set => Set(ref _messageIsError, value); }

    public SummaryLayout SummaryLayout { get; } = new();

    public bool IsSummaryEmpty { get => _isSummaryEmpty; private set => Set(ref _isSummaryEmpty, value); }

    public bool IsEmpty { get => _isEmpty; private set => Set(ref _isEmpty, value); }

    public SessionState State => _session.State;

    /// <summary>선택한 포트가 목록에 없으면 같은 이름의 포트, 없으면 첫 포트를 고른다.</summary>
    public void SelectPreferredPort()
    {
        // Keeps the current selection while Ports still contains it.
        if (SelectedPort is not null && Ports.Contains(SelectedPort))
        {
            return;
        }
        // Looks for the current selection's name, else the saved one, ignoring case: "com3"
        // matches "COM3". With no match the first port is taken, or null when Ports is empty.
        var keep = SelectedPort?.PortName ?? PreferredPort;
        SelectedPort = Ports.FirstOrDefault(p => p.PortName.Equals(keep, StringComparison.OrdinalIgnoreCase))
                       ?? Ports.FirstOrDefault();
    }

    /// <summary>창·명령이 부르는 단일 진입. 연결돼 있으면 끊고, 아니면 연결한다.</summary>
    public async Task ToggleConnectionAsync()
    {
        // Waiting for reconnect counts as connected here, so the toggle cancels it.
        if (State is SessionState.Connected or SessionState.WaitingReconnect)
        {
            await _session.DisconnectAsync();
            return;
        }
        // Connecting or Closing: the toggle is ignored until the session settles.
        if (_session.State != SessionState.Idle)
        {
            return; // 전환 중
        }
        if (SelectedPort is null)
        {
            SetMessage("포트를 선택하십시오. 목록이 비어 있으면 장치를 연결하십시오.", true);
            return;
        }
        // NumberStyles.None accepts only digits, so "+9600", "-1" and "115 200" are rejected with
        // a message.
        if (!int.TryParse(BaudText, NumberStyles.None, CultureInfo.InvariantCulture, out var baud))
        {
            SetMessage($"속도 `{BaudText}`는 숫자여야 합니다. 예: 115200", true);
            return;
        }
        // Starts from 8N1 with the chosen flow and DTR/RTS, then FrameFormat.Apply applies the
        // selected frame text.
        var settings = FrameFormat.Apply(
            new SerialSettings(SelectedPort.PortName, baud, 8, SerialParity.None, SerialStopBits.One,
                SelectedFlow.Value, Dtr, Rts),
            SelectedFrame);
        _session.AutoReconnect = AutoReconnect;
        var guard = PortGuard?.Invoke(settings.PortName);
        // A non-null guard message blocks the connect and clears the selection so the user must
        // choose again.
        if (guard is not null)
        {
            SetMessage(guard, true);
            SelectedPort = null;
            return;
        }
        var error = await _session.ConnectAsync(settings, SelectedPort);
        // A null error from ConnectAsync clears any earlier message.
        SetMessage(error, error is not null);
    }

    public async Task<(bool ok, int errorPos)> SendAsync()
    {
        // On a composition error the returned position lets the caller point at the bad input; -1
        // means no position applies.
        var composed = SendComposer.Compose(SendText, SelectedSendMode.Value, SelectedLineEnding.Value);
        if (composed.Error is not null)
        {
            SetMessage(composed.Error, true);
            return (false, composed.ErrorPosition);
        }
        var error = await _session.SendAsync(composed.Bytes);
        if (error is not null)
        {
            SetMessage(error, true);
            return (false, -1);
        }
        SetMessage($"{composed.Bytes.Length}바이트 보냄", false);
        return (true, -1);
    }

    public void Clear()
    {
        // Nothing is removed from the store; the read point moves to its current last sequence so
        // later Ticks and Rebuild skip older records.
        _clearedAfter = _session.Store.LastSequence;
        _lastSequence = _clearedAfter;
        _builder.Reset();
        _lastLineTotal = 0;
        Summary.Clear();
        // Views holding the old builder content rebind.
        BuilderReset?.Invoke();
        SetMessage(null, false);
    }

    /// <summary>요약만 비운다.</summary>
    public void ClearSummary()
    {
        Summary.Clear();
        IsSummaryEmpty = true;
    }

    /// <summary>앱 수준 알림.</summary>
    public void ShowMessage(string text, bool isError) => SetMessage(text, isError);

    /// <summary>UI 틱. 한 번에 처리하는 레코드 수에 상한이 있다.</summary>
    public void Tick()
    {
        _scratch.Clear();
        // Appends at most MaxRecordsPerTick records with sequences after _lastSequence to
        // _scratch.
        _session.Store.CopySince(_lastSequence, _scratch, MaxRecordsPerTick);
        foreach (var record in _scratch)
        {
            _builder.Append(record);
            _lastSequence = record.Sequence;
        }
        IngestNewLines();
        IsSummaryEmpty = Summary.Rows.Count == 0;
        // Empty means no finished lines and no pending partial line.
        IsEmpty = _builder.Lines.Count == 0 && _builder.Pending is null;
        UpdateState();
        // True on the first tick (0) and then on ticks 8, 16, 24 and so on.
        if (_tick++ % 8 == 0) // 8틱마다 지표를 갱신한다.
        {
            UpdateMetrics();
            Summary.Refresh(DateTimeOffset.Now);
        }
    }

    /// <summary>새 줄만 요약에 넣는다.</summary>
    private void IngestNewLines()
    {
        if (_builder is not TextLineBuilder)
        {
            return; // 요약은 텍스트 줄만 본다.
        }
        var lines = _builder.Lines;
        // TotalAdded counts every line ever added while Count holds only retained ones. Example:
        // last total 1000, now 1050 with Count 200, so indices 150 to 199 are new.
        var added = lines.TotalAdded - _lastLineTotal;
        if (added <= 0)
        {
            return;
        }
        // When more lines arrived than are retained, the loop starts at 0 and the evicted new
        // lines never reach the summary.
        for (var i = (int)Math.Max(0, lines.Count - added); i < lines.Count; i++)
        {
            var line = lines[i];
            // Only Data lines go to the summary; other line kinds are skipped.
            if (line.Kind == LineKind.Data)
            {
                Summary.Ingest(line.Text, line.Time);
            }
        }
        _lastLineTotal = lines.TotalAdded;
    }

    /// <summary>
    /// Port falls back to PreferredPort, and an unparsable speed is saved as 115200.
    /// </summary>
    public PortTabSettings Snapshot() => new()
    {
        Id = Id,
        PortName = SelectedPort?.PortName ?? PreferredPort,
        BaudRate = int.TryParse(BaudText, NumberStyles.None, CultureInfo.InvariantCulture, out var b) ? b : 115_200,
        Frame = SelectedFrame,
        Flow = SelectedFlow.Label,
        Dtr = Dtr,
        Rts = Rts,
        HexView = HexView,
        Timestamps = Timestamps,
        ShowSummary = ShowSummary,
        AutoReconnect = AutoReconnect,
        LineEnding = SelectedLineEnding.Value,
        SendMode = SelectedSendMode.Value,
    };

    /// <summary>
    /// Disposes the session passed to the constructor.
    /// </summary>
    public async ValueTask DisposeAsync() => await _session.DisposeAsync();

    /// <summary>WPF가 항목을 글로 보일 때 쓰는 제목.</summary>
    public override string ToString() => Header;

    // ── 내부 ──

    private void UpdateState()
    {
        var state = _session.State;
        if (state != _lastState)
        {
            // 장치 분리로 멈췄으면 위험 색으로 보인다.
            _lostWhileIdle = state is SessionState.Idle && _session.StatusText.Contains("분리", StringComparison.Ordinal);
            if (state is SessionState.Connected)
            {
                // Each transition into Connected restarts the receive-rate estimate.
                _rate.Reset();
            }
            _lastState = state;
            UpdateHeader();
            OnPropertyChanged(nameof(State));
        }
        // Refreshed every tick, not only on transitions, since the session's status text can
        // change within one state.
        StateText = _session.StatusText;
        var brushKey = state switch
        {
            SessionState.Connected => "SuccessBrush",
            SessionState.WaitingReconnect => "WarningBrush",
            SessionState.Connecting or SessionState.Closing => "AccentBrush",
            _ => _lostWhileIdle ? "DangerBrush" : "TextDimBrush",
        };
        StateBrush = Resource(brushKey);
        // Closing still shows the disconnect label, matching the toggle that ignores clicks in
        // that state.
        ConnectText = state is SessionState.Connected or SessionState.WaitingReconnect or SessionState.Closing ? "끊기" : "연결";
        CanEditSettings = state is SessionState.Idle;
        CanSend = state is SessionState.Connected;
    }

    private void UpdateHeader()
    {
        // The session's active port name wins over the selection, so the header names the port
        // actually in use.
        var name = _session.Settings?.PortName ?? SelectedPort?.PortName;
        if (name is null)
        {
            Header = "새 포트";
            return;
        }
        var suffix = _session.State switch
        {
            SessionState.Connected => $" · {_session.Settings?.BaudRate}",
            SessionState.WaitingReconnect => " · 재연결 대기",
            SessionState.Connecting => " · 연결 중",
            _ => string.Empty,
        };
        Header = name + suffix;
    }

    private void UpdateMetrics()
    {
        // Rate is estimated from the cumulative RxBytes against the stopwatch time.
        var rate = _rate.Update(_session.RxBytes, _clock.Elapsed);
        MetricsText = $"RX {UserText.Bytes(_session.RxBytes),9} · TX {UserText.Bytes(_session.TxBytes),9} · {UserText.Rate(rate),11}"
            + UserText.TrimNote(_session.Store.EvictedBytes, _builder.Lines.EvictedLines);
        var total = _session.TotalErrors;
        HasErrors = total > 0;
        // The overrun figure adds Overrun and Buffer errors together.
        ErrorText = total == 0 ? "오류 0"
            : $"오류 {total} (오버런 {_session.ErrorCount(SerialErrorKind.Overrun) + _session.ErrorCount(SerialErrorKind.Buffer)} · 패리티 {_session.ErrorCount(SerialErrorKind.Parity)} · 프레임 {_session.ErrorCount(SerialErrorKind.Framing)})";
        var settings = _session.Settings;
        var lines = _session.Lines;
        // RTS shows off when the RTS/CTS handshake owns the line, whatever RtsEnable says.
        LinesText = settings is not null && _session.State == SessionState.Connected
            ? $"DTR{Dot(settings.DtrEnable)} RTS{Dot(settings.RtsEnable && settings.Handshake != SerialHandshake.RequestToSend)} CTS{Dot(lines.Cts)} DSR{Dot(lines.Dsr)}"
            : string.Empty;
    }

    private void Rebuild()
    {
        _builder = NewBuilder();
        _lastLineTotal = 0;
        // The text view re-reads lines the summary has already taken in, so the summary starts over.
        if (_builder is TextLineBuilder)
        {
            // In hex view the summary is kept, since IngestNewLines ignores hex builders.
            Summary.Clear();
        }

        // CopySince reads after the given sequence, so FirstSequence - 1 includes the oldest
        // retained record, but never earlier than the last Clear. Example: FirstSequence 501 gives
        // 500; with _clearedAfter 800 it gives 800.
        _lastSequence = Math.Max(_clearedAfter, _session.Store.FirstSequence - 1);
        BuilderReset?.Invoke();
    }

    private IDisplayBuilder NewBuilder()
    {
        return HexView ? new HexRowBuilder(LineCapacity) : new TextLineBuilder(LineCapacity);
    }

    private void SetMessage(string text, bool isError)
    {
        Message = text;
        MessageIsError = isError;
    }

    private static string Dot(bool on) => on ? "●" : "○";

    private static Brush Resource(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>
    /// Returns true only when the value changed, so callers can chain dependent notifications.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>표시 엔진을 새로 만들었을 때 보기 창이 바인딩을 다시 읽도록 알린다.</summary>
    public event Action BuilderReset;

    public SerialSession Session => _session;

    /// <summary>
    /// Replaced on every Rebuild; views read it again after BuilderReset.
    /// </summary>
    public IDisplayBuilder Builder => _builder;

}
