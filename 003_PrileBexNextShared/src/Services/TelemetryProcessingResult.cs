/*
 * Pairs a read-only list of device telemetry with a read-only list of quality issues.
 */
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.Shared.Services;

public sealed record TelemetryProcessingResult(
    IReadOnlyList<DeviceTelemetry> Devices,
    IReadOnlyList<TelemetryQualityIssue> QualityIssues);
