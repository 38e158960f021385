/*
 * Immutable records describing a versioned standard measurement catalog and the per-device-type
 * mapping suggestions made against it.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// The summary counts are stored exactly as given and are not computed from Suggestions.
/// </summary>
public sealed record StandardMappingSuggestionResponse(
    string CatalogVersion,
    string DeviceType,
    int StandardCount,
    int RequiredCount,
    int RequiredCovered,
    int SafeSuggestionCount,
    int ReviewCount,
    int MissingRequiredCount,
    IReadOnlyList<StandardMappingSuggestion> Suggestions);

/// <summary>
/// One catalog entry, whose string lists tie it to device types and candidate codes.
/// </summary>
public sealed record StandardMeasurementDefinition(
    string Code,
    string Label,
    string Description,
    string Quantity,
    string PreferredUnit,
    string Scope,
    bool Cumulative,
    IReadOnlyList<string> DeviceTypes,
    IReadOnlyList<string> CandidateCodes,
    IReadOnlyList<string> RequiredForDeviceTypes);

public sealed record StandardMeasurementCatalogResponse(
    string CatalogVersion,
    DateTimeOffset PublishedAtUtc,
    IReadOnlyList<StandardMeasurementDefinition> Definitions);
