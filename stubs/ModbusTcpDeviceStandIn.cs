// Stand-in for a Modbus TCP field device (inverter, meter...) that cannot be had here. It listens on
// 127.0.0.1 and answers the read functions 03 (holding) and 04 (input registers) from one register
// image, whatever the unit id; an address outside the image gives Modbus exception 02, any other
// function exception 01.
// CLI: dotnet run --project stubs -- modbus-device [--port 1502] [--image registers.json] [40187=2300 ...]
// (the JSON image is an object {"40187": 2300, ...}; values are 16-bit words, negatives as int16).
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace PrileBex.Next.Stubs;

public sealed class ModbusTcpDeviceStandIn(IReadOnlyDictionary<int, ushort> registers) : IDisposable
{
    private TcpListener? _listener;

    public static async Task<int> RunAsync(string[] options, CancellationToken cancellationToken)
    {
        var image = new Dictionary<int, ushort>();
        if (StandInOptions.Get(options, "--image") is { } path)
        {
            foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path))!)
            {
                image[int.Parse(key, CultureInfo.InvariantCulture)] = unchecked((ushort)value);
            }
        }
        foreach (var (key, value) in StandInOptions.Entries(options))
        {
            image[int.Parse(key, CultureInfo.InvariantCulture)] = unchecked((ushort)int.Parse(value, CultureInfo.InvariantCulture));
        }

        using var standIn = new ModbusTcpDeviceStandIn(image);
        var port = await standIn.StartAsync(StandInOptions.GetInt(options, "--port", 1502), cancellationToken);
        Console.WriteLine($"Dispositivo Modbus TCP simulato in ascolto su 127.0.0.1:{port} ({image.Count} registri).");
        await Task.Delay(Timeout.Infinite, cancellationToken).ContinueWith(_ => { }, CancellationToken.None);
        return 0;
    }

    /// <summary>Listens on 127.0.0.1:port (0 picks a free port) until cancelled; returns the port.</summary>
    public Task<int> StartAsync(int port, CancellationToken cancellationToken)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        cancellationToken.Register(Dispose);
        _ = AcceptAsync(_listener);
        return Task.FromResult(((IPEndPoint)_listener.LocalEndpoint).Port);
    }

    public void Dispose() => _listener?.Stop();

    private async Task AcceptAsync(TcpListener listener)
    {
        try
        {
            while (true)
            {
                _ = ServeAsync(await listener.AcceptTcpClientAsync());
            }
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
        {
            // Listener stopped.
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var header = new byte[7];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    var pdu = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) - 1];
                    await stream.ReadExactlyAsync(pdu);
                    var reply = Answer(pdu);
                    var frame = new byte[7 + reply.Length];
                    header.AsSpan(0, 4).CopyTo(frame);
                    BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(reply.Length + 1));
                    frame[6] = header[6];
                    reply.CopyTo(frame, 7);
                    await stream.WriteAsync(frame);
                }
            }
            catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException)
            {
                // Client closed the connection.
            }
        }
    }

    private byte[] Answer(byte[] pdu)
    {
        var function = pdu[0];
        if (function is not (3 or 4) || pdu.Length < 5)
        {
            return [(byte)(function | 0x80), 1];
        }

        var address = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1));
        var count = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
        // A count outside 1 to 125 gives exception 02 here, but the Modbus specification answers
        // such a count with exception 03 (illegal data value). Exception 02 matches the
        // specification only for addresses that are missing from the image.
        if (count is < 1 or > 125 || Enumerable.Range(address, count).Any(item => !registers.ContainsKey(item)))
        {
            return [(byte)(function | 0x80), 2];
        }

        var reply = new byte[2 + count * 2];
        reply[0] = function;
        reply[1] = (byte)(count * 2);
        for (var index = 0; index < count; index++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2 + index * 2), registers[address + index]);
        }
        return reply;
    }
}
