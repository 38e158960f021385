namespace PrileBex.Next.Shared.Models;

/// <summary>
/// The result of a developer's read of one register. OperationId ties it to its audit entry;
/// ScaleFactorRegisters holds the scale-factor register read in the same poll, if any.
/// </summary>
public sealed record SingleRegisterReadResponse(
    string OperationId,
    string DeviceId,
    string DisplayName,
    string? Host,
    int Port,
    int UnitId,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    long DurationMs,
    ModbusRegisterReadResult Register,
    IReadOnlyList<ModbusRegisterReadResult> ScaleFactorRegisters);
