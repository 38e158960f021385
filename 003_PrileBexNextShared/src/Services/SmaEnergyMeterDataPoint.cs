/*
 * Immutable record grouping four byte fields with one 64-bit raw value; records compare equal when
 * all five fields match.
 */
namespace PrileBex.Next.Shared.Services;

public sealed record SmaEnergyMeterDataPoint(byte Channel, byte Index, byte MeasurementType, byte Tariff, ulong RawValue);
