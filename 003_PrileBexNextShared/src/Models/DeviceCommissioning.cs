/*
 * Immutable records that describe devices being commissioned, the communication interfaces
 * grouping them, and each device's verification and mapping-readiness state.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// When these are omitted, a device starts as "not-tested" with zero counts and unready standard
/// mappings, but plant and role configuration default to ready.
/// </summary>
public sealed record CommissioningDevice(
    string DeviceId,
    string DisplayName,
    string DeviceType,
    string DriverName,
    string Manufacturer,
    string Protocol,
    string Address,
    int UnitId,
    string VerificationStatus = "not-tested",
    DateTimeOffset? LastVerifiedAtUtc = null,
    int VerificationSuccessCount = 0,
    int VerificationFailureCount = 0,
    string VerificationMessage = "",
    bool StandardMappingsReady = false,
    int RequiredStandardCount = 0,
    int MappedRequiredStandardCount = 0,
    bool PlantConfigurationReady = true,
    string DeviceRole = "",
    bool RoleConfigurationReady = true,
    int RecommendedStandardCount = 0,
    int MappedRecommendedStandardCount = 0);

/// <summary>
/// Record equality compares Devices and Issues by list reference, not by their contents.
/// </summary>
public sealed record InterfaceTopology(
    string InterfaceId,
    string DisplayName,
    string Transport,
    string Settings,
    string Status,
    IReadOnlyList<CommissioningDevice> Devices,
    IReadOnlyList<CommissioningIssue> Issues);
