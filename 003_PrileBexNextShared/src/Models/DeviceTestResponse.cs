namespace PrileBex.Next.Shared.Models;

/// <summary>
/// The result of reading every register and command of one device. The last three counts split
/// the results into required values read, required values missing and optional values unavailable.
/// </summary>
public sealed record DeviceTestResponse(
    string DeviceId,
    string DisplayName,
    string? Host,
    int Port,
    int UnitId,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    long DurationMs,
    int SuccessCount,
    int FailureCount,
    IReadOnlyList<ModbusRegisterReadResult> Registers,
    int RequiredPresentCount,
    int RequiredMissingCount,
    int DiagnosticUnavailableCount);
