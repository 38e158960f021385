/*
 * Immutable records that carry device command definitions, driver-based device creation, driver
 * compatibility checks and results, and driver definition changes; they hold data only, compared
 * by value.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record DeviceCommandDefinition(
    string Code,
    string Description,
    string Command,
    string Parameters,
    string Unit,
    bool Enabled,
    string StandardCode = "");

/// <summary>
/// Port and UnitId may be null, and DeviceModel and FirmwareVersion default to null when omitted.
/// </summary>
public sealed record CreateDeviceFromDriverRequest(
    string DeviceId,
    string DisplayName,
    string Host,
    int? Port,
    int? UnitId,
    string? DeviceModel = null,
    string? FirmwareVersion = null);

public sealed record DriverCompatibilityRequest(
    string DeviceModel,
    string FirmwareVersion,
    string Transport);

/// <summary>
/// Validation defaults to null when no report is supplied.
/// </summary>
public sealed record DriverCompatibilityResult(
    string DriverId,
    string Status,
    IReadOnlyList<string> Messages,
    DriverCatalogMetadata Catalog,
    DriverCapabilitySummary Capabilities,
    DriverValidationReport? Validation = null);

/// <summary>
/// StandardCode defaults to an empty string, as in DeviceCommandDefinition.
/// </summary>
public sealed record DriverDefinitionChange(
    string Code,
    string Label,
    string ChangeType,
    string SourceType,
    string StandardCode = "");
