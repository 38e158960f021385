/*
 * Immutable task record for an agent and plant, optionally tied to a device and measurement, with
 * timing, occurrence count and lifecycle timestamps.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record OperationalTask(
    string TaskId,
    string AgentId,
    string PlantId,
    string? DeviceId,
    string? MeasurementCode,
    string Code,
    string Severity,
    string Status,
    string Title,
    string Description,
    string Source,
    DateTimeOffset FirstSeenUtc,
    DateTimeOffset LastSeenUtc,
    DateTimeOffset UpdatedAtUtc,
    int Occurrences,
    string? Assignee = null,
    string? ResolutionNote = null,
    IReadOnlyList<OperationalTaskEvent>? Events = null,
    DateTimeOffset? AcknowledgedAtUtc = null,
    DateTimeOffset? ResolvedAtUtc = null,
    DateTimeOffset? ArchivedAtUtc = null);
