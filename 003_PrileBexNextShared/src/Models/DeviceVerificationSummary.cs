/*
 * Immutable record summarizing device verification for one agent as per-status counts; Expired
 * defaults to zero.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record DeviceVerificationSummary(
    string AgentId,
    int DeviceCount,
    int Passed,
    int Partial,
    int Failed,
    int Stale,
    int NotTested,
    DateTimeOffset CheckedAtUtc,
    IReadOnlyList<DeviceVerificationStatus> Devices,
    int Expired = 0);
