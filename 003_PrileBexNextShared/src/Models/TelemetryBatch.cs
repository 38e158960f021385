/*
 * Immutable record grouping the device telemetry that one agent collected for one plant.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// QualityIssues and BatchId may be null.
/// </summary>
public sealed record TelemetryBatch(
    string AgentId,
    string PlantId,
    DateTimeOffset CollectedAtUtc,
    IReadOnlyList<DeviceTelemetry> Devices,
    IReadOnlyList<TelemetryQualityIssue>? QualityIssues = null,
    string? BatchId = null,
    string AgentVersion = "");
