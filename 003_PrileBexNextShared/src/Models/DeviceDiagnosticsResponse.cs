/*
 * Immutable records carrying one device's diagnostics result: identifiers, status, timestamps,
 * interval thresholds, counts and a per-cycle list.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record DeviceDiagnosticsResponse(
    string DeviceId,
    string AgentId,
    string PlantId,
    string Status,
    DateTimeOffset CheckedAtUtc,
    DateTimeOffset? LastBatchUtc,
    DateTimeOffset? LastMeasurementUtc,
    long? MeasurementAgeSeconds,
    int ExpectedIntervalSeconds,
    int StaleAfterSeconds,
    int CyclesAnalyzed,
    int CyclesWithData,
    int MissingCycles,
    int ErrorCount,
    int WarningCount,
    IReadOnlyList<DeviceDiagnosticsCycle> Cycles);

/// <summary>
/// Each cycle entry pairs a batch and its collection time with the device's response flag,
/// measurements and quality issues.
/// </summary>
public sealed record DeviceDiagnosticsCycle(
    string BatchId,
    DateTimeOffset CollectedAtUtc,
    string Status,
    bool DeviceResponded,
    IReadOnlyList<MeasurementValue> Measurements,
    IReadOnlyList<TelemetryQualityIssue> Issues);
