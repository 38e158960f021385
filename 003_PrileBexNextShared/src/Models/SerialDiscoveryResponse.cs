/*
 * Holds the outcome of a serial scan: its start and end times, the ports and address count
 * scanned, the devices found, and the issues reported for each port.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record SerialDiscoveryIssue(
    string PortName,
    string Message);

public sealed record SerialDiscoveryResponse(
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    IReadOnlyList<string> ScannedPorts,
    int ScannedAddressCount,
    IReadOnlyList<DetectedSerialDevice> Devices,
    IReadOnlyList<SerialDiscoveryIssue> Issues);
