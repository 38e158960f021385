/*
 * Positional records holding an energy report's time window, latest power readings, energy totals,
 * counts, and lists of points, devices, events and sections.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// DeviceId defaults to null, so an event need not name a device.
/// </summary>
public sealed record EnergyReportEvent(
    string Severity,
    string Status,
    string Title,
    DateTimeOffset UpdatedAtUtc,
    string? DeviceId = null);
/// <summary>
/// The latest kW readings are nullable and may be absent, but the kWh totals and counts always hold
/// a value.
/// </summary>
public sealed record EnergyReportData(
    string Title,
    string AgentId,
    string PlantId,
    string Period,
    string PeriodLabel,
    string TimeZoneId,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    DateTimeOffset GeneratedAtUtc,
    decimal? LatestProductionKw,
    decimal? LatestConsumptionKw,
    decimal? LatestGridExportKw,
    decimal? LatestGridImportKw,
    decimal ProductionKwh,
    decimal ConsumptionKwh,
    decimal GridExportKwh,
    decimal GridImportKwh,
    int SampleCount,
    int GapCount,
    int WarningCount,
    int ErrorCount,
    int ActiveTaskCount,
    IReadOnlyList<EnergyReportPoint> Points,
    IReadOnlyList<EnergyReportDevice> Devices,
    IReadOnlyList<EnergyReportEvent> Events,
    IReadOnlyList<string> Sections);
