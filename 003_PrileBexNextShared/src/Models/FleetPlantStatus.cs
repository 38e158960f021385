namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Represents the current aggregated status of one configured plant.
/// </summary>
public sealed record FleetPlantStatus(
    string AgentId,
    string PlantId,
    string Status,
    string CommunicationStatus,
    string DataStatus,
    DateTimeOffset? LastReceivedAtUtc,
    DateTimeOffset? LastCollectedAtUtc,
    long? CommunicationAgeSeconds,
    long? DataAgeSeconds,
    int DeviceCount,
    int MeasurementCount,
    int ActiveTaskCount,
    int ErrorCount,
    int WarningCount,
    decimal? PvPowerWatts,
    decimal? ConsumptionPowerWatts,
    decimal? GridImportPowerWatts,
    decimal? GridExportPowerWatts);
