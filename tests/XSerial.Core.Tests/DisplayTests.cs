/*
 * Checks the display layer: the text builder's handling of terminal control bytes, split UTF-8,
 * sent lines and markers; the hex builder's 16-byte rows; the log summary against its own guide's
 * examples; the line buffer's eviction counters; and copying a backward selection.
 */
using System.Text;
using XSerial.Core.Display;
using XSerial.Core.Records;

namespace XSerial.Core.Tests;

public sealed class DisplayTests
{
    private static readonly DateTimeOffset Time = DateTimeOffset.UnixEpoch;

    /// <summary>
    /// Every test record carries sequence 1 and the Unix epoch time.
    /// </summary>
    private static SessionRecord Record(RecordKind kind, byte[] data) => new(1, kind, Time, data);

    private static SessionRecord Data(string text) => Record(RecordKind.Data, Encoding.UTF8.GetBytes(text));

    private static string[] Texts(IDisplayBuilder builder)
        => Enumerable.Range(0, builder.Lines.Count).Select(i => builder.Lines[i].Text).ToArray();

    /// <summary>
    /// Cases: CR returns to column 0 and overwrites, ESC[K erases to the end, ESC[2K erases the
    /// line and the style sequence leaves no text, backspace steps back, a tab advances to column
    /// 8, control bytes become visible symbols, and a lone invalid byte is shown escaped.
    /// </summary>
    [Theory]
    [InlineData("one\ntwo\n", new[] { "one", "two" })]
    [InlineData("abc\rX\n", new[] { "Xbc" })]
    [InlineData("abcdef\rab\u001b[K\n", new[] { "ab" })]
    [InlineData("abcdef\r\u001b[2K\u001b[1mz\n", new[] { "z" })]
    [InlineData("ab\bX\n", new[] { "aX" })]
    [InlineData("a\tb\n", new[] { "a       b" })]
    [InlineData("\u0001\u007f\n", new[] { "␁␡" })]
    [InlineData("A\xC3\n", new[] { "A\\xC3" })]
    public void TextBuilderAppliesTerminalControls(string input, string[] expected)
    {
        var builder = new TextLineBuilder(16);
        // Latin1 maps each char to the byte of the same value, so "\xC3" becomes the single byte
        // 0xC3, which is not valid UTF-8 on its own.
        builder.Append(Record(RecordKind.Data, Encoding.Latin1.GetBytes(input)));
        Assert.Equal(expected, Texts(builder));
        Assert.Null(builder.Pending);
    }

    [Fact]
    public void TextBuilderJoinsACharacterSplitAcrossRecords()
    {
        var builder = new TextLineBuilder(16);
        byte[] bytes = Encoding.UTF8.GetBytes("한\n");
        // The character takes three UTF-8 bytes; two of them form nothing yet, so no pending line
        // appears.
        builder.Append(Record(RecordKind.Data, bytes[..2]));
        Assert.Null(builder.Pending);
        builder.Append(Record(RecordKind.Data, bytes[2..]));
        Assert.Equal(["한"], Texts(builder));
    }

    [Fact]
    public void MarkerEndsThePartialLineAndSentLinesStandAlone()
    {
        var builder = new TextLineBuilder(16);
        builder.Append(Data("partial"));
        // The sent record splits on CRLF into two separate sent lines placed before the data line,
        // which stays pending until the DeviceLost marker closes it.
        builder.Append(Record(RecordKind.Sent, Encoding.UTF8.GetBytes("a\r\nb")));
        Assert.Equal("partial", builder.Pending!.Text);
        builder.Append(Record(RecordKind.DeviceLost, Encoding.UTF8.GetBytes("gone")));

        Assert.Equal(["» a", "» b", "partial"], Texts(builder)[..3]);
        Assert.Equal([LineKind.Sent, LineKind.Sent, LineKind.Data, LineKind.Marker],
            Enumerable.Range(0, 4).Select(i => builder.Lines[i].Kind));
        Assert.Contains("장치 분리", builder.Lines[3].Text);
        Assert.EndsWith("· gone ──", builder.Lines[3].Text);
        Assert.Null(builder.Pending);
    }

