/*
 * Groups every measurement value collected at one UTC timestamp.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record MeasurementHistoryPoint(
    DateTimeOffset CollectedAtUtc,
    IReadOnlyList<MeasurementHistoryValue> Measurements);
