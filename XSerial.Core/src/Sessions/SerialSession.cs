using System.Text;
using XSerial.Abstractions;
using XSerial.Core.Records;

namespace XSerial.Core.Sessions;

/// <summary>
/// One port's connection: open, read loop, send, device loss with optional reconnect, and close.
/// Everything received and sent, and each connection event, is appended to <see cref="Store"/>.
/// The UI thread reads its state while the loops run on other threads.
/// </summary>
public sealed class SerialSession : IAsyncDisposable
{
    private const int ReadBufferSize = 4096;
    private static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private static readonly SerialLineState NoLines = new(false, false, false);

    private readonly ISerialPortOpener _opener;
    private readonly IPortEnumerator _enumerator;
    private readonly object _gate = new();
    private readonly long[] _errors = new long[Enum.GetValues<SerialErrorKind>().Length];
    private ISerialConnection? _connection;
    private CancellationTokenSource? _stop;
    private Task _run = Task.CompletedTask;
    private volatile SessionState _state;
    private volatile bool _disposed;
    private long _rxBytes;
    private long _txBytes;

    public SerialSession(ISerialPortOpener opener, IPortEnumerator enumerator)
    {
        _opener = opener;
        _enumerator = enumerator;
    }

    public SessionState State => _state;

    public bool AutoReconnect { get; set; }

    /// <summary>The open port's settings; null while idle.</summary>
    public SerialSettings? Settings { get; private set; }

    public string StatusText { get; private set; } = "연결 안 됨";

    public RecordStore Store { get; } = new(64L * 1024 * 1024);

    public long RxBytes => Interlocked.Read(ref _rxBytes);

    public long TxBytes => Interlocked.Read(ref _txBytes);

    public long TotalErrors => Enum.GetValues<SerialErrorKind>().Sum(ErrorCount);

    /// <summary>The modem lines of the open port; all off while none is open.</summary>
    public SerialLineState Lines => _connection?.Lines ?? NoLines;

    public long ErrorCount(SerialErrorKind kind) => Interlocked.Read(ref _errors[(int)kind]);

    /// <summary>Returns null once connected, else the message to show.</summary>
    public async Task<string?> ConnectAsync(SerialSettings settings, PortInfo port)
    {
        lock (_gate)
        {
            if (_state != SessionState.Idle)
            {
                return "이미 연결 중입니다.";
            }

            _state = SessionState.Connecting;
        }

        StatusText = $"{settings.PortName} 여는 중…";
        OpenResult result = await OpenAsync(settings, CancellationToken.None);
        if (_disposed && result.Connection is not null)
        {
            // Disposed while the port was opening: nothing owns this session any more.
            await result.Connection.DisposeAsync();
            result = OpenResult.Fail(OpenFailureKind.Failed, "세션이 닫혔습니다.");
        }

        if (result.Connection is null)
        {
            string message = FailureText(settings.PortName, result);
            StatusText = message;
            _state = SessionState.Idle;
            return message;
        }

        Settings = settings;
        Append(RecordKind.Connected, Describe(settings));
        Attach(result.Connection);
        StatusText = $"연결됨 · {Describe(settings)}";
        _state = SessionState.Connected;
        CancellationToken stop = (_stop = new CancellationTokenSource()).Token;
        _run = Task.Run(() => RunAsync(result.Connection, port, stop));
        return null;
    }

    /// <summary>Returns null once written, else the message to show.</summary>
    public async Task<string?> SendAsync(byte[] data)
    {
        ISerialConnection? connection = _connection;
        if (_state != SessionState.Connected || connection is null)
        {
            return "연결되지 않아 보낼 수 없습니다.";
        }

        // A write that never finishes (a held port, blocked flow control) is given up after the
        // timeout, whether or not the connection honours the token.
        using var timeout = new CancellationTokenSource(WriteTimeout);
        try
        {
            await connection.WriteAsync(data, timeout.Token).WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            return $"{WriteTimeout.TotalSeconds:0}초 안에 쓰기가 끝나지 않아 취소했습니다 — 흐름 제어나 다른 프로그램이 포트를 막고 있을 수 있습니다.";
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException or UnauthorizedAccessException or OperationCanceledException)
        {
            return $"보내지 못했습니다 — {ex.Message}";
        }

        Interlocked.Add(ref _txBytes, data.Length);
        Store.Append(RecordKind.Sent, DateTimeOffset.Now, data);
        return null;
    }

