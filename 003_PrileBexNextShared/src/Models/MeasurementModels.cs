/*
 * Immutable records describing one configured device: identity, connection endpoint, protocol
 * profile, register and command definitions, free-form parameters, and optional driver and
 * field-validation metadata.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Record equality compares the list and dictionary members by reference, so two configurations
/// with equal contents in separate collections are unequal. Omitted optional members default to
/// null or empty strings, and PacCorrectionFactor defaults to 1.
/// </summary>
public sealed record DeviceConfiguration(
    string DeviceId,
    string DisplayName,
    string DeviceType,
    DeviceConnectionSettings Connection,
    string ProtocolProfileCode,
    IReadOnlyList<RegisterDefinition> Registers,
    IReadOnlyList<DeviceCommandDefinition> Commands,
    IReadOnlyDictionary<string, string> Parameters,
    IReadOnlyList<StandardMeasurementMapping>? StandardMeasurements = null,
    IReadOnlyList<PvStringConfiguration>? Strings = null,
    string? DriverId = null,
    string? DeviceModel = null,
    string? FirmwareVersion = null,
    string? DriverCatalogVersion = null,
    string? DriverDefinitionVersion = null,
    decimal? NominalAcPowerKw = null,
    decimal PacCorrectionFactor = 1m,
    string DriverFieldValidationReference = "",
    DateTimeOffset? DriverFieldValidatedAtUtc = null,
    string DriverFieldValidatedDefinitionVersion = "",
    string DriverFieldValidatedDeviceModel = "",
    string DriverFieldValidatedFirmwareVersion = "");

/// <summary>
/// Host may be null, and Port and UnitId are not range-checked here.
/// </summary>
public sealed record DeviceConnectionSettings(
    string Transport,
    string? Host,
    int Port,
    int UnitId);
