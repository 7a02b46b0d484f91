/*
 * Builds the one-line text shown for a control record. It holds a label chosen by record kind (a
 * generic label for any other kind), the local time to milliseconds, and any record data decoded
 * as UTF-8 after a separator.
 */
using System.Text;
using XSerial.Core.Records;

namespace XSerial.Core.Display;

public static class MarkerText
{
    public static string For(SessionRecord record)
    {
        string time = record.Time.ToLocalTime().ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        string meaning = record.Kind switch
        {
            RecordKind.Connected => "연결",
            RecordKind.DeviceLost => "장치 분리",
            RecordKind.Reconnected => "재연결",
            RecordKind.Disconnected => "연결 끊음",
            _ => "사건",
        };

        string detail = record.Data.Length == 0
            ? string.Empty
            : " · " + Encoding.UTF8.GetString(record.Data);

        return $"── {meaning} {time}{detail} ──";
    }
}
