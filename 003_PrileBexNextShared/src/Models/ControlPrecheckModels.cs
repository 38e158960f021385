/*
 * Immutable records that carry a software update activation result, plus the requests and
 * suggestions that map device measurements to standard codes.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record SoftwareUpdateActivationResult(SoftwareUpdateActivationStatus Activation, SoftwareUpdatePackagePreview Preflight);

public sealed record StandardMappingSource(string Code, string Description, string Unit, string? StandardCode = null);
/// <summary>
/// CurrentMappings and DeviceRole may be omitted and then default to null.
/// </summary>
public sealed record StandardMappingSuggestionRequest(
    string DeviceType,
    IReadOnlyList<StandardMappingSource> Measurements,
    IReadOnlyList<StandardMeasurementMapping>? CurrentMappings = null,
    string? DeviceRole = null);
/// <summary>
/// Each alternative names one measurement, with its confidence, unit compatibility and reason.
/// </summary>
public sealed record StandardMappingAlternative(string MeasurementCode, string Description, string Unit, int Confidence, bool UnitCompatible, string Reason);
/// <summary>
/// MeasurementCode is nullable, so a suggestion can stand without a chosen measurement.
/// </summary>
public sealed record StandardMappingSuggestion(
    string StandardCode,
    string Label,
    string PreferredUnit,
    bool Required,
    string Status,
    string? MeasurementCode,
    int Confidence,
    bool AutoApplicable,
    bool UnitCompatible,
    string Reason,
    IReadOnlyList<StandardMappingAlternative> Alternatives);
