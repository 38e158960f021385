// Stand-in for an Aurora (Power-One / ABB) inverter on RS-485, which cannot be had here. It starts
// Debian's socat for a pseudo-terminal pair (<dir>/inverter, <dir>/port), listens on one end and
// answers AuroraProtocol frames with a valid CRC for its own address only (silence for any other):
// 50 states, 52 part number and 63 serial number (6 ASCII bytes), 58 version (model letter), 59 and
// 68 float values and 78 energy counters (uint32) by the first parameter, 51 for other commands.
// The reader opens <dir>/port as its serial port.
// CLI: dotnet run --project stubs -- aurora-inverter [--address 2] [--dir /tmp/prilebex-aurora] [--model i]
//      [--serial 123456] [59.3=2345.5 78.5=9876543 ...]   ("command.parameter=value")
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.Stubs;

public sealed class AuroraInverterStandIn(
    int address, IReadOnlyDictionary<(byte Command, byte Parameter), decimal>? values = null, char model = 'i', string serialNumber = "123456")
    : IDisposable
{
    /// <summary>Grid voltage, current, power (W), temperature; daily and total energy (Wh).</summary>
    public static readonly IReadOnlyDictionary<(byte Command, byte Parameter), decimal> DefaultValues =
        new Dictionary<(byte, byte), decimal>
        {
            [(59, 1)] = 230.5m, [(59, 2)] = 10.25m, [(59, 3)] = 2345.5m, [(59, 21)] = 41.5m,
            [(78, 0)] = 12345, [(78, 5)] = 9876543, [(68, 1)] = 12345, [(68, 6)] = 9876543
        };

    private readonly IReadOnlyDictionary<(byte Command, byte Parameter), decimal> _values = values ?? DefaultValues;
    private Process? _socat;
    private SerialPort? _port;

    public static async Task<int> RunAsync(string[] options, CancellationToken cancellationToken)
    {
        var values = new Dictionary<(byte, byte), decimal>(DefaultValues);
        foreach (var (key, value) in StandInOptions.Entries(options))
        {
            var parts = key.Split('.');
            values[(byte.Parse(parts[0], CultureInfo.InvariantCulture), byte.Parse(parts[1], CultureInfo.InvariantCulture))] =
                decimal.Parse(value, CultureInfo.InvariantCulture);
        }

        var address = StandInOptions.GetInt(options, "--address", 2);
        using var standIn = new AuroraInverterStandIn(address, values,
            (StandInOptions.Get(options, "--model") ?? "i")[0], StandInOptions.Get(options, "--serial") ?? "123456");
        // SIGTERM ends the stand-in like Ctrl+C, so socat is ended too.
        using var terminate = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var onTerminate = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, context => { context.Cancel = true; terminate.Cancel(); });
        var directory = StandInOptions.Get(options, "--dir") ?? Path.Combine(Path.GetTempPath(), "prilebex-aurora");
        var port = await standIn.StartAsync(directory, terminate.Token);
        Console.WriteLine($"Inverter Aurora simulato all'indirizzo {address} sulla porta seriale {port}.");
        await Task.Delay(Timeout.Infinite, terminate.Token).ContinueWith(_ => { }, CancellationToken.None);
        return 0;
    }

    /// <summary>Creates the pseudo-terminal pair in directory and returns the path the reader opens.</summary>
    public async Task<string> StartAsync(string directory, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directory);
        var inverterEnd = Path.Combine(directory, "inverter");
        var readerEnd = Path.Combine(directory, "port");
        File.Delete(inverterEnd);
        File.Delete(readerEnd);
        _socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={inverterEnd} pty,raw,echo=0,link={readerEnd}") { RedirectStandardError = true })!;
        for (var attempt = 0; attempt < 250 && !(File.Exists(inverterEnd) && File.Exists(readerEnd)); attempt++)
        {
            await Task.Delay(20, cancellationToken);
        }

        _port = AuroraSerialReader.CreatePort(inverterEnd, AuroraProtocol.DefaultBaudRate, 200);
        _port.Open();
        cancellationToken.Register(Dispose);
        _ = Task.Factory.StartNew(() => Serve(_port), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        return readerEnd;
    }

    public void Dispose()
    {
        var socat = Interlocked.Exchange(ref _socat, null);
        if (socat is { HasExited: false })
        {
            socat.Kill();
        }
        socat?.Dispose();
        Interlocked.Exchange(ref _port, null)?.Dispose();
    }

    private void Serve(SerialPort port)
    {
        var frame = new List<byte>(AuroraProtocol.RequestLength);
        try
        {
            while (port.IsOpen)
            {
                try
                {
                    frame.Add(checked((byte)port.ReadByte()));
                }
                catch (TimeoutException)
                {
                    // A pause ends a partial frame.
                    frame.Clear();
                    continue;
                }

                if (frame.Count < AuroraProtocol.RequestLength)
                {
                    continue;
                }

                var request = frame.ToArray();
                var (high, low) = AuroraProtocol.CalculateCrc(request.AsSpan(0, 8));
                if (request[8] != high || request[9] != low)
                {
                    frame.RemoveAt(0);
                    continue;
                }

                frame.Clear();
                if (request[0] == address)
                {
                    var reply = Reply(request[1], request[2]);
                    var (replyHigh, replyLow) = AuroraProtocol.CalculateCrc(reply);
                    port.Write([.. reply, replyHigh, replyLow], 0, AuroraProtocol.ResponseLength);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or OverflowException or ObjectDisposedException)
        {
            // Port closed.
        }
    }

    private byte[] Reply(byte command, byte parameter)
    {
        const byte ok = 0, producing = 6;
        var reply = new byte[6];
        switch (command)
        {
            case 50:
                return [ok, producing, 2, 2, 2, 0];
            case 52 or 63:
                return Encoding.ASCII.GetBytes((command == 52 ? "-3G79-" : serialNumber).PadRight(6)[..6]);
            case 58:
                return [ok, producing, (byte)model, (byte)'A', (byte)'N', (byte)'T'];
            case 59 or 68 or 78 when _values.TryGetValue((command, parameter), out var value):
                reply[1] = producing;
                if (command == 78)
                {
                    BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(2), (uint)value);
                }
                else
                {
                    BinaryPrimitives.WriteSingleBigEndian(reply.AsSpan(2), (float)value);
                }
                return reply;
            case 59 or 68 or 78:
                return [52, producing, 0, 0, 0, 0];
            default:
                return [51, producing, 0, 0, 0, 0];
        }
    }
}
