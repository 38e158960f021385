// Stand-in for an SMA Energy Meter, which cannot be had here. It sends a Speedwire datagram
// (protocol 0x6069) with the OBIS values it is given to 127.0.0.1:port every interval, as the meter
// sends to its multicast group. Values are channel 0, tariff 0: "index.type=raw" with type 4 for an
// actual value and 8 for a counter; the software version 144.0.0.0 (2.0.18.R) is always included.
// CLI: dotnet run --project stubs -- sma-meter [--port 9522] [--interval 1000] [1.4=12345 1.8=987654321 ...]
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.Stubs;

public sealed class SmaEnergyMeterStandIn(
    IReadOnlyList<SmaEnergyMeterDataPoint> values, int intervalMs = 1000, ushort susyId = 349, uint serialNumber = 3_000_123_456)
{
    public static async Task<int> RunAsync(string[] options, CancellationToken cancellationToken)
    {
        var values = StandInOptions.Entries(options).Select(entry =>
        {
            var parts = entry.Key.Split('.');
            return new SmaEnergyMeterDataPoint(0, byte.Parse(parts[0], CultureInfo.InvariantCulture),
                byte.Parse(parts[1], CultureInfo.InvariantCulture), 0, ulong.Parse(entry.Value, CultureInfo.InvariantCulture));
        }).ToArray();
        var port = StandInOptions.GetInt(options, "--port", SmaEnergyMeterReader.DefaultPort);
        await new SmaEnergyMeterStandIn(values, StandInOptions.GetInt(options, "--interval", 1000)).StartAsync(port, cancellationToken);
        Console.WriteLine($"Contatore SMA simulato: invio di {values.Length} valori OBIS a 127.0.0.1:{port}.");
        await Task.Delay(Timeout.Infinite, cancellationToken).ContinueWith(_ => { }, CancellationToken.None);
        return 0;
    }

    /// <summary>Sends the first datagram now and then one every interval until cancelled.</summary>
    public async Task StartAsync(int port, CancellationToken cancellationToken)
    {
        var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var target = new IPEndPoint(IPAddress.Loopback, port);
        await client.SendAsync(BuildDatagram(), target, cancellationToken);
        _ = Task.Run(async () =>
        {
            using (client)
            {
                try
                {
                    while (true)
                    {
                        await Task.Delay(intervalMs, cancellationToken);
                        await client.SendAsync(BuildDatagram(), target, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Stopped.
                }
            }
        }, CancellationToken.None);
    }

    private byte[] BuildDatagram()
    {
        var points = values.Append(new SmaEnergyMeterDataPoint(144, 0, 0, 0, 0x02001252)).ToArray();
        var dataLength = 12 + points.Sum(point => point.MeasurementType == 8 ? 12 : 8);
        var datagram = new byte[16 + dataLength + 4];
        "SMA\0"u8.CopyTo(datagram);
        byte[] group = [0x00, 0x04, 0x02, 0xA0, 0x00, 0x00, 0x00, 0x01];
        group.CopyTo(datagram, 4);
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(12), (ushort)dataLength);
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(14), 0x0010);
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(16), 0x6069);
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(18), susyId);
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(20), serialNumber);
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(24), (uint)Environment.TickCount64);
        var offset = 28;
        foreach (var point in points)
        {
            datagram[offset] = point.Channel;
            datagram[offset + 1] = point.Index;
            datagram[offset + 2] = point.MeasurementType;
            datagram[offset + 3] = point.Tariff;
            if (point.MeasurementType == 8)
            {
                BinaryPrimitives.WriteUInt64BigEndian(datagram.AsSpan(offset + 4), point.RawValue);
                offset += 12;
            }
            else
            {
                BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(offset + 4), (uint)point.RawValue);
                offset += 8;
            }
        }
        // The last four bytes stay zero: the end-of-data tag.
        return datagram;
    }
}
