/*
 * Declares six record kinds, numbered from zero in order, with Data first.
 */
namespace XSerial.Core.Records;

public enum RecordKind
{
    Data,
    Sent,
    Connected,
    DeviceLost,
    Reconnected,
    Disconnected,
}
