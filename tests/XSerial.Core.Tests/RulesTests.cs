/*
 * Checks small rule helpers: frame-format strings such as 8N1, the lookup of another tab holding a
 * port, the record store's eviction and sequence numbering, and the rate estimator's windowed
 * average.
 */
using XSerial.Abstractions;
using XSerial.Core.Records;
using XSerial.Core.Sessions;

namespace XSerial.Core.Tests;

public sealed class RulesTests
{
    /// <summary>
    /// Failed parses still leave 8, None and One in the out values. Input is trimmed and 1.5 stop
    /// bits parse, while 3 stop bits, parity X, 9 data bits or a missing stop digit fail.
    /// </summary>
    [Theory]
    [InlineData(" 7e2 ", true, 7, SerialParity.Even, SerialStopBits.Two)]
    [InlineData("8N1.5", true, 8, SerialParity.None, SerialStopBits.OnePointFive)]
    [InlineData("5S1", true, 5, SerialParity.Space, SerialStopBits.One)]
    [InlineData("8N3", false, 8, SerialParity.None, SerialStopBits.One)]
    [InlineData("8X1", false, 8, SerialParity.None, SerialStopBits.One)]
    [InlineData("9N1", false, 8, SerialParity.None, SerialStopBits.One)]
    [InlineData("8N", false, 8, SerialParity.None, SerialStopBits.One)]
    public void FrameFormatParsesDataParityAndStopBits(string text, bool ok, int dataBits, SerialParity parity, SerialStopBits stopBits)
    {
        Assert.Equal(ok, FrameFormat.TryParse(text, out int d, out SerialParity p, out SerialStopBits s));
        Assert.Equal((dataBits, parity, stopBits), (d, p, s));
    }

    [Fact]
    public void FrameFormatApplyRefusesWhatItCannotParse()
    {
        var settings = new SerialSettings("COM1", 9600, 8, SerialParity.None, SerialStopBits.One, SerialHandshake.None, true, true);
        // Apply changes only what the string sets and keeps the other settings; an unknown parity
        // letter throws FormatException.
        Assert.Equal(settings with { DataBits = 7, Parity = SerialParity.Odd }, FrameFormat.Apply(settings, "7O1"));
        Assert.Throws<FormatException>(() => FrameFormat.Apply(settings, "8Q1"));
    }

    [Fact]
    public void PortExclusivityFindsAnotherTabHoldingThePort()
    {
        // Port names match case-insensitively, the asking tab is excluded, idle tabs hold nothing,
        // a blank name is always free, and Closing still counts as holding the port.
        PortHolder[] tabs =
        [
            new("idle", "COM1", SessionState.Idle),
            new("me", "COM1", SessionState.Connected),
            new("waiting", "com1", SessionState.WaitingReconnect),
        ];
        Assert.Equal("waiting", PortExclusivity.FindHolder(tabs, "COM1", "me"));
        Assert.Equal("me", PortExclusivity.FindHolder(tabs, "COM1", "idle"));
        Assert.True(PortExclusivity.IsFree(tabs, "COM2", "me"));
        Assert.True(PortExclusivity.IsFree(tabs, " ", "me"));
        Assert.False(PortExclusivity.Holds(SessionState.Idle));
        Assert.True(PortExclusivity.Holds(SessionState.Closing));
    }

    [Fact]
    public void RecordStoreEvictsOldestAndReportsTheGap()
    {
        // Budget 1024: after the third record 1200 bytes exceed it and the 600 goes; the 2000-byte
        // record then pushes out both 300s, totalling 1200 evicted bytes in 3 records, yet the
        // newest is kept although it alone exceeds the budget.
        var store = new RecordStore(1024);
        store.Append(RecordKind.Data, DateTimeOffset.Now, new byte[600]);
        store.Append(RecordKind.Data, DateTimeOffset.Now, new byte[300]);
        store.Append(RecordKind.Data, DateTimeOffset.Now, new byte[300]);
        store.Append(RecordKind.Data, DateTimeOffset.Now, new byte[2000]);

        Assert.Equal(1200, store.EvictedBytes);
        Assert.Equal(3, store.EvictedRecords);
        Assert.Equal((4, 4), (store.FirstSequence, store.LastSequence));

        var copied = new List<SessionRecord>();
        Assert.True(store.CopySince(1, copied));
        Assert.Equal([4L], copied.Select(r => r.Sequence));
        // With maxCount 0 the call returns false and adds nothing, so the list still holds one
        // record.
        Assert.False(store.CopySince(3, copied, maxCount: 0));
        Assert.Single(copied);

        // Clearing keeps the numbering going, so the next record after 4 is 5.
        store.Clear();
        Assert.Equal(5, store.FirstSequence);
        Assert.Equal(5, store.Append(RecordKind.Sent, DateTimeOffset.Now, []).Sequence);
    }

    [Fact]
    public void RateEstimatorAveragesOverItsWindow()
    {
        // With a one-second window: 500 at 0.5 s gives 1000 per second, 1500 at 1.5 s still gives
        // 1000 (1000 more over the last second), and a count that falls back to 100 gives 0.
        var rate = new RateEstimator(TimeSpan.FromSeconds(1));
        Assert.Equal(0, rate.Update(0, TimeSpan.Zero));
        Assert.Equal(1000, rate.Update(500, TimeSpan.FromSeconds(0.5)));
        Assert.Equal(1000, rate.Update(1500, TimeSpan.FromSeconds(1.5)));
        Assert.Equal(0, rate.Update(100, TimeSpan.FromSeconds(2)));
    }
}
