namespace PrileBex.Next.Shared.Models;

/// <summary>Potenze medie e energie del referto in un istante.</summary>
/// <param name="TimestampUtc">Timestamp UTC.</param>
/// <param name="ProductionKw">PAC media nel periodo.</param>
/// <param name="ConsumptionKw">Consumo medio nel periodo.</param>
/// <param name="GridExportKw">Export rete medio.</param>
/// <param name="GridImportKw">Import rete medio.</param>
/// <param name="ProductionKwh">Energia di produzione.</param>
/// <param name="ConsumptionKwh">Energia di consumo.</param>
/// <param name="GridExportKwh">Energia ceduta.</param>
/// <param name="GridImportKwh">Energia prelevata.</param>
public sealed record EnergyReportPoint(
    DateTimeOffset TimestampUtc,
    decimal? ProductionKw,
    decimal? ConsumptionKw,
    decimal? GridExportKw,
    decimal? GridImportKw,
    decimal ProductionKwh,
    decimal ConsumptionKwh,
    decimal GridExportKwh,
    decimal GridImportKwh);

/// <summary>Stato misure primario di un dispositivo collegato a un impianto.</summary>
/// <param name="DeviceId">Dispositivo.</param>
/// <param name="Status">Stato runtime.</param>
/// <param name="MeasurementCount">Numero di misure processate dal runtime.</param>
/// <param name="LastDataUtc">Ultimo dato runtime.</param>
public sealed record EnergyReportDevice(
    string DeviceId,
    string Status,
    int MeasurementCount,
    DateTimeOffset LastDataUtc);
