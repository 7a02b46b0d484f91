/*
 * Tests the real serial port path by having socat create two linked pseudo-terminals in a
 * temporary folder, opening one through SystemSerialPort and the other as a plain FileStream that
 * plays the device. InitializeAsync starts socat and waits for both links to appear; DisposeAsync
 * stops socat and removes the folder. The test sends bytes in each direction and then checks the
 * reported line state.
 */
using System.Diagnostics;
using System.Text;
using XSerial.Abstractions;
using XSerial.Core.Ports;

namespace XSerial.Core.Tests;

/// <summary>The real-port path against a socat pty pair standing in for a device.</summary>
public sealed class SystemSerialPortTests : IAsyncLifetime
{
    private readonly string _folder = Directory.CreateTempSubdirectory("xserial").FullName;
    private Process? _socat;

    private string Port => Path.Combine(_folder, "port");

    private string Device => Path.Combine(_folder, "device");

    public async Task InitializeAsync()
    {
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={Device}");
        // Polls up to 100 times at 50 ms, about five seconds, for both links; if they never appear
        // the loop simply ends without raising an error.
        for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(Device)); i++)
        {
            await Task.Delay(50);
        }
    }

    public Task DisposeAsync()
    {
        // Kill and wait for exit before deleting, so socat is no longer running while its links
        // are removed.
        _socat?.Kill();
        _socat?.WaitForExit();
        Directory.Delete(_folder, true);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task ReadsWhatTheOtherEndWritesAndWritesWhatItReads()
    {
        var settings = new SerialSettings(Port, 115200, 8, SerialParity.None, SerialStopBits.One, SerialHandshake.None, false, false);
        OpenResult result = await new SystemSerialPort().OpenAsync(settings, CancellationToken.None);
        Assert.Null(result.Message);
        await using ISerialConnection connection = result.Connection!;
        // A buffer size of 1 and synchronous mode mean the device's writes reach the pty without
        // waiting in a FileStream buffer.
        await using var device = new FileStream(Device, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, false);

        await device.WriteAsync("ping\n"u8.ToArray());
        await device.FlushAsync();
        var buffer = new byte[16];
        // One five-second token covers the read, the write and the device read, so a silent port
        // fails the test instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        int count = await connection.ReadAsync(buffer, timeout.Token);
        Assert.Equal("ping\n", Encoding.ASCII.GetString(buffer, 0, count));

        await connection.WriteAsync("pong\n"u8.ToArray(), timeout.Token);
        count = await device.ReadAsync(buffer, timeout.Token);
        Assert.Equal("pong\n", Encoding.ASCII.GetString(buffer, 0, count));

        // All three flags of the reported line state are expected to read false.
        Assert.Equal(new SerialLineState(false, false, false), connection.Lines);
    }
}
