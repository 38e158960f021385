/*
 * Immutable positional records describing register entries and pairing standard codes with
 * measurement codes.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Record equality compares ValueMap by reference, so equal map contents in separate dictionaries
/// make definitions unequal.
/// </summary>
public sealed record RegisterDefinition(
    string Code,
    int Address,
    int Length,
    string DataType,
    decimal Scale,
    string Unit,
    bool Enabled,
    string Description = "",
    string Category = "",
    IReadOnlyDictionary<string, string>? ValueMap = null,
    bool SendToServer = true,
    bool Required = false,
    decimal? MinimumValue = null,
    decimal? MaximumValue = null,
    string StandardCode = "",
    string ScaleFactorCode = "");

public sealed record StandardMeasurementMapping(
    string StandardCode,
    string MeasurementCode,
    bool Enabled = true);
