/*
 * Declares an appendable, resettable line-builder contract and a three-value line kind enum.
 */
using XSerial.Core.Records;

namespace XSerial.Core.Display;

public interface IDisplayBuilder
{
    DisplayLineBuffer Lines { get; }
    DisplayLine? Pending { get; }
    void Append(SessionRecord record);
    void Reset();
}

public enum LineKind
{
    Data,
    Marker,
    Sent,
}
