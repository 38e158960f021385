/*
 * Immutable records carry configuration restore and activation requests, activation status, and
 * serial discovery requests and results, with defaults filling in Actor, Reason and scan settings
 * when callers omit them.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record ConfigurationRestoreRequest(
    string Reason,
    string Actor = "local-console");

public sealed record ConfigurationActivationStatus(
    string AgentId,
    int DraftVersion,
    int ActiveVersion,
    bool HasPendingChanges,
    DateTimeOffset ActivatedAtUtc,
    string ActivatedBy);

public sealed record ConfigurationActivationRequest(
    int ExpectedVersion,
    string Reason = "Messa in servizio configurazione",
    string Actor = "local-console");

/// <summary>
/// By default the scan covers addresses 1 through 63 at 19200 baud, waiting 350 ms for each reply,
/// and PortNames is null.
/// </summary>
public sealed record SerialDiscoveryRequest(
    string AgentId,
    IReadOnlyList<string>? PortNames = null,
    int BaudRate = 19200,
    int StartAddress = 1,
    int EndAddress = 63,
    int ResponseTimeoutMs = 350);

public sealed record SerialPortDescriptor(
    string PortName,
    string DisplayName);

public sealed record DetectedSerialDevice(
    string PortName,
    int BaudRate,
    int Address,
    string Protocol,
    string Brand,
    string Model,
    string SerialNumber,
    string PartNumber,
    string DriverId,
    bool AlreadyConfigured);
