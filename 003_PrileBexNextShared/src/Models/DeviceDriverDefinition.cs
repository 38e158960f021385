/*
 * Immutable description of a device driver: identity, connection defaults, registers, commands,
 * parameters and optional catalog, capability and validation data.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Record equality compares the list and dictionary members by reference, not by their contents.
/// </summary>
public sealed record DeviceDriverDefinition(
    string DriverId,
    string Brand,
    string Model,
    string DeviceType,
    string ProtocolProfileCode,
    string Transport,
    int DefaultPort,
    int DefaultUnitId,
    IReadOnlyList<RegisterDefinition> Registers,
    IReadOnlyList<DeviceCommandDefinition> Commands,
    IReadOnlyDictionary<string, string> Parameters,
    DriverCatalogMetadata? Catalog = null,
    DriverCapabilitySummary? Capabilities = null,
    DriverValidationReport? Validation = null);
