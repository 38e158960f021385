/*
 * Immutable records that group measurements under a device and describe quality problems found in
 * them.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record DeviceTelemetry(
    string DeviceId,
    IReadOnlyList<MeasurementValue> Measurements);

/// <summary>
/// Value is a nullable decimal, so a reading can carry only text, and Quality is "good" unless the
/// caller sets it.
/// </summary>
public sealed record MeasurementValue(
    string Code,
    decimal? Value,
    string Unit,
    DateTimeOffset TimestampUtc,
    string? TextValue = null,
    string? DecodedValue = null,
    string RawValue = "",
    string Quality = "good",
    string? Description = null);

/// <summary>
/// Device and measurement codes are optional.
/// </summary>
public sealed record TelemetryQualityIssue(
    string Severity,
    string Code,
    string Message,
    string? DeviceId = null,
    string? MeasurementCode = null);
