/*
 * Immutable records describing software components, license registration and release notes,
 * holding data only with the value equality that records provide.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record SoftwareComponentEvent(
    string EventId,
    string Component,
    string DisplayName,
    string EventType,
    string Status,
    string Version,
    string Detail,
    DateTimeOffset OccurredAtUtc);

/// <summary>
/// Combines a component's current status with its list of events and the time of the check.
/// </summary>
public sealed record SoftwareComponentHistory(
    string Component,
    SoftwareComponentStatus Current,
    IReadOnlyList<SoftwareComponentEvent> Events,
    DateTimeOffset CheckedAtUtc);

public sealed record SoftwareLicenseRegistration(
    int SchemaVersion,
    string HardwareId,
    string AgentId,
    string PlantId,
    string ServerBaseUrl,
    string ConfigApiBaseUrl,
    string IngestionApiBaseUrl,
    DateTimeOffset ActivatedAtUtc);

/// <summary>
/// PublishedAtUtc is nullable, so a notes status can exist without a publish time.
/// </summary>
public sealed record SoftwareReleaseNotesStatus(
    string Status,
    string Integrity,
    string ReleaseId,
    string Title,
    string Summary,
    DateTimeOffset? PublishedAtUtc,
    IReadOnlyList<SoftwareReleaseNotesSection> Sections,
    string Detail);
