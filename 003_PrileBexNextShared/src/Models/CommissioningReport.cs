/*
 * Immutable record summarising a commissioning check for one agent and plant: readiness flags,
 * issue counts, topology, individual issues and per-category device tallies.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Every parameter after Issues is optional, defaulting to false or zero, so callers can construct
/// a report with only the first eight values.
/// </summary>
public sealed record CommissioningReport(
    string AgentId,
    string PlantId,
    bool Ready,
    int ErrorCount,
    int WarningCount,
    DateTimeOffset CheckedAtUtc,
    IReadOnlyList<InterfaceTopology> Interfaces,
    IReadOnlyList<CommissioningIssue> Issues,
    bool ActivationReady = false,
    int VerifiedDeviceCount = 0,
    int DeviceCount = 0,
    int StaleVerificationCount = 0,
    int ActivationBlockerCount = 0,
    int StandardReadyDeviceCount = 0,
    int FieldReadyInverterCount = 0,
    int InverterCount = 0,
    int RoleReadyDeviceCount = 0,
    int RecommendedCompleteDeviceCount = 0,
    int ExpiredVerificationCount = 0);
