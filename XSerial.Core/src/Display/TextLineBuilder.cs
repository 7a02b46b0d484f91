/*
 * Renders the inbound byte stream as text lines, the way a simple terminal line would look. Data
 * records are decoded incrementally, so a UTF-8 character split across records is completed by the
 * next one. Consume then feeds each character through a small cursor model over _current, which
 * commits finished lines to Lines. Decoder, escape state, cursor and open line all persist between
 * Append calls until Reset.
 */
using System.Text;
using XSerial.Core.Records;
using XSerial.Core.Text;

namespace XSerial.Core.Display;

/// <summary>
/// Builds display lines from the incremental stream. Escape parsing state
/// lives here so it survives every frame boundary.
/// </summary>
public sealed class TextLineBuilder(int lineCapacity) : IDisplayBuilder
{
    /// <summary>Maximum characters per line.</summary>
    public const int MaxLineLength = 4096;

    private const char Escape = '\u001b';
    private const int TabWidth = 8;

    /// <summary>
    /// Escape means ESC was seen, and Csi means ESC [ was seen. In the Csi state, characters
    /// collect in _sequence until a final character arrives.
    /// </summary>
    private enum EscapeState
    {
        None,
        Escape,
        Csi,
    }
    /// <summary>
    /// Controls are left unsymbolized here so that Consume can act on CR, LF, BS, TAB and ESC.
    /// </summary>
    private readonly Utf8DisplayDecoder _decoder = new(symbolizeControls: false);
    private readonly StringBuilder _decoded = new();

    private readonly StringBuilder _current = new();
    private readonly StringBuilder _sequence = new();
    private DateTimeOffset _currentTime;
    private EscapeState _escape = EscapeState.None;
    /// <summary>
    /// Column where the next character is written. It can pass _current.Length after a CSI erase,
    /// and Write then pads the gap with spaces.
    /// </summary>
    private int _cursor;
    /// <summary>
    /// Set once a line gets content or an LF; a lone CR or backspace does not open a line.
    /// </summary>
    private bool _hasCurrent;

    public DisplayLineBuffer Lines { get; } = new(lineCapacity);

    public DisplayLine? Pending => _hasCurrent
        ? new DisplayLine(_currentTime, _current.ToString(), LineKind.Data)
        : null;

    public void Append(SessionRecord record)
    {
        if (record.Kind == RecordKind.Sent)
        {
            // Sent bytes never join the shared line builder: a send is not
            // part of the inbound byte stream. Each send's own lines stand
            // alone in the log.
            foreach (string line in SentText.Lines(record.Data))
            {
                Lines.Add(new DisplayLine(record.Time, SentText.Prefix + line, LineKind.Sent));
            }

            return;
        }

        // Control markers flush the decoder and end any unfinished line
        // before the marker line is added.
        if (record.Kind != RecordKind.Data)
        {
            // Any incomplete bytes the decoder still holds go into the open line first, so the
            // line closes with them before the marker follows.
            _decoded.Clear();
            _decoder.Flush(_decoded);
            Consume(_decoded, record.Time);
            if (_hasCurrent)
            {
                EndLine();
            }

            Lines.Add(new DisplayLine(record.Time, MarkerText.For(record), LineKind.Marker));
            return;
        }

        _decoded.Clear();
        _decoder.Decode(record.Data, _decoded);
        Consume(_decoded, record.Time);
    }

    public void Reset()
    {
        _decoder.Reset();
        _current.Clear();
        _sequence.Clear();
        _escape = EscapeState.None;
        _cursor = 0;
        _hasCurrent = false;
        Lines.Clear();
    }

    private void Consume(StringBuilder text, DateTimeOffset time)
    {
        foreach (ReadOnlyMemory<char> chunk in text.GetChunks())
        {
            ReadOnlySpan<char> input = chunk.Span;
            for (int index = 0; index < input.Length; index++)
            {
                char c = input[index];
                switch (_escape)
                {
                    case EscapeState.Escape:
                        // Any character after ESC other than '[' is dropped, and that ends the
                        // sequence.
                        _escape = c == '[' ? EscapeState.Csi : EscapeState.None;
                        continue;
                    case EscapeState.Csi:
                        // Characters '@' through '~' end a CSI sequence. Anything else, such as
                        // digits and ';', is kept as its parameter text.
                        if (c is >= '@' and <= '~')
                        {
                            ApplyCsi(c);
                            _escape = EscapeState.None;
                            _sequence.Clear();
                        }
                        else
                        {
                            _sequence.Append(c);
                        }

                        continue;
                }

                switch (c)
                {
                    case Escape:
                        _escape = EscapeState.Escape;
                        break;
                    // CR only moves the cursor, so text after it overwrites the line. CR LF ends
                    // one line, and an LF with no open line commits an empty line.
                    case '\r':
                        _cursor = 0;
                        break;
                    case '\n':
                        StartIfNeeded(time);
                        EndLine();
                        break;
                    // Backspace moves the cursor without erasing anything; the next written
                    // character overwrites the old one.
                    case '\b':
                        if (_cursor > 0)
                        {
                            _cursor--;
                        }

                        break;
                    case '\t':
                        StartIfNeeded(time);
                        // At least one space is written, so a tab at column 3 pads to 8 and a tab
                        // at column 8 pads to 16.
                        do
                        {
                            Write(' ');
                        }
                        while (_cursor % TabWidth != 0);
                        break;
                    default:
                        StartIfNeeded(time);
                        Write(Utf8DisplayDecoder.Symbolize(c));
                        break;
                }
            }
        }
    }

    private void ApplyCsi(char final)
    {
        if (final != 'K')
        {
            return;
        }

        // An empty or unparsable parameter, such as "1;2", counts as mode 0.
        int mode = _sequence.Length == 0
            ? 0
            : int.TryParse(_sequence.ToString(), out int value) ? value : 0;

        switch (mode)
        {
            // Mode 0 drops everything from the cursor to the end. Mode 1 blanks up to and
            // including the cursor. Mode 2 empties the line but keeps the cursor. Other modes are
            // ignored.
            case 0 when _cursor < _current.Length:
                _current.Length = _cursor;
                break;
            case 1:
                for (int index = 0; index < Math.Min(_cursor + 1, _current.Length); index++)
                {
                    _current[index] = ' ';
                }

                break;
            case 2:
                _current.Clear();
                break;
        }
    }

    private void Write(char c)
    {
        while (_current.Length < _cursor)
        {
            _current.Append(' ');
        }

        if (_cursor < _current.Length)
        {
            _current[_cursor] = c;
        }
        else
        {
            _current.Append(c);
        }

        _cursor++;
        // A line that reaches 4096 characters is committed at once, and writing continues on a new
        // line.
        if (_current.Length >= MaxLineLength)
        {
            EndLine();
        }
    }

    private void StartIfNeeded(DateTimeOffset time)
    {
        if (_hasCurrent)
        {
            return;
        }

        _hasCurrent = true;
        _currentTime = time;
    }

    private void EndLine()
    {
        Lines.Add(new DisplayLine(_currentTime, _current.ToString(), LineKind.Data));
        _current.Clear();
        _cursor = 0;
        _hasCurrent = false;
    }
}
