/*
 * Drives each device reader directly against a local simulator of its device. ModbusTcpReader
 * reads a ModbusTcpDeviceStandIn register image, SmaEnergyMeterReader reads UDP datagrams from
 * SmaEnergyMeterStandIn, and AuroraSerialReader talks to AuroraInverterStandIn over a
 * pseudo-terminal. Device builds the DeviceConfiguration that all three tests use, with empty
 * register, command and parameter lists by default. FreeUdpPort is internal so DeviceTestApiTests
 * can reuse it.
 */
using System.Net;
using System.Net.Sockets;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;
using PrileBex.Next.Stubs;

namespace PrileBex.Next.Tests.Devices;

public sealed class DeviceReaderTests
{
    /// <summary>
    /// Id, name and device type are fixed; only connection, registers, commands, parameters and
    /// profile vary between tests.
    /// </summary>
    private static DeviceConfiguration Device(string transport, string? host, int port, int unitId,
        IReadOnlyList<RegisterDefinition>? registers = null, IReadOnlyList<DeviceCommandDefinition>? commands = null,
        Dictionary<string, string>? parameters = null, string profile = "test")
        => new("dev-1", "Dispositivo", "inverter", new DeviceConnectionSettings(transport, host, port, unitId), profile,
            registers ?? [], commands ?? [], parameters ?? []);

    [Fact]
    public async Task Modbus_reads_decodes_and_scales_registers_against_the_stand_in()
    {
        // Image addresses are one lower than the configured ones: modbusAddressOffset -1.
        var image = new Dictionary<int, ushort>
        {
            [40200] = 23456, [40201] = unchecked((ushort)-1), [40206] = 0x0001, [40207] = 0x0002,
            [40230] = 6, [30012] = 0x3FC0, [30013] = 0x0000, [40100] = 0b101
        };
        // Port 0 lets the OS choose, and StartAsync returns the port the device must connect to.
        using var standIn = new ModbusTcpDeviceStandIn(image);
        var port = await standIn.StartAsync(0, CancellationToken.None);
        var status = new Dictionary<string, string> { ["6"] = "In produzione" };
        var bits = new Dictionary<string, string> { ["bit0"] = "Guasto a terra", ["bit2"] = "Sezionatore aperto" };
        var device = Device("modbus-tcp", "127.0.0.1", port, 1,
        [
            new("ac_power", 40201, 1, "int16", 1m, "W", true, ScaleFactorCode: "ac_power_sf"),
            new("ac_power_sf", 40202, 1, "sunssf", 1m, "", true),
            new("energy_total", 40207, 2, "uint32", 0.001m, "kWh", true),
            new("operating_state", 40231, 1, "enum16", 1m, "", false, ValueMap: status),
            new("power_factor", 30013, 2, "float32", 1m, "", true),
            new("events", 40101, 1, "bitfield16", 1m, "", true, ValueMap: bits),
            new("missing", 40999, 1, "uint16", 1m, "", true)
        ], parameters: new() { ["modbusAddressOffset"] = "-1" });

        var results = await new ModbusTcpReader().ReadAsync(device, 2000, includeDisabled: true, CancellationToken.None);

        Assert.Equal(["ac_power", "ac_power_sf", "energy_total", "operating_state", "power_factor", "events", "missing"],
            results.Select(item => item.Code));
        // ac_power reads 23456 at image 40200 and takes its sunssf factor from 40201 as int16 -1,
        // so 23456 × 10^-1 = 2345.6.
        Assert.Equal(2345.6m, results[0].NumericValue);
        // uint32 takes the high word first: 0x0001, 0x0002 is 65538, and 65538 × 0.001 = 65.538.
        Assert.Equal(65.538m, results[2].NumericValue);
        Assert.Equal("In produzione", results[3].DecodedStatus);
        // 0x3FC0 and 0x0000 joined high word first form the IEEE 754 single 1.5.
        Assert.Equal(1.5m, results[4].NumericValue);
        // Image word 0b101 sets bits 0 and 2, and their labels are joined with a comma.
        Assert.Equal("Guasto a terra, Sezionatore aperto", results[5].DecodedStatus);
        // 40999 shifts to 40998, which is absent from the image; the failure stays on its own
        // result instead of aborting the read, and the error carries the Modbus exception code 02
        // for an illegal data address.
        Assert.False(results[6].Success);
        Assert.Contains("02", results[6].Error);
        // Without includeDisabled, operating_state, the only register marked disabled, is skipped,
        // leaving six results.
        Assert.Equal(6, (await new ModbusTcpReader().ReadAsync(device, 2000, includeDisabled: false, CancellationToken.None)).Count);
    }

