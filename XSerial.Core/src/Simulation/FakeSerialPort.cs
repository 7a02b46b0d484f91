/*
 * Simulates serial hardware for tests. It keeps a list of port entries, hands out one
 * FakeConnection per successful open, and lets a test inject data, serial errors, unplugging, and
 * stalled writes or closes. Fed byte arrays pass through an unbounded channel to ReadAsync, which
 * splits them to fit the caller's buffer. Unplug and DisposeAsync complete that channel with an
 * exception, so reads fail once any queued data is drained. The port list and current connection
 * are shared under _gate, while written bytes are guarded by their own list.
 */
using System.Threading.Channels;
using XSerial.Abstractions;
 
namespace XSerial.Core.Simulation;
 
/// <summary>
/// 하드웨어 없이 끊김·드립 데이터·연속 펌프를 재현하는 시뮬레이터.
/// 제품 경로와 동일하게 IPortEnumerator / ISerialPortOpener 를 구현하며 실장치 드라이버에 의존하지 않는다.
/// </summary>
public sealed class FakeSerialPort : ISerialPortOpener, IPortEnumerator
{
    /// <summary>
    /// Guards _ports and _current, and serializes OpenCount and NextOpenFailure changes during
    /// opens.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<PortInfo> _ports = new();
    private FakeConnection? _current;
 
    public FakeSerialPort(params PortInfo[] ports)
    {
        _ports.AddRange(ports);
    }
 
    /// <summary>다음 OpenAsync 호출이 실패하도록 예약(권한 거부·장치 없음 시뮬레이션). 1회성이다.</summary>
    public OpenFailureKind? NextOpenFailure { get; set; }
 
    /// <summary>쓰기가 영원히 완료되지 않게(포트 보류·관리 도구가 포트를 붙잡은 상태 시뮬레이션).</summary>
    public bool BlockWrites { get; set; }
 
    /// <summary>DisposeAsync 가 5분 동안 지연되게(포트 닫기 정지 상태 시뮬레이션). 지연이 끝나면 해제는 완료된다.</summary>
    public bool BlockClose { get; set; }
 
    /// <summary>
    /// Counts every OpenAsync call, including ones that fail.
    /// </summary>
    public int OpenCount { get; private set; }

    /// <summary>
    /// Holds the connection from the latest successful open; a later open replaces it without
    /// disposing it.
    /// </summary>
    public FakeConnection? Current
    {
        get { lock (_gate) return _current; }
    }

