/*
 * Immutable record of one timestamped telemetry sample, holding nullable power readings, optional
 * kWh energy totals and a basis string for each.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Parameters after GridExport have defaults, so a point can be built from the timestamp and five
/// power readings.
/// </summary>
public sealed record PowerTelemetryPoint(
    DateTimeOffset CollectedAtUtc,
    decimal? AcPower,
    decimal? DcPower,
    decimal? InternalConsumption,
    decimal? GridImport,
    decimal? GridExport,
    decimal? ProductionEnergyKwh = null,
    decimal? ConsumptionEnergyKwh = null,
    decimal? GridImportEnergyKwh = null,
    decimal? GridExportEnergyKwh = null,
    string ProductionEnergyBasis = "",
    string ConsumptionEnergyBasis = "",
    string GridImportEnergyBasis = "",
    string GridExportEnergyBasis = "",
    string InternalConsumptionBasis = "");
