/*
 * One immutable log entry: its timestamp, the text shown and its line kind.
 */
namespace XSerial.Core.Display;

public sealed record DisplayLine(DateTimeOffset Time, string Text, LineKind Kind = LineKind.Data);