    public Task<OpenResult> OpenAsync(SerialSettings settings, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            OpenCount++;
            // A scheduled failure wins even when the port exists, and is cleared so only this one
            // open fails.
            if (NextOpenFailure is { } failure)
            {
                NextOpenFailure = null;
                return Task.FromResult(OpenResult.Fail(failure, "fake"));
            }
            if (!_ports.Any(p => p.PortName.Equals(settings.PortName, StringComparison.OrdinalIgnoreCase)))
                return Task.FromResult(OpenResult.Fail(OpenFailureKind.Failed, "fake"));
 
            _current = new FakeConnection(this, settings);
            return Task.FromResult(OpenResult.Success(_current));
        }
    }

    public Task<IReadOnlyList<PortInfo>> ListAsync(CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult<IReadOnlyList<PortInfo>>(_ports.ToArray());
    }

    /// <summary>
    /// With no open connection the data is dropped.
    /// </summary>
    public void Feed(byte[] data) => Current?.Feed(data);

    /// <summary>포트를 제거하고 열린 연결의 읽기를 I/O 예외로 끊는다(장치 분리 시뮬레이션).</summary>
    public void Unplug(string portName)
    {
        // The connection is captured under the lock but failed outside it.
        FakeConnection? current;
        lock (_gate)
        {
            _ports.RemoveAll(p => p.PortName.Equals(portName, StringComparison.OrdinalIgnoreCase));
            current = _current;
        }
        current?.Fail(new IOException("장치가 분리됨(fake)"));
    }

    /// <summary>포트를 추가한다(재연결 묶음·목록 변경 시뮬레이션).</summary>
    public void Plug(PortInfo port)
    {
        lock (_gate)
        {
            // Removing same-named entries first, ignoring case, keeps one entry per name and
            // replaces its info.
            _ports.RemoveAll(p => p.PortName.Equals(port.PortName, StringComparison.OrdinalIgnoreCase));
            _ports.Add(port);
        }
    }

    public sealed class FakeConnection : ISerialConnection
    {
        private readonly FakeSerialPort _owner;
        /// <summary>
        /// Each array is one packet; being unbounded, TryWrite succeeds without waiting until the
        /// channel is completed.
        /// </summary>
        private readonly Channel<byte[]> _incoming = Channel.CreateUnbounded<byte[]>();
        private readonly List<byte> _written = new();

        // 읽기가 패킷의 일부만 소비해도 남은 바이트를 잃지 않도록 보관한다.
        private byte[]? _remainder;
        /// <summary>
        /// Next unread index into _remainder, which is null when nothing is buffered.
        /// </summary>
        private int _remainderOffset;

        /// <summary>
        /// Settable by tests and independent of DtrEnable and RtsEnable.
        /// </summary>
        public SerialLineState Lines { get; set; } = new(DataTerminalReady: true, RequestToSend: true, CarrierDetect: false);

        internal FakeConnection(FakeSerialPort owner, SerialSettings settings)
        {
            _owner = owner;
            DtrEnable = settings.DtrEnable;
            RtsEnable = settings.RtsEnable;
            Settings = settings;
        }

        public SerialSettings Settings { get; }

        public bool DtrEnable { get; }

        public bool RtsEnable { get; }

        public bool Disposed { get; private set; }

        /// <summary>
        /// Counts DisposeAsync calls, so a test can see repeated disposal.
        /// </summary>
        public int DisposeCount { get; private set; }

        public byte[] Written
        {
            // Returns a copy taken under the list lock, so later writes don't change it.
            get { lock (_written) return _written.ToArray(); }
        }

        public event Action<SerialErrorKind>? ErrorReceived;

        /// <summary>
        /// After Fail or disposal TryWrite returns false, and the data is dropped.
        /// </summary>
        public void Feed(byte[] data) => _incoming.Writer.TryWrite(data);

        public void RaiseError(SerialErrorKind kind) => ErrorReceived?.Invoke(kind);

        internal void Fail(Exception error) => _incoming.Writer.TryComplete(error);

        /// <summary>
        /// Takes a new packet only when none is buffered. For example, a 10-byte packet read with a
        /// 4-byte buffer returns 4, 4, then 2 before waiting for the next packet.
        /// </summary>
        public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            if (_remainder is null)
            {
                _remainder = await _incoming.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                _remainderOffset = 0;
            }

            var count = Math.Min(buffer.Length, _remainder.Length - _remainderOffset);
            _remainder.AsMemory(_remainderOffset, count).CopyTo(buffer);
            _remainderOffset += count;
            if (_remainderOffset >= _remainder.Length)
                _remainder = null;

            return count;
        }

        public async Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
        {
            // Throws only after disposal finishes, so writes still pass during a BlockClose delay.
            ObjectDisposedException.ThrowIf(Disposed, this);
            // Waits until cancellation; the resulting exception ends the write with nothing
            // recorded.
            if (_owner.BlockWrites)
                await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
            lock (_written) _written.AddRange(data.ToArray());
        }

        public async ValueTask DisposeAsync()
        {
            DisposeCount++;
            // The delay takes no token, so it cannot be cut short.
            if (_owner.BlockClose)
                await Task.Delay(TimeSpan.FromMinutes(5)).ConfigureAwait(false);
            Disposed = true;
            // Reads get this failure once already queued packets are consumed.
            _incoming.Writer.TryComplete(new ObjectDisposedException(nameof(FakeConnection)));
        }
    }
}
