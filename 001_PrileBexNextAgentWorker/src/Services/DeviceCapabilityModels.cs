/*
 * Declares immutable positional records that carry device capability data: a read plan with probe
 * codes, an assessment of quiet failures and state issues, and a status snapshot.
 */
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.Agent.Worker.Services;

public sealed record DeviceCapabilityReadPlan(
    DeviceConfiguration Device,
    IReadOnlySet<string> ProbeCodes,
    int SkippedOptionalRegisters);

public sealed record DeviceCapabilityAssessment(
    IReadOnlySet<string> QuietFailureCodes,
    IReadOnlyList<TelemetryQualityIssue> StateIssues);

/// <summary>
/// NextRetryUtc is nullable, so a status can carry no retry time alongside counts of tracked and
/// suspended optional registers.
/// </summary>
public sealed record DeviceCapabilityStateStatus(
    int TrackedOptionalRegisters,
    int SuspendedOptionalRegisters,
    DateTimeOffset? NextRetryUtc,
    IReadOnlyList<string> SuspendedCodes,
    int RecoveredCorruptFiles);
