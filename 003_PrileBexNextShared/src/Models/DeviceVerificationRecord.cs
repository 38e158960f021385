/*
 * Captures one finished device verification run as an immutable record of timing, outcome and
 * counts.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// The three trailing counts default to zero when a caller omits them.
/// </summary>
public sealed record DeviceVerificationRecord(
    string VerificationId,
    string AgentId,
    string DeviceId,
    string DeviceFingerprint,
    string ResultStatus,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    long DurationMs,
    int SuccessCount,
    int FailureCount,
    string Message,
    int OptionalFailureCount = 0,
    int DiagnosticSuccessCount = 0,
    int DiagnosticFailureCount = 0);
