/*
 * Orders line-and-column positions and turns a selection into text. The selection's ends may come
 * in either order. Build asks a callback for each line in range, trims each line through RangeOn
 * and joins the pieces with CRLF.
 */
using System;

namespace XSerial.Core.Display;

public readonly record struct TextPosition(long Line, int Column) : IComparable<TextPosition>
{
    /// <summary>
    /// Line decides the order first and column only breaks ties, so (2,0) sorts after (1,99).
    /// </summary>
    public int CompareTo(TextPosition other) => Line == other.Line
        ? Column.CompareTo(other.Column)
        : Line.CompareTo(other.Line);
}

public readonly record struct TextSelection(TextPosition Anchor, TextPosition Focus)
{
    /// <summary>
    /// The default value has both ends at (0,0), so it is empty.
    /// </summary>
    public static readonly TextSelection None = default;

    public TextPosition Start => Anchor.CompareTo(Focus) <= 0 ? Anchor : Focus;

    public TextPosition End => Anchor.CompareTo(Focus) <= 0 ? Focus : Anchor;

    public bool IsEmpty => Start.CompareTo(End) == 0;

    public (int Start, int End)? RangeOn(long line, int length)
    {
        if (IsEmpty || line < Start.Line || line > End.Line)
        {
            return null;
        }

        var start = line == Start.Line ? Math.Clamp(Start.Column, 0, length) : 0;
        var end = line == End.Line ? Math.Clamp(End.Column, 0, length) : length;
        return end < start ? null : (start, end);
    }
}

public static class SelectionText
{
    public static string Build(TextSelection selection, Func<long, string?> lineAt)
    {
        ArgumentNullException.ThrowIfNull(lineAt);
        if (selection.IsEmpty)
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder();
        var first = true;
        for (var line = selection.Start.Line; line <= selection.End.Line; line++)
        {
            // Lines for which the callback returns null are skipped and add no separator.
            var text = lineAt(line);
            if (text is null)
            {
                continue;
            }

            var range = selection.RangeOn(line, text.Length);
            if (range is null)
            {
                continue;
            }

            if (!first)
            {
                // Separators go only between emitted pieces, so there is no trailing CRLF.
                builder.Append("\r\n");
            }

            first = false;
            builder.Append(text, range.Value.Start, range.Value.End - range.Value.Start);
        }

        return builder.ToString();
    }
}