    [Fact]
    public async Task Sma_meter_values_are_decoded_from_the_datagrams_of_the_configured_sender()
    {
        // The meter sends datagrams to this port every 50 ms until stop is cancelled.
        var port = FreeUdpPort();
        using var stop = new CancellationTokenSource();
        await new SmaEnergyMeterStandIn(
            [new(0, 1, 4, 0, 12345), new(0, 1, 8, 0, 3_600_000_000)], intervalMs: 50).StartAsync(port, stop.Token);
        // Address and Count name the index and type that the records above carry in their second
        // and third positions; the unit id is 0 here.
        var device = Device("sma-speedwire-udp", "127.0.0.1", port, 0,
        [
            new("serial_number", 0, 4, "uint32", 1m, "", true),
            new("software_version", 0, 4, "string", 1m, "", true),
            new("active_power_import", 1, 4, "obis32", 0.1m, "W", true),
            new("active_energy_import", 1, 8, "obis64", 0.000001m, "kWh", true),
            new("frequency", 14, 4, "obis32", 0.001m, "Hz", true)
        ]);

        var results = await new SmaEnergyMeterReader().ReadAsync(device, 2000, true, CancellationToken.None);

        Assert.Equal(3_000_123_456m, results[0].NumericValue);
        Assert.Equal("2.0.18.R", results[1].TextValue);
        // 12345 × 0.1 = 1234.5 W, and the 64-bit energy is 3 600 000 000 × 0.000001 = 3600 kWh.
        Assert.Equal(1234.5m, results[2].NumericValue);
        Assert.Equal(3600m, results[3].NumericValue);
        // No record carries index 14, so frequency fails while the others succeed.
        Assert.False(results[4].Success);
        // Datagrams from another sender are ignored: nothing arrives from 127.0.0.2.
        var otherMeter = device with { Connection = device.Connection with { Host = "127.0.0.2" } };
        // The reader only accepts datagrams from the configured host, so with no matching sender
        // it throws TimeoutException after 300 ms instead of returning failed results.
        await Assert.ThrowsAsync<TimeoutException>(() => new SmaEnergyMeterReader().ReadAsync(otherMeter, 300, true, CancellationToken.None));
        stop.Cancel();
    }

    [Fact]
    public async Task Aurora_reader_talks_to_the_inverter_stand_in_over_a_pseudo_terminal()
    {
        // StartAsync creates the terminal under this fresh directory and returns the device path
        // that the reader opens.
        var directory = Directory.CreateTempSubdirectory("aurora-").FullName;
        using var standIn = new AuroraInverterStandIn(2);
        var port = await standIn.StartAsync(directory, CancellationToken.None);
        DeviceCommandDefinition[] commands =
        [
            new("grid_voltage", "Grid Voltage", "59", "1 0 0 0 0 0", "V", true),
            new("grid_power", "Grid Power", "59", "3 0 0 0 0 0", "kW", true),
            new("total_energy", "Total Energy", "78", "5 0 0 0 0 0", "kWh", true),
            new("unknown", "Variabile", "59", "99", "", true)
        ];
        var device = Device("rs485", port, 19200, 2, commands: commands, profile: "aurora-string-legacy-v1");

        var results = await new AuroraSerialReader().ReadAsync(device, 1000, true, CancellationToken.None);

        Assert.Equal([230.5m, 2.3455m, 9876.543m], results.Take(3).Select(item => item.NumericValue));
        // The unknown variable yields a failed result with this message rather than an exception.
        Assert.Equal("Variabile inesistente", results[3].Error);
        // Another address gets silence, so every command fails; a missing port cannot be opened.
        var other = await new AuroraSerialReader().ReadAsync(device with { Connection = device.Connection with { UnitId = 3 } }, 100, true, CancellationToken.None);
        // Silence from an address yields a failed result per command, not an exception, while an
        // unopenable port does throw.
        Assert.All(other, item => Assert.False(item.Success));
        // System.IO.Ports reports a missing device as UnauthorizedAccessException (the controller maps it to 502).
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new AuroraSerialReader().ReadAsync(
            device with { Connection = device.Connection with { Host = Path.Combine(directory, "none") } }, 100, true, CancellationToken.None));
    }

    internal static int FreeUdpPort()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }
}