    [Fact]
    public void HexBuilderMakesSixteenByteRowsAndKeepsSendsApart()
    {
        var builder = new HexRowBuilder(16);
        // Nineteen bytes: sixteen fill the first row and "Hel" stays pending.
        builder.Append(Data("0123456789ABCDEFHel"));
        builder.Append(Record(RecordKind.Sent, new byte[20]));
        // A full hex column is 16×2 digits plus 15 spaces, 47 characters, then two spaces; "48 65
        // 6C" is 8, so 41 pad characters reach the same 49-character offset.
        Assert.Equal("48 65 6C" + new string(' ', 13 * 3 + 2) + "Hel", builder.Pending!.Text);
        builder.Append(Data("\n"));
        // The 20 sent bytes make rows 1 and 2 (16 + 4), the newline completes row 3 with a dot for
        // 0x0A, and the Disconnected marker is row 4.
        builder.Append(Record(RecordKind.Disconnected, SessionRecord.NoData));

        string[] lines = Texts(builder);
        Assert.Equal(5, lines.Length);
        Assert.Equal("30 31 32 33 34 35 36 37 38 39 41 42 43 44 45 46  0123456789ABCDEF", lines[0]);
        Assert.StartsWith("» 00 00", lines[1]);
        Assert.EndsWith("  " + new string('.', 16), lines[1]);
        Assert.EndsWith(" Hel.", lines[3]);
        Assert.Equal(LineKind.Marker, builder.Lines[4].Kind);
        Assert.Null(builder.Pending);
    }

    [Fact]
    public void SummaryGathersEachGuideExampleAndRefusesEachRejection()
    {
        // Each guide example must be accepted with the key and fields it lists, each rejection
        // refused, and the final count proves refused lines added no rows.
        var summary = new LogSummary();
        foreach (LogFormatGuide.Example example in LogFormatGuide.Examples)
        {
            Assert.True(summary.Ingest(example.Line, Time), example.Line);
            LogRow row = summary.Rows[^1];
            Assert.Equal(example.Key, row.Key);
            Assert.Equal(example.Cells, row.Fields.Select(f => $"{f.Title}={f.Text}"));
        }

        foreach (LogFormatGuide.Rejection rejection in LogFormatGuide.Rejections)
        {
            Assert.False(summary.Ingest(rejection.Line, Time), rejection.Line);
        }

        Assert.Equal(LogFormatGuide.Examples.Count, summary.Rows.Count);
    }

    [Fact]
    public void LineBufferEvictsTheOldest()
    {
        // Capacity 16 with 20 added: four are evicted, so index 0 holds "4" and index 15 holds
        // "19".
        var buffer = new DisplayLineBuffer(16);
        for (int i = 0; i < 20; i++)
        {
            buffer.Add(new DisplayLine(Time, i.ToString()));
        }

        Assert.Equal(16, buffer.Count);
        Assert.Equal("4", buffer[0].Text);
        Assert.Equal("19", buffer[15].Text);
        Assert.Equal(4, buffer.EvictedLines);
        Assert.Equal(20, buffer.TotalAdded);
        Assert.Throws<ArgumentOutOfRangeException>(() => buffer[16]);
    }

    [Fact]
    public void SelectionCopiesABackwardRangeAcrossLines()
    {
        string?[] lines = ["first line", null, "second", "third line"];
        var selection = new TextSelection(new TextPosition(3, 5), new TextPosition(0, 6));

        Assert.Equal("line\r\nsecond\r\nthird", SelectionText.Build(selection, i => lines[i]));
        // Column 80 is clamped to the line's length of 6.
        Assert.Equal((0, 6), new TextSelection(new TextPosition(2, 80), new TextPosition(2, 0)).RangeOn(2, 6));
        Assert.Equal(string.Empty, SelectionText.Build(TextSelection.None, i => lines[i]));
    }
}
