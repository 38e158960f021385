/*
 * Two immutable data records: one audit entry per register read, and one result of assessing a
 * driver field.
 */
namespace PrileBex.Next.ConfigApi.Services;

/// <summary>
/// Error is the only optional parameter and defaults to an empty string.
/// </summary>
public sealed record RegisterReadAuditEntry(
    DateTimeOffset TimestampUtc,
    string OperationId,
    string Actor,
    string AgentId,
    string DeviceId,
    string RegisterCode,
    int RegisterAddress,
    string Outcome,
    long DurationMs,
    string Error = "");

public sealed record DriverFieldValidationAssessment(
    bool Required,
    bool Current,
    string Reason);
