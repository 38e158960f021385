/*
 * Immutable positional records describing driver catalog entries and their validation results;
 * issues nest inside per-driver reports, which nest inside a catalog-wide summary.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Only the first four values are required; the rest default to empty strings or a null
/// verification time.
/// </summary>
public sealed record DriverCatalogMetadata(
    string CatalogVersion,
    string ReleaseStage,
    string ValidationStatus,
    string SourceType,
    string FirmwarePattern = "",
    string ManualReference = "",
    DateTimeOffset? VerifiedAtUtc = null,
    string DefinitionVersion = "");

public sealed record DriverCapabilitySummary(
    IReadOnlyList<string> StandardMeasurements,
    IReadOnlyList<string> MeasurementCategories,
    int RegisterCount,
    int CommandCount,
    int MpptInputCount,
    int StringCurrentCount);

public sealed record DriverValidationIssue(
    string Severity,
    string Code,
    string Message,
    string? MeasurementCode = null);

/// <summary>
/// The counts are stored beside Issues, not computed from it, so whoever builds a report must keep
/// them consistent.
/// </summary>
public sealed record DriverValidationReport(
    string DriverId,
    string Status,
    int ErrorCount,
    int WarningCount,
    DateTimeOffset ValidatedAtUtc,
    IReadOnlyList<DriverValidationIssue> Issues);

public sealed record DriverCatalogValidationSummary(
    int DriverCount,
    int Passed,
    int Warning,
    int Blocked,
    DateTimeOffset ValidatedAtUtc,
    IReadOnlyList<DriverValidationReport> Reports);
