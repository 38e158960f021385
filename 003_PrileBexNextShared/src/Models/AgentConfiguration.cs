/*
 * Immutable positional records carrying an agent's configuration: identity, version, polling
 * settings, devices, metadata and optional calculated measurements, which default to null.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record AgentConfigurationResponse(
    string AgentId,
    string PlantId,
    int Version,
    DateTimeOffset UpdatedAtUtc,
    PollingSettings Polling,
    IReadOnlyList<DeviceConfiguration> Devices,
    IReadOnlyDictionary<string, string> Metadata,
    IReadOnlyList<CalculatedMeasurementDefinition>? CalculatedMeasurements = null);

/// <summary>
/// The names carry the units: seconds for the sync interval, milliseconds for the connection
/// timeout.
/// </summary>
public sealed record PollingSettings(
    int SyncIntervalSeconds,
    int UploadBatchSize,
    int ConnectionTimeoutMs);
