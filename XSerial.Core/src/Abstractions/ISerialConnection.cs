/*
 * Declares the seams between sessions and hardware: an opener that returns either a connection or
 * a typed failure, an enumerator listing ports, and the connection itself for byte reads, writes,
 * modem line state and error events.
 */
namespace XSerial.Abstractions;

/// <summary>An open port. Disposing it closes the port.</summary>
public interface ISerialConnection : IAsyncDisposable
{
    event Action<SerialErrorKind>? ErrorReceived;

    SerialLineState Lines { get; }

    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);

    Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);
}

/// <summary>Either an open connection or the reason the open failed.</summary>
public sealed record OpenResult(ISerialConnection? Connection, OpenFailureKind Failure, string? Message)
{
    /// <summary>
    /// A success leaves Failure at the enum's default value.
    /// </summary>
    public static OpenResult Success(ISerialConnection connection) => new(connection, default, null);

    public static OpenResult Fail(OpenFailureKind kind, string message) => new(null, kind, message);
}

public interface ISerialPortOpener
{
    Task<OpenResult> OpenAsync(SerialSettings settings, CancellationToken cancellationToken);
}

public interface IPortEnumerator
{
    Task<IReadOnlyList<PortInfo>> ListAsync(CancellationToken cancellationToken);
}
