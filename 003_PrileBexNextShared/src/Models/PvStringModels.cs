/*
 * Immutable records describe a PV string's wiring, measurement codes, module data and expected
 * shading, and each string can carry its own shading rules.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Only the first four values are required; the rest take defaults, and ShadingRules stays null
/// rather than empty when it is omitted.
/// </summary>
public sealed record PvStringConfiguration(
    string StringId,
    string DisplayName,
    string Mppt,
    string CurrentMeasurementCode,
    string VoltageMeasurementCode,
    int? ModuleCount = null,
    decimal? NominalPowerKwp = null,
    bool Enabled = true,
    string ModuleField = "",
    string ModuleModel = "",
    string MeasurementDeviceId = "",
    string PowerMeasurementCode = "",
    decimal? ModulePowerWp = null,
    string Exposure = "",
    decimal ExpectedShadingLossPercent = 0m,
    string ShadingNotes = "",
    IReadOnlyList<PvShadingRule>? ShadingRules = null,
    bool HasOptimizers = false,
    decimal OptimizerRecoveryPercent = 0m);

/// <summary>
/// The times are kept as plain strings and Months as integers; nothing here parses or range-checks
/// them.
/// </summary>
public sealed record PvShadingRule(
    string RuleId,
    IReadOnlyList<int> Months,
    string StartTime,
    string EndTime,
    decimal LossPercent);
