namespace PrileBex.Next.Shared.Models;

/// <summary>
/// The outcome of reading one register or command of a device, shared by every device reader.
/// </summary>
public sealed record ModbusRegisterReadResult(
    string Code,
    string Description,
    string Category,
    int Address,
    int Length,
    string DataType,
    decimal Scale,
    string Unit,
    bool Enabled,
    bool Success,
    string RawValue,
    decimal? NumericValue,
    string? TextValue,
    string? DecodedStatus,
    string? Error)
{
    public bool RequiredForCommissioning { get; init; }
}
