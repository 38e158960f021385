/*
 * Immutable records that report the result of an ingestion call and a snapshot of the telemetry
 * store's size, time span and limits.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record IngestionResult(
    bool Accepted,
    int MeasurementsReceived,
    DateTimeOffset ProcessedAtUtc,
    string Message,
    bool Duplicate = false);

/// <summary>
/// The oldest and latest times are nullable, so the snapshot can leave them unset.
/// </summary>
public sealed record TelemetryStoreStatus(
    int BatchCount,
    DateTimeOffset? OldestBatchUtc,
    DateTimeOffset? LatestBatchUtc,
    string? LatestAgentId,
    long StorageBytes,
    bool Persistent,
    int RetentionDays = 0,
    int MaxBatchesPerPlant = 0);
