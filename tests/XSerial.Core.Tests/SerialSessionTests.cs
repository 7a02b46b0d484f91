/*
 * Drives SerialSession against FakeSerialPort, which acts as both opener and enumerator. It covers
 * connect, receive, send and disconnect, a refused open, a write and a close that never finish,
 * and a device unplugged and plugged back as the same or a different one. Reading happens in the
 * background, so Until polls a condition before asserting it, and record kinds are read back from
 * the session's store to check what was logged.
 */
using System.Text;
using XSerial.Abstractions;
using XSerial.Core.Display;
using XSerial.Core.Records;
using XSerial.Core.Sessions;
using XSerial.Core.Simulation;

namespace XSerial.Core.Tests;

public sealed class SerialSessionTests
{
    private static readonly PortInfo Port = new("COM1", "USB Serial");
    private static readonly SerialSettings Settings = new("COM1", 115200, 8, SerialParity.None, SerialStopBits.One, SerialHandshake.None, true, true);

    private readonly FakeSerialPort _fake = new(Port);
    private readonly SerialSession _session;

    public SerialSessionTests() => _session = new SerialSession(_fake, _fake);

    /// <summary>
    /// The default of 200 tries at 25 ms waits up to about five seconds.
    /// </summary>
    private static async Task Until(Func<bool> condition, int tries = 200)
    {
        for (int i = 0; i < tries && !condition(); i++)
        {
            await Task.Delay(25);
        }

        Assert.True(condition());
    }

    private RecordKind[] Kinds()
    {
        var records = new List<SessionRecord>();
        _session.Store.CopySince(0, records);
        return records.Select(r => r.Kind).ToArray();
    }

    [Fact]
    public async Task ConnectReceiveSendAndDisconnect()
    {
        Assert.Null(await _session.ConnectAsync(Settings, Port));
        Assert.Equal(SessionState.Connected, _session.State);
        Assert.Equal(Settings, _session.Settings);

        // 11 bytes plus 3 plus 2 make the 16 awaited below, and "hal" and "f" arrive in separate
        // chunks but join into one line.
        _fake.Feed("temp: 21.5\nhal"u8.ToArray());
        _fake.Feed("f\n"u8.ToArray());
        _fake.Current!.RaiseError(SerialErrorKind.Parity);
        await Until(() => _session.RxBytes == 16);
        Assert.Null(await _session.SendAsync("hi\n"u8.ToArray()));
        Assert.Equal("hi\n", Encoding.ASCII.GetString(_fake.Current.Written));
        // Three bytes sent and one parity error, counted both in total and by kind.
        Assert.Equal((3, 1, 1), (_session.TxBytes, _session.TotalErrors, _session.ErrorCount(SerialErrorKind.Parity)));

        await _session.DisconnectAsync();
        Assert.Equal(SessionState.Idle, _session.State);
        Assert.Null(_session.Settings);
        // The connection is disposed exactly once, and a send after disconnect returns an error.
        Assert.Equal(1, _fake.Current.DisposeCount);
        Assert.NotNull(await _session.SendAsync([1]));

        var builder = new TextLineBuilder(64);
        var records = new List<SessionRecord>();
        _session.Store.CopySince(0, records);
        // Replaying the store through a text builder shows the connect marker with the settings
        // summary first, then the received and sent lines, then the disconnect marker.
        records.ForEach(builder.Append);
        string[] lines = Enumerable.Range(0, builder.Lines.Count).Select(i => builder.Lines[i].Text).ToArray();
        Assert.Contains("COM1 115200 8N1", lines[0]);
        Assert.Equal(["temp: 21.5", "half", "» hi"], lines[1..4]);
        Assert.Contains("연결 끊음", lines[4]);
    }

    [Fact]
    public async Task FailedOpenReturnsToIdleWithAMessage()
    {
        // The failed open leaves the session idle with no records, and the next connect succeeds.
        _fake.NextOpenFailure = OpenFailureKind.AccessDenied;
        string? error = await _session.ConnectAsync(Settings, Port);
        Assert.Contains("권한", error);
        Assert.Equal(SessionState.Idle, _session.State);
        Assert.Empty(Kinds());
        Assert.Null(await _session.ConnectAsync(Settings, Port));
    }

    [Fact]
    public async Task StalledWriteIsCancelled()
    {
        await _session.ConnectAsync(Settings, Port);
        _fake.BlockWrites = true;
        // The stalled write returns an error, counts no sent bytes and leaves the session
        // connected.
        Assert.NotNull(await _session.SendAsync([1, 2]));
        Assert.Equal(0, _session.TxBytes);
        Assert.Equal(SessionState.Connected, _session.State);
    }

    [Fact]
    public async Task StalledCloseKeepsTheSessionClosing()
    {
        await _session.ConnectAsync(Settings, Port);
        _fake.BlockClose = true;
        // Not awaited: 100 ms later the close is still running, the state is Closing and no
        // Disconnected record exists.
        Task closing = _session.DisconnectAsync();
        await Task.Delay(100);
        Assert.False(closing.IsCompleted);
        Assert.Equal(SessionState.Closing, _session.State);
        Assert.DoesNotContain(RecordKind.Disconnected, Kinds());
    }

    [Fact]
    public async Task DropWhileTheCloseStallsStillLeavesConnected()
    {
        await _session.ConnectAsync(Settings, Port);
        _fake.BlockClose = true;
        // Unplugging during a stalled close must still move the state off Connected within 40
        // tries, about one second.
        _fake.Unplug("COM1");
        await Until(() => _session.State != SessionState.Connected, tries: 40);
        Assert.Contains("분리", _session.StatusText);
    }

    [Fact]
    public async Task DropThenTheSameDeviceReconnects()
    {
        _session.AutoReconnect = true;
        await _session.ConnectAsync(Settings, Port);
        _fake.Unplug("COM1");
        await Until(() => _session.State == SessionState.WaitingReconnect);

        // Plugging the same device back reopens it, so the opener has run twice.
        _fake.Plug(Port);
        await Until(() => _session.State == SessionState.Connected);
        _fake.Feed([7]);
        await Until(() => _session.RxBytes == 1);
        Assert.Equal([RecordKind.Connected, RecordKind.DeviceLost, RecordKind.Reconnected, RecordKind.Data], Kinds());
        Assert.Equal(2, _fake.OpenCount);
    }

    [Fact]
    public async Task AnotherDeviceOnTheNameIsRefused()
    {
        _session.AutoReconnect = true;
        await _session.ConnectAsync(Settings, Port);
        _fake.Unplug("COM1");
        // A different description on the same name is refused: no second open happens, the session
        // keeps waiting, and disconnecting from there logs Disconnected.
        _fake.Plug(Port with { Description = "Other Device" });

        await Until(() => _session.StatusText.Contains("다른 장치"));
        Assert.Equal(SessionState.WaitingReconnect, _session.State);
        Assert.Equal(1, _fake.OpenCount);

        await _session.DisconnectAsync();
        Assert.Equal(SessionState.Idle, _session.State);
        Assert.Equal(RecordKind.Disconnected, Kinds()[^1]);
    }

    [Fact]
    public async Task DropWithoutAutoReconnectGoesIdle()
    {
        await _session.ConnectAsync(Settings, Port);
        _fake.Unplug("COM1");
        // Without auto-reconnect a drop goes straight to idle, clears the settings and logs only
        // Connected and DeviceLost.
        await Until(() => _session.State == SessionState.Idle);
        Assert.Contains("분리", _session.StatusText);
        Assert.Null(_session.Settings);
        Assert.Equal([RecordKind.Connected, RecordKind.DeviceLost], Kinds());
    }
}
