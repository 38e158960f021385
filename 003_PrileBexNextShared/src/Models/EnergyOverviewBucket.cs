/*
 * Immutable energy totals in kWh for one labelled bucket, each optionally missing.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record EnergyOverviewBucket(
    string Key,
    string Label,
    bool IsFuture,
    decimal? ProductionKwh,
    decimal? ConsumptionKwh,
    decimal? GridImportKwh,
    decimal? GridExportKwh);
