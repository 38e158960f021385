namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Roll-up of driver deployment states over a set of devices.
/// </summary>
public sealed record DriverDeploymentSummary(
    int DeviceCount,
    int Current,
    int UpdateAvailable,
    int Untracked,
    int Attention,
    DateTimeOffset CheckedAtUtc,
    IReadOnlyList<DriverDeploymentStatus> Devices);
