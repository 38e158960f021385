/*
 * Summarizes a device's verification state as an immutable record, pairing the tested and current
 * fingerprints with timing and counts.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// The timing fields and fingerprints are nullable, so a status can be built without them, and the
/// trailing counts default to zero.
/// </summary>
public sealed record DeviceVerificationStatus(
    string AgentId,
    string DeviceId,
    string Status,
    string LastResult,
    bool Current,
    DateTimeOffset? TestedAtUtc,
    long? DurationMs,
    int SuccessCount,
    int FailureCount,
    string Message,
    string? TestedFingerprint = null,
    string? CurrentFingerprint = null,
    int OptionalFailureCount = 0,
    int DiagnosticSuccessCount = 0,
    int DiagnosticFailureCount = 0);
