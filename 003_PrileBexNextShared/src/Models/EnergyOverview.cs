/*
 * Immutable record bundling month and year bucket lists with their labels, time zone, generation
 * time and optional start.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record EnergyOverview(
    string TimeZoneId,
    DateTimeOffset GeneratedAtUtc,
    DateTimeOffset? AvailableFromUtc,
    string CurrentMonthLabel,
    string CurrentYearLabel,
    IReadOnlyList<EnergyOverviewBucket> Month,
    IReadOnlyList<EnergyOverviewBucket> Year);
