/*
 * Immutable record summarizing one plant's telemetry: device and measurement counts, named decimal
 * metrics, warning and error counts, and quality issues.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record PlantTelemetryAnalysis(
    string PlantId,
    DateTimeOffset CollectedAtUtc,
    int DeviceCount,
    int MeasurementCount,
    IReadOnlyDictionary<string, decimal> Metrics,
    int WarningCount,
    int ErrorCount,
    IReadOnlyList<TelemetryQualityIssue> Issues);
