/*
 * Immutable snapshot of a probe result: a readiness flag, two version strings, the check time, and
 * driver and deployment counts.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Record equality compares all thirteen values, so any changed count makes two snapshots unequal.
/// </summary>
public sealed record ConfigurationSoftwareProbeStatus(
    bool Ready,
    string ServiceVersion,
    DateTimeOffset CheckedAtUtc,
    string DriverCatalogVersion,
    int DriverDefinitionCount,
    int PassedDriverCount,
    int WarningDriverCount,
    int BlockedDriverCount,
    int DeployedDeviceCount,
    int CurrentDeploymentCount,
    int UpdateAvailableCount,
    int UntrackedDeploymentCount,
    int DeploymentAttentionCount);