    /// <summary>Closes the port; the state stays Closing until the connection's dispose ends.</summary>
    public async Task DisconnectAsync()
    {
        lock (_gate)
        {
            if (_state is not (SessionState.Connected or SessionState.WaitingReconnect))
            {
                return;
            }

            _state = SessionState.Closing;
        }

        StatusText = $"{Settings?.PortName} 닫는 중…";
        _stop!.Cancel();
        // Closing the port also ends a read that does not honour the token.
        await CloseAsync();
        try
        {
            await _run;
        }
        catch (OperationCanceledException)
        {
        }

        await CloseAsync();
        Append(RecordKind.Disconnected, string.Empty);
        Settings = null;
        StatusText = "연결 안 됨";
        _state = SessionState.Idle;
    }

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        await DisconnectAsync();
    }

    private async Task RunAsync(ISerialConnection? connection, PortInfo port, CancellationToken stop)
    {
        var buffer = new byte[ReadBufferSize];
        while (connection is not null)
        {
            string error;
            try
            {
                while (true)
                {
                    int count = await connection.ReadAsync(buffer, stop);
                    if (count == 0)
                    {
                        throw new IOException("포트가 닫혔습니다.");
                    }

                    Interlocked.Add(ref _rxBytes, count);
                    Store.Append(RecordKind.Data, DateTimeOffset.Now, buffer.AsSpan(0, count).ToArray());
                }
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Any read failure while not stopping means the device is gone.
                error = ex.Message;
            }

            Append(RecordKind.DeviceLost, error);
            // The lost port's close can stall in the driver: the state moves on before it ends.
            Task closing = CloseAsync();
            connection = await ReconnectAsync(port, error, closing, stop);
        }
    }

    /// <summary>
    /// Polls the enumerator until the lost device is back and opens it again once the lost
    /// connection's close has ended; null when auto-reconnect is off, which leaves the session idle.
    /// </summary>
    private async Task<ISerialConnection?> ReconnectAsync(PortInfo lost, string error, Task closing, CancellationToken stop)
    {
        SerialSettings settings = Settings!;
        string waiting = $"{lost.PortName} 장치 분리됨 — 재연결 대기";
        if (AutoReconnect)
        {
            StatusText = waiting;
            EnterUnlessClosing(SessionState.WaitingReconnect);
        }

        while (AutoReconnect)
        {
            await Task.Delay(PollInterval, stop);
            IReadOnlyList<PortInfo> ports;
            try
            {
                ports = await _enumerator.ListAsync(stop);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            switch (Decide(lost, ports))
            {
                case ReconnectAction.RefuseDifferentDevice:
                    StatusText = $"{lost.PortName}에 다른 장치가 연결됨 — 원래 장치를 기다립니다";
                    break;
                case ReconnectAction.Open:
                    await closing.WaitAsync(stop);
                    OpenResult result = await OpenAsync(settings, stop);
                    if (result.Connection is null)
                    {
                        StatusText = $"{FailureText(lost.PortName, result)} — 재연결 대기";
                        break;
                    }

                    // A disconnect that began meanwhile closes this connection too.
                    Attach(result.Connection);
                    StatusText = $"연결됨 · {Describe(settings)}";
                    EnterUnlessClosing(SessionState.Connected);
                    Append(RecordKind.Reconnected, Describe(settings));
                    return result.Connection;
                default:
                    StatusText = waiting;
                    break;
            }
        }

        lock (_gate)
        {
            if (_state != SessionState.Closing)
            {
                Settings = null;
                StatusText = $"{lost.PortName} 장치 분리됨 — {error}";
                _state = SessionState.Idle;
            }
        }

        return null;
    }

    /// <summary>Moves to the given state unless a disconnect has begun, which then owns the session.</summary>
    private void EnterUnlessClosing(SessionState state)
    {
        lock (_gate)
        {
            if (_state == SessionState.Closing)
            {
                throw new OperationCanceledException();
            }

            _state = state;
        }
    }

    /// <summary>The same device is back when an entry equal to the lost one holds its name.</summary>
    private static ReconnectAction Decide(PortInfo lost, IReadOnlyList<PortInfo> ports)
    {
        PortInfo? now = ports.FirstOrDefault(p => p.PortName.Equals(lost.PortName, StringComparison.OrdinalIgnoreCase));
        return now is null ? ReconnectAction.Wait
            : now == lost ? ReconnectAction.Open
            : ReconnectAction.RefuseDifferentDevice;
    }

    private async Task<OpenResult> OpenAsync(SerialSettings settings, CancellationToken cancellationToken)
    {
        try
        {
            return await _opener.OpenAsync(settings, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            return OpenResult.Fail(OpenFailureKind.Failed, ex.Message);
        }
    }

    private void Attach(ISerialConnection connection)
    {
        connection.ErrorReceived += CountError;
        _connection = connection;
    }

    /// <summary>Takes the open connection, if any, and disposes it; errors on close are dropped.</summary>
    private async Task CloseAsync()
    {
        ISerialConnection? connection = Interlocked.Exchange(ref _connection, null);
        if (connection is null)
        {
            return;
        }

        connection.ErrorReceived -= CountError;
        try
        {
            await connection.DisposeAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
        }
    }

    private void CountError(SerialErrorKind kind) => Interlocked.Increment(ref _errors[(int)kind]);

    private void Append(RecordKind kind, string detail)
        => Store.Append(kind, DateTimeOffset.Now, detail.Length == 0 ? SessionRecord.NoData : Encoding.UTF8.GetBytes(detail));

    private static string FailureText(string portName, OpenResult result) => result.Failure switch
    {
        OpenFailureKind.AccessDenied => $"{portName}: 포트를 열 수 없습니다 — 다른 프로그램이 사용 중이거나 권한이 없습니다.",
        OpenFailureKind.NotFound => $"{portName}: 포트가 없습니다 — 장치가 연결돼 있는지 확인하십시오.",
        _ => $"{portName}: 포트를 열지 못했습니다 — {result.Message}",
    };

    /// <summary>Port and settings as "COM3 115200 8N1".</summary>
    private static string Describe(SerialSettings settings)
    {
        string stopBits = settings.StopBits switch
        {
            SerialStopBits.OnePointFive => "1.5",
            SerialStopBits.Two => "2",
            _ => "1",
        };
        return $"{settings.PortName} {settings.BaudRate} {settings.DataBits}{"NOEMS"[(int)settings.Parity]}{stopBits}";
    }
}
