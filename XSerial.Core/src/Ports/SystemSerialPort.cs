/*
 * Implements port listing and opening over System.IO.Ports, running both on the thread pool
 * because opening can block and listing reads the registry. Listing pairs each port name with the
 * device it is filed under. Opening turns settings into a SerialPort, opens it and wraps it in a
 * Connection, reporting known failures as an OpenResult instead of throwing. The Connection
 * forwards reads and writes to the port's base stream, maps driver errors to SerialErrorKind and
 * closes the port on the thread pool when disposed.
 */
using System.IO.Ports;
using Microsoft.Win32;
using XSerial.Abstractions;

namespace XSerial.Core.Ports;

/// <summary>The real serial ports of this machine, through System.IO.Ports.</summary>
public sealed class SystemSerialPort : ISerialPortOpener, IPortEnumerator
{
    public Task<IReadOnlyList<PortInfo>> ListAsync(CancellationToken cancellationToken)
        => Task.Run<IReadOnlyList<PortInfo>>(() =>
        {
            Dictionary<string, string> devices = DeviceNames();
            // Distinct drops repeated names and ports without a registry entry get a null device;
            // Order compares strings, so COM10 sorts before COM2.
            return SerialPort.GetPortNames().Distinct().Order().Select(name => new PortInfo(name, devices.GetValueOrDefault(name))).ToArray();
        }, cancellationToken);

    /// <summary>
    /// The token only keeps the work from starting; an open already in progress is not interrupted.
    /// </summary>
    public Task<OpenResult> OpenAsync(SerialSettings settings, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            // SerialParity lists its values in Parity's order. RTS is set before the handshake,
            // since SerialPort refuses RTS changes once hardware flow control owns the line.
            var port = new SerialPort(settings.PortName, settings.BaudRate, (Parity)settings.Parity, settings.DataBits)
            {
                StopBits = settings.StopBits switch
                {
                    SerialStopBits.OnePointFive => StopBits.OnePointFive,
                    SerialStopBits.Two => StopBits.Two,
                    _ => StopBits.One,
                },
                DtrEnable = settings.DtrEnable,
                RtsEnable = settings.RtsEnable && settings.Handshake != SerialHandshake.RequestToSend,
                Handshake = settings.Handshake switch
                {
                    SerialHandshake.RequestToSend => Handshake.RequestToSend,
                    SerialHandshake.XonXoff => Handshake.XOnXOff,
                    _ => Handshake.None,
                },
            };
            try
            {
                port.Open();
                return OpenResult.Success(new Connection(port));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                // No Connection takes ownership on failure, so the port is disposed here.
                // FileNotFoundException and DirectoryNotFoundException derive from IOException and
                // are matched before the general Failed case.
                port.Dispose();
                OpenFailureKind kind = ex switch
                {
                    UnauthorizedAccessException => OpenFailureKind.AccessDenied,
                    FileNotFoundException or DirectoryNotFoundException => OpenFailureKind.NotFound,
                    _ => OpenFailureKind.Failed,
                };
                return OpenResult.Fail(kind, ex.Message);
            }
        }, cancellationToken);

    /// <summary>
    /// On Windows, the device each port is filed under (\Device\USBSER000, \Device\VCP0, …), so that
    /// another device on a lost port's name is told apart; none elsewhere.
    /// </summary>
    private static Dictionary<string, string> DeviceNames()
    {
        // Case-insensitive, so a port reported as com3 still finds its COM3 entry.
        var devices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (OperatingSystem.IsWindows())
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            // A missing key yields no names, leaving the dictionary empty.
            foreach (string device in key?.GetValueNames() ?? [])
            {
                // Value names are device paths and their data is the port name, so the map is
                // inverted here; TryAdd keeps the first device when two list the same port.
                if (key!.GetValue(device) is string port)
                {
                    devices.TryAdd(port, device);
                }
            }
        }

        return devices;
    }

    private sealed class Connection : ISerialConnection
    {
        private readonly SerialPort _port;

        public Connection(SerialPort port)
        {
            _port = port;
            // Overrun, parity and framing map one to one; every other event type, such as TXFull
            // or RXOver, is reported as Buffer.
            _port.ErrorReceived += (_, e) => ErrorReceived?.Invoke(e.EventType switch
            {
                SerialError.Overrun => SerialErrorKind.Overrun,
                SerialError.RXParity => SerialErrorKind.Parity,
                SerialError.Frame => SerialErrorKind.Framing,
                _ => SerialErrorKind.Buffer,
            });
        }

        public event Action<SerialErrorKind>? ErrorReceived;

        /// <summary>A device without modem lines, such as a pty, reads them as off.</summary>
        public SerialLineState Lines => new(
            Read(() => _port.DtrEnable),
            Read(() => _port.RtsEnable),
            Read(() => _port.CDHolding),
            Read(() => _port.CtsHolding),
            Read(() => _port.DsrHolding));

        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
            => _port.BaseStream.ReadAsync(buffer, cancellationToken);

        public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
            => _port.BaseStream.WriteAsync(data, cancellationToken).AsTask();

        /// <summary>Closing can block in the driver, so it runs off the caller's thread.</summary>
        public ValueTask DisposeAsync() => new(Task.Run(_port.Dispose));

        /// <summary>
        /// Port errors while reading a line count as off instead of escaping to the caller.
        /// </summary>
        private static bool Read(Func<bool> line)
        {
            try
            {
                return line();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
