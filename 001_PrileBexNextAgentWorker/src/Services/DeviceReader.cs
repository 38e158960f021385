/*
 * Reads one device for one cycle. The capability store first gives a plan without suspended
 * optional codes. The plan's device goes to the reader chosen by transport. The results and the
 * same plan go back to the store's Assess. The results are then grouped by code,
 * case-insensitively, into measurements and quality issues, with the store's suspension notices
 * appended.
 */
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.Agent.Worker.Services;

public sealed record DeviceReadResult(
    IReadOnlyList<MeasurementValue> Measurements,
    IReadOnlyList<TelemetryQualityIssue> Issues);

/// <summary>
/// Reads the enabled registers or commands of one device with the reader its transport needs
/// (as the device test does) and turns them into one measurement per code. A failed required
/// register is an error, a failed optional one a warning unless the capability policy keeps it
/// quiet. Connection failures throw to the caller.
/// </summary>
public sealed class DeviceReader(
    ModbusTcpReader modbusReader,
    SmaEnergyMeterReader smaEnergyMeterReader,
    AuroraSerialReader auroraSerialReader,
    DeviceCapabilityStateStore capabilityStateStore)
{
    public async Task<DeviceReadResult> ReadAsync(DeviceConfiguration device, int timeoutMs, CancellationToken cancellationToken)
    {
        // One clock reading serves the plan, the assessment and every measurement timestamp, so
        // all values of a read share one time.
        var now = DateTimeOffset.UtcNow;
        var plan = capabilityStateStore.CreateReadPlan(device, now);
        // rs485 goes to the Aurora reader only with an "aurora-" profile code; other rs485 devices
        // and any unknown transport use Modbus. Example: "RS485" with "aurora-string-legacy-v1"
        // goes to Aurora, "rs485" with another profile goes to Modbus.
        var results = plan.Device.Connection.Transport.ToLowerInvariant() switch
        {
            "sma-speedwire-udp" => await smaEnergyMeterReader.ReadAsync(plan.Device, timeoutMs, includeDisabled: false, cancellationToken),
            "rs485" when device.ProtocolProfileCode.StartsWith("aurora-", StringComparison.OrdinalIgnoreCase) =>
                await auroraSerialReader.ReadAsync(plan.Device, timeoutMs, includeDisabled: false, cancellationToken),
            _ => await modbusReader.ReadAsync(plan.Device, timeoutMs, includeDisabled: false, cancellationToken)
        };
        var assessment = capabilityStateStore.Assess(plan, results, now);
        // Taken from the full configuration, not the plan; a required register that is disabled
        // does not count.
        var requiredCodes = device.Registers.Where(register => register.Enabled && register.Required)
            .Select(register => register.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var measurements = new List<MeasurementValue>();
        var issues = new List<TelemetryQualityIssue>();
        foreach (var code in results.GroupBy(result => result.Code, StringComparer.OrdinalIgnoreCase))
        {
            // A code can yield several results; one success among failures gives a measurement and
            // no issue.
            if (code.FirstOrDefault(result => result.Success) is { } read)
            {
                measurements.Add(new MeasurementValue(read.Code, read.NumericValue, read.Unit, now, read.TextValue,
                    read.DecodedStatus, read.RawValue, Description: read.Description));
            }
            else if (requiredCodes.Contains(code.Key))
            {
                // Tested before the quiet set, so a failed required code always yields an error.
                issues.Add(new TelemetryQualityIssue("error", "required_register_read_failed",
                    $"Lettura della misura obbligatoria '{code.Key}' fallita: {code.First().Error}", device.DeviceId, code.Key));
            }
            else if (!assessment.QuietFailureCodes.Contains(code.Key))
            {
                // Optional failures stay silent when Assess muted them, which happens when a
                // failure triggers suspension or a probe fails.
                issues.Add(new TelemetryQualityIssue("warning", "optional_register_read_failed",
                    $"Lettura della misura opzionale '{code.Key}' fallita: {code.First().Error}", device.DeviceId, code.Key));
            }
        }

        issues.AddRange(assessment.StateIssues);
        return new DeviceReadResult(measurements, issues);
    }
}
