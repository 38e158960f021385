/*
 * Records for a calculated measurement built from formula terms, and for numbered configuration
 * revisions that pair a change summary with the full agent configuration.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record CalculatedMeasurementDefinition(
    string Code,
    string Description,
    string Unit,
    string OutputDeviceId,
    string Operation,
    IReadOnlyList<MeasurementFormulaTerm> Terms,
    bool Enabled = true,
    bool SendToServer = true,
    int? ExpectedSourceCount = null,
    decimal? MinimumValue = null,
    decimal? MaximumValue = null,
    string AlarmSeverity = "warning");

/// <summary>
/// A term lists measurement codes with optional device ids, device types and device role; unless
/// set, it has aggregation "sum", factor 1 and Required true.
/// </summary>
public sealed record MeasurementFormulaTerm(
    IReadOnlyList<string> MeasurementCodes,
    IReadOnlyList<string>? DeviceIds = null,
    IReadOnlyList<string>? DeviceTypes = null,
    string? DeviceRole = null,
    string Aggregation = "sum",
    decimal Factor = 1m,
    bool Required = true);

public sealed record ConfigurationRevisionSummary(
    string AgentId,
    int Version,
    DateTimeOffset CreatedAtUtc,
    string ChangeType,
    string Actor,
    string Reason,
    string Checksum,
    int DeviceCount,
    int CalculatedMeasurementCount,
    IReadOnlyList<string> Changes);

public sealed record ConfigurationRevision(
    ConfigurationRevisionSummary Summary,
    AgentConfigurationResponse Configuration);
