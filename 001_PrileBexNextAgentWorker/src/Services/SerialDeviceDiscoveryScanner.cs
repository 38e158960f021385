/*
 * Runs the serial scan on a pool thread through Task.Run, because port I/O here is synchronous.
 * Each port is opened once and every address in the inclusive range is asked in turn. An answering
 * inverter is compared with the configured devices on transport, trimmed port name and unit id,
 * which sets the alreadyConfigured flag.
 */
using System.IO.Ports;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.Agent.Worker.Services;

/// <summary>
/// Looks for Aurora inverters on serial ports: for each port (the requested ones, else the
/// machine's, at most 8) and each address it asks for the version (command 58); an inverter that
/// answers is reported with its model, serial number (63) and part number (52). A port that cannot
/// be opened becomes an issue.
/// </summary>
public sealed class SerialDeviceDiscoveryScanner
{
    private const string Brand = "Power-One / ABB / Fimer";

    public Task<SerialDiscoveryResponse> ScanAsync(
        SerialDiscoveryRequest request, IReadOnlyList<DeviceConfiguration> configured, CancellationToken cancellationToken)
        => Task.Run(() => Scan(request, configured, cancellationToken), cancellationToken);

    private static SerialDiscoveryResponse Scan(
        SerialDiscoveryRequest request, IReadOnlyList<DeviceConfiguration> configured, CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.UtcNow;
        // Any given PortNames list, even an empty one, replaces the machine's list; either way
        // only the first 8 are scanned, so 10 requested ports scan 8.
        var portNames = (request.PortNames ?? SerialPort.GetPortNames()).Take(8).ToArray();
        var devices = new List<DetectedSerialDevice>();
        var issues = new List<SerialDiscoveryIssue>();
        var scannedAddresses = 0;
        foreach (var portName in portNames)
        {
            // using disposes the port at the end of each iteration, also when Open fails and the
            // loop continues.
            using var port = AuroraSerialReader.CreatePort(portName, request.BaudRate, request.ResponseTimeoutMs);
            try
            {
                port.Open();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                issues.Add(new SerialDiscoveryIssue(portName, $"Porta non apribile: {exception.Message}"));
                continue;
            }

            // Both bounds are inclusive: 2 to 4 sends command 58 three times and adds 3 to
            // scannedAddresses; with Start above End the port is opened but nothing is asked.
            for (var address = request.StartAddress; address <= request.EndAddress; address++)
            {
                // Counts every address tried on every port, whether it answered or not.
                scannedAddresses++;
                var version = AuroraSerialReader.TryExchange(port, address, 58, [], cancellationToken);
                // No reply, or a reply whose first byte is not 0, skips the address.
                if (version is null || version[0] != 0)
                {
                    continue;
                }

                var model = AuroraProtocol.DecodeModel(version[2]);
                // Serial and part number are optional: a missing reply gives an empty string and
                // the device is still listed.
                var serialNumber = AuroraSerialReader.TryExchange(port, address, 63, [], cancellationToken);
                var partNumber = AuroraSerialReader.TryExchange(port, address, 52, [], cancellationToken);
                var alreadyConfigured = configured.Any(device =>
                    string.Equals(device.Connection.Transport, AuroraSerialReader.TransportName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(device.Connection.Host?.Trim(), portName, StringComparison.OrdinalIgnoreCase) &&
                    device.Connection.UnitId == address);
                // The profile comes from the same byte as the model: 'C' selects the central
                // profile, any other value the string profile.
                devices.Add(new DetectedSerialDevice(
                    portName, request.BaudRate, address, "aurora", Brand, model,
                    serialNumber is null ? "" : AuroraProtocol.DecodeAscii(serialNumber),
                    partNumber is null ? "" : AuroraProtocol.DecodeAscii(partNumber),
                    version[2] == 'C' ? "aurora-central-legacy-v1" : "aurora-string-legacy-v1",
                    alreadyConfigured));
            }
        }

        // Reports the truncated port list actually scanned, so it can be shorter than the request.
        return new SerialDiscoveryResponse(startedAt, DateTimeOffset.UtcNow, portNames, scannedAddresses, devices, issues);
    }
}
