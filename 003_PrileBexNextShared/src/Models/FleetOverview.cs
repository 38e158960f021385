/*
 * Immutable fleet snapshot: state counts, active tasks, total PV power in watts, check time and
 * per-plant statuses.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record FleetOverview(
    int PlantCount,
    int OnlineCount,
    int WarningCount,
    int ErrorCount,
    int OfflineCount,
    int ActiveTaskCount,
    decimal TotalPvPowerWatts,
    DateTimeOffset CheckedAtUtc,
    IReadOnlyList<FleetPlantStatus> Plants);
