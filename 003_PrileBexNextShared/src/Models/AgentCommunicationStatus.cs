/*
 * Immutable records with value equality that carry an agent's heartbeat, its communication and
 * data status, and a software installation with its components.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record AgentHeartbeatStatus(
    string AgentId,
    string PlantId,
    DateTimeOffset LastReceivedAtUtc,
    DateTimeOffset LastCollectedAtUtc,
    string? LastBatchId = null,
    string AgentVersion = "");

/// <summary>
/// The three status fields are plain strings, so no allowed set of values is enforced here; both
/// ages are whole seconds.
/// </summary>
public sealed record AgentCommunicationStatus(
    string AgentId,
    string PlantId,
    string Status,
    string CommunicationStatus,
    string DataStatus,
    DateTimeOffset LastReceivedAtUtc,
    DateTimeOffset LastCollectedAtUtc,
    long CommunicationAgeSeconds,
    long DataAgeSeconds,
    DateTimeOffset CheckedAtUtc,
    string AgentVersion = "");

public sealed record SoftwareComponentStatus(
    string Component,
    string DisplayName,
    string Status,
    string Version,
    DateTimeOffset? LastContactUtc,
    string Detail);

/// <summary>
/// Components is compared by reference in record equality, not item by item.
/// </summary>
public sealed record SoftwareInstallationStatus(
    string ReleaseId,
    string InstallationMode,
    DateTimeOffset? InstalledAtUtc,
    string? PreviousReleaseId,
    string? UpgradeProtectionStatus,
    DateTimeOffset? LastUpgradeBackupUtc,
    DateTimeOffset CheckedAtUtc,
    IReadOnlyList<SoftwareComponentStatus> Components);
