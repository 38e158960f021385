/*
 * Defines plain data shapes for device events: storage limits with defaults of 365 days and 2000
 * events, one event record whose last four fields are optional and default to null, and a log
 * response that pairs a device's current state with its events.
 */
namespace PrileBex.Next.Shared.Models;

public sealed class DeviceEventStorageOptions
{
    public const string SectionName = "DeviceEventStorage";

    public int RetentionDays { get; set; } = 365;

    public int MaxEventsPerDevice { get; set; } = 2000;
}

public sealed record DeviceEventRecord(
    string EventId,
    string AgentId,
    string PlantId,
    string DeviceId,
    DateTimeOffset OccurredAtUtc,
    DateTimeOffset RecordedAtUtc,
    string Severity,
    string Category,
    string Title,
    string Message,
    string? MeasurementCode = null,
    string? StateCode = null,
    string? CorrelationKey = null,
    string? BatchId = null);

/// <summary>
/// TotalEvents is its own field, and nothing here ties it to Events.Count.
/// </summary>
public sealed record DeviceEventLogResponse(
    string AgentId,
    string PlantId,
    string DeviceId,
    string CurrentStatus,
    string CurrentOperatingState,
    DateTimeOffset? LastSeenAtUtc,
    int TotalEvents,
    IReadOnlyList<DeviceEventRecord> Events);
