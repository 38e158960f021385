/*
 * One device reading by code and unit; quality defaults to "good".
 */
namespace PrileBex.Next.Shared.Models;

public sealed record MeasurementHistoryValue(
    string DeviceId,
    string Code,
    decimal? Value,
    string Unit,
    string Quality = "good");
