namespace XSerial.Abstractions;

/// <summary>
/// A port as the enumerator lists it. Description is null where the enumerator cannot tell; two
/// entries with the same name and different descriptions are different devices.
/// </summary>
public sealed record PortInfo(string PortName, string? Description = null);

public sealed record SerialSettings(
    string PortName,
    int BaudRate,
    int DataBits,
    SerialParity Parity,
    SerialStopBits StopBits,
    SerialHandshake Handshake,
    bool DtrEnable,
    bool RtsEnable);

public enum SerialParity
{
    None,
    Odd,
    Even,
    Mark,
    Space,
}

public enum SerialStopBits
{
    One,
    OnePointFive,
    Two,
}

public enum SerialHandshake
{
    None,
    RequestToSend,
    XonXoff,
}

public enum SerialErrorKind
{
    Overrun,
    Buffer,
    Parity,
    Framing,
}

public enum OpenFailureKind
{
    Failed,
    AccessDenied,
    NotFound,
}

/// <summary>Modem control lines: the two the port drives and the three it reads.</summary>
public sealed record SerialLineState(
    bool DataTerminalReady,
    bool RequestToSend,
    bool CarrierDetect,
    bool Cts = false,
    bool Dsr = false);
