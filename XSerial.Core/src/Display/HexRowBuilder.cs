/*
 * Turns session records into hex display rows of up to 16 bytes. Inbound data bytes fill one
 * shared row across record boundaries, and each full row is committed to Lines. Sent records and
 * markers go straight to Lines, and Pending shows the partial row without committing it.
 */
using System.Buffers.Binary;
using XSerial.Core.Records;

namespace XSerial.Core.Display;

/// <summary>Formats complete 16-byte rows.</summary>
public sealed partial class HexRowBuilder(int lineCapacity) : IDisplayBuilder
{
    public const int BytesPerRow = 16;
    private readonly byte[] _row = new byte[BytesPerRow];
    private int _rowCount;
    private DateTimeOffset _rowTime;

    public DisplayLineBuffer Lines { get; } = new(lineCapacity);

    public DisplayLine? Pending => _rowCount > 0
        ? new DisplayLine(_rowTime, Format(_row.AsSpan(0, _rowCount)), LineKind.Data)
        : null;

    public void Append(SessionRecord record)
    {
        if (record.Kind == RecordKind.Sent)
        {
            // Sent bytes never join the accumulating inbound row: each send
            // gets its own hex rows.
            for (int i = 0; i < record.Data.Length; i += BytesPerRow)
            {
                // A 20-byte send gives two rows, 16 bytes then 4. A pending inbound row is left
                // untouched and keeps filling afterwards.
                int take = Math.Min(BytesPerRow, record.Data.Length - i);
                Lines.Add(new DisplayLine(record.Time,
                    SentText.Prefix + Format(record.Data.AsSpan(i, take)),
                    LineKind.Sent));
            }

            return;
        }

        if (record.Kind != RecordKind.Data)
        {
            FlushRow();
            Lines.Add(new DisplayLine(record.Time, MarkerText.For(record), LineKind.Marker));
            return;
        }

        foreach (byte value in record.Data)
        {
            if (_rowCount == 0)
            {
                // A row takes the time of the record that supplied its first byte. Ten bytes and
                // then ten more give a 16-byte row stamped with the first record, plus 4 pending
                // bytes stamped with the second.
                _rowTime = record.Time;
            }

            _row[_rowCount++] = value;

            if (_rowCount == BytesPerRow)
            {
                FlushRow();
            }
        }
    }

    public void Reset()
    {
        _rowCount = 0;
        Lines.Clear();
    }

    private void FlushRow()
    {
        if (_rowCount == 0)
        {
            return;
        }

        Lines.Add(new DisplayLine(_rowTime, Format(_row.AsSpan(0, _rowCount)), LineKind.Data));
        _rowCount = 0;
    }
}
