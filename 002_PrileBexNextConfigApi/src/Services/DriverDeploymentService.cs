/*
 * Compares every device of every known agent configuration with the driver catalog, and rewrites
 * one device so it matches the catalog as a new configuration revision. GetSummary loads each
 * known agent's configuration and passes every device to Assess. Assess resolves the driver with
 * FindDriver, runs the compatibility evaluator and measures the definition impact with
 * CompareDefinitions. Refresh applies the same blocking rules to a single device, rebuilds it with
 * RefreshDevice and saves the whole configuration through the repository. The catalog is read
 * again by FindDriver for each device on both paths.
 */
using PrileBex.Next.ConfigApi.Repositories;
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.ConfigApi.Services;

public sealed class DriverDeploymentService
{
    private readonly IDriverCatalogRepository driverCatalog;
    private readonly IConfigurationRepository configurationRepository;

    public DriverDeploymentService(IDriverCatalogRepository driverCatalog, IConfigurationRepository configurationRepository)
    {
        this.driverCatalog = driverCatalog;
        this.configurationRepository = configurationRepository;
    }

    /// <summary>
    /// Sorts rows by StatusOrder and breaks ties by display name, ignoring case. Assess only yields
    /// five statuses, and "attention" and "driver-missing" share one counter, so the four counts
    /// always add up to rows.Length.
    /// </summary>
    public DriverDeploymentSummary GetSummary()
    {
        var rows = configurationRepository.GetKnownAgents()
            .Select(configurationRepository.GetConfiguration)
            .SelectMany(configuration => configuration.Devices.Select(device => Assess(configuration, device)))
            .OrderBy(item => StatusOrder(item.Status)).ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new DriverDeploymentSummary(
            rows.Length,
            rows.Count(item => item.Status == "current"),
            rows.Count(item => item.Status == "update-available"),
            rows.Count(item => item.Status == "untracked"),
            rows.Count(item => item.Status is "attention" or "driver-missing"),
            DateTimeOffset.UtcNow,
            rows);
    }

    /// <summary>
    /// Uses optimistic concurrency. The caller must send the configuration version it edited, and
    /// the refresh is refused if the stored version has moved on since then.
    /// </summary>
    public DriverDeploymentRefreshResult Refresh(string agentId, string deviceId, DriverDeploymentRefreshRequest request)
    {
        var configuration = configurationRepository.GetConfiguration(agentId);
        // A configuration is accepted only when its AgentId matches the requested id, ignoring
        // case; otherwise the agent is reported as not found.
        if (!string.Equals(configuration.AgentId, agentId, StringComparison.OrdinalIgnoreCase))
            throw new KeyNotFoundException($"Configurazione '{agentId}' non trovata.");
        // Rejecting a stale version here stops a caller working from an older copy from
        // overwriting newer edits to the same configuration.
        if (configuration.Version != request.ExpectedConfigurationVersion)
            throw new ConfigurationVersionConflictException(agentId, configuration.Version, request.ExpectedConfigurationVersion);
        var device = configuration.Devices.FirstOrDefault(item => string.Equals(item.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Dispositivo '{deviceId}' non trovato.");
        // Uses the same lookup rules as the summary, so the device is refreshed against the same
        // driver the summary showed for it.
        var driver = FindDriver(device) ?? throw new KeyNotFoundException("Il driver associato non e piu presente nel catalogo.");
        var compatibility = DriverCompatibilityEvaluator.Evaluate(driver, device.DeviceModel, device.FirmwareVersion, device.Connection.Transport);
        // "incompatible" and a "blocked" driver validation stop the refresh, as in the summary; a
        // "warning" result still lets the update go ahead.
        if (compatibility.Status == "incompatible") throw new InvalidOperationException("Aggiornamento bloccato: " + string.Join(" ", compatibility.Messages));
        if (string.Equals(driver.Validation?.Status, "blocked", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Aggiornamento bloccato: la definizione del driver non ha superato la validazione.");
        // A driver without catalog metadata is stamped "legacy" for both the catalog version and
        // the definition version.
        var catalogVersion = driver.Catalog?.CatalogVersion ?? "legacy";
        var definitionVersion = driver.Catalog?.DefinitionVersion ?? "legacy";
        var refreshed = RefreshDevice(device, driver, catalogVersion, definitionVersion);
        // Only the device whose id matches, ignoring case, is replaced; every other device is kept
        // in its original order. The version sent for saving is the expected version, which the
        // check above proved equal to the stored one.
        var updated = configuration with { Version = request.ExpectedConfigurationVersion, Devices = configuration.Devices.Select(item => string.Equals(item.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase) ? refreshed : item).ToArray() };
        // A blank actor falls back to "local-console", and a blank reason falls back to a
        // generated message naming the driver and the catalog version.
        var saved = configurationRepository.SaveConfiguration(
            agentId,
            updated,
            string.IsNullOrWhiteSpace(request.Actor) ? "local-console" : request.Actor,
            string.IsNullOrWhiteSpace(request.Reason) ? $"Allineamento driver {driver.DriverId} al catalogo {catalogVersion}" : request.Reason);
        // The "from" versions are read from the device as it was before the refresh, and the "to"
        // versions come from the catalog.
        return new DriverDeploymentRefreshResult(agentId, deviceId, driver.DriverId, device.DriverCatalogVersion, catalogVersion, device.DriverDefinitionVersion, definitionVersion, saved.Version, saved.UpdatedAtUtc, "Driver aggiornato come nuova revisione della configurazione. La versione precedente resta ripristinabile.");
    }

    /// <summary>
    /// Checks run in a fixed order: blocking conditions first, then a missing installed definition
    /// version, then a version mismatch, and only then the warning. For example, installed "v1",
    /// catalog "v2" and a "warning" result give "update-available", not "attention". A device whose
    /// driver cannot be found gets "driver-missing", with unknown release and compatibility and no
    /// refresh offered.
    /// </summary>
    private DriverDeploymentStatus Assess(AgentConfigurationResponse configuration, DeviceConfiguration device)
    {
        var driver = FindDriver(device);
        if (driver is null)
        {
            return new DriverDeploymentStatus(configuration.AgentId, configuration.PlantId, device.DeviceId, device.DisplayName, device.DriverId, device.ProtocolProfileCode,
                "driver-missing", device.DriverCatalogVersion, null, device.DriverDefinitionVersion, null, "unknown", "unknown", false,
                ["Driver non presente nel catalogo corrente: mantenere la configurazione esistente e verificare la migrazione."]);
        }
        // When the driver has no catalog metadata, a placeholder stands in so that the version
        // comparison and the row fields still have values.
        var catalog = driver.Catalog ?? new DriverCatalogMetadata("legacy", "alpha", "field-validation-required", "unknown");
        var compatibility = DriverCompatibilityEvaluator.Evaluate(driver, device.DeviceModel, device.FirmwareVersion, device.Connection.Transport);
        var messages = compatibility.Messages.ToList();
        var impact = CompareDefinitions(device, driver);
        string status;
        if (compatibility.Status == "incompatible" || string.Equals(driver.Validation?.Status, "blocked", StringComparison.OrdinalIgnoreCase)) status = "attention";
        else if (string.IsNullOrWhiteSpace(device.DriverDefinitionVersion)) { status = "untracked"; messages.Insert(0, "Impronta della definizione installata non tracciata: acquisire la versione corrente dopo il test sul dispositivo."); }
        else if (!string.Equals(device.DriverDefinitionVersion, catalog.DefinitionVersion, StringComparison.OrdinalIgnoreCase)) { status = "update-available"; messages.Insert(0, $"Definizione installata {device.DriverDefinitionVersion}; disponibile {catalog.DefinitionVersion}."); }
        else status = compatibility.Status == "warning" ? "attention" : "current";
        // The impact line goes at index 1, right after the status message inserted at index 0,
        // which guarantees the list is long enough for this insert.
        if (status is "untracked" or "update-available") messages.Insert(1, $"Impatto previsto: {impact.AddedCount} nuove misure, {impact.RemovedCount} rimosse, {impact.ChangedCount} definizioni aggiornate. Policy e soglie delle misure ancora presenti vengono conservate.");
        // Refresh is offered only for "untracked" or "update-available" rows that are not
        // incompatible or blocked. Duplicate messages are removed ignoring case, keeping the first
        // occurrence.
        return new DriverDeploymentStatus(
            configuration.AgentId,
            configuration.PlantId,
            device.DeviceId,
            device.DisplayName,
            driver.DriverId,
            driver.Brand + " " + driver.Model,
            status,
            device.DriverCatalogVersion,
            catalog.CatalogVersion,
            device.DriverDefinitionVersion,
            catalog.DefinitionVersion,
            catalog.ReleaseStage,
            compatibility.Status,
            status is "untracked" or "update-available" && compatibility.Status != "incompatible" && !string.Equals(driver.Validation?.Status, "blocked", StringComparison.OrdinalIgnoreCase),
            messages.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            impact.AddedCount,
            impact.RemovedCount,
            impact.ChangedCount,
            impact.Definitions);
    }

    /// <summary>
    /// Match on the explicit DriverId first, then fall back to the protocol profile code, which may
    /// equal either the driver's profile code or its id. An exact DriverId match wins wherever it
    /// stands in the catalog; among profile-code matches the first catalog entry wins.
    /// </summary>
    private DeviceDriverDefinition? FindDriver(DeviceConfiguration device)
    {
        var drivers = driverCatalog.GetDrivers();
        // A device with a blank DriverId skips the first pass and is matched by its protocol
        // profile code alone.
        return drivers.FirstOrDefault(driver => !string.IsNullOrWhiteSpace(device.DriverId) && string.Equals(driver.DriverId, device.DriverId, StringComparison.OrdinalIgnoreCase))
            ?? drivers.FirstOrDefault(driver => string.Equals(driver.ProtocolProfileCode, device.ProtocolProfileCode, StringComparison.OrdinalIgnoreCase) || string.Equals(driver.DriverId, device.ProtocolProfileCode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Registers and commands come from the driver definition. For codes the device already has,
    /// the site settings are kept: Enabled, SendToServer, Required and the limits for registers,
    /// and Enabled for commands. Installed codes that the driver no longer defines are dropped.
    /// </summary>
    private static DeviceConfiguration RefreshDevice(DeviceConfiguration device, DeviceDriverDefinition driver, string catalogVersion, string definitionVersion)
    {
        // ToDictionary throws if the device has two registers whose codes differ only by case, and
        // the same holds for commands below.
        var existingRegisters = device.Registers.ToDictionary(item => item.Code, StringComparer.OrdinalIgnoreCase);
        var registers = driver.Registers.Select(register =>
            !existingRegisters.TryGetValue(register.Code, out var current)
                ? register
                : register with { Enabled = current.Enabled, SendToServer = current.SendToServer, Required = current.Required, MinimumValue = current.MinimumValue, MaximumValue = current.MaximumValue }).ToArray();
        var existingCommands = device.Commands.ToDictionary(item => item.Code, StringComparer.OrdinalIgnoreCase);
        var commands = driver.Commands.Select(command =>
            !existingCommands.TryGetValue(command.Code, out var current)
                ? command
                : command with { Enabled = current.Enabled }).ToArray();
        var knownDefinitionCodes = registers.Select(item => item.Code)
            .Concat(commands.Select(item => item.Code)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Gives each standard code a default mapping to the first point that carries it, with
        // registers checked before commands. For example, registers A and B both tagged "P" make
        // "P" map to A.
        var standardMeasurements = driver.Registers
            .Select(item => (item.StandardCode, Point: item.Code))
            .Concat(driver.Commands.Select(item => (item.StandardCode, Point: item.Code)))
            .Where(item => !string.IsNullOrWhiteSpace(item.StandardCode))
            .GroupBy(item => item.StandardCode, StringComparer.OrdinalIgnoreCase)
            .Select(group => new StandardMeasurementMapping(group.Key, group.First().Point, true))
            .ToDictionary(item => item.StandardCode, StringComparer.OrdinalIgnoreCase);
        // An existing device mapping overrides the default only when its measurement code still
        // exists in the new definition. In that case it is kept even if the driver itself maps
        // nothing to that standard code. A null list counts as empty.
        foreach (var mapping in device.StandardMeasurements ?? [])
            if (knownDefinitionCodes.Contains(mapping.MeasurementCode))
                standardMeasurements[mapping.StandardCode] = mapping;
        // Starts from the driver's default parameters, then lets every device value win; keys that
        // only the device has are kept.
        var parameters = new Dictionary<string, string>(driver.Parameters, StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in device.Parameters) parameters[parameter.Key] = parameter.Value;
        // The field-validation fields are reset, so an earlier validation no longer attaches to a
        // device whose definition has just changed.
        return device with
        {
            DeviceType = driver.DeviceType,
            ProtocolProfileCode = driver.ProtocolProfileCode,
            Registers = registers,
            Commands = commands,
            Parameters = parameters,
            StandardMeasurements = standardMeasurements.Values.OrderBy(item => item.StandardCode, StringComparer.OrdinalIgnoreCase).ToArray(),
            DriverId = driver.DriverId,
            DriverCatalogVersion = catalogVersion,
            DriverDefinitionVersion = definitionVersion,
            DriverFieldValidationReference = "",
            DriverFieldValidatedAtUtc = null,
            DriverFieldValidatedDefinitionVersion = "",
            DriverFieldValidatedDeviceModel = "",
            DriverFieldValidatedFirmwareVersion = ""
        };
    }

    /// <summary>
    /// Lower numbers sort first, so rows needing action lead the summary and any other status comes
    /// last.
    /// </summary>
    private static int StatusOrder(string status) => status switch { "attention" or "driver-missing" => 0, "update-available" => 1, "untracked" => 2, _ => 3 };

    /// <summary>
    /// Registers and commands share one code space here. A point counts as changed when its
    /// signature differs under ordinal comparison. For example, installed A and B against a driver
    /// with a modified B plus C give removed A, changed B and added C, which is (1, 1, 1). Results
    /// are sorted as removed, then changed, then added, and by code within each group.
    /// </summary>
    private static (int AddedCount, int RemovedCount, int ChangedCount, IReadOnlyList<DriverDefinitionChange> Definitions) CompareDefinitions(DeviceConfiguration device, DeviceDriverDefinition driver)
    {
        // ToDictionary throws if a register and a command share a code, ignoring case.
        var current = device.Registers.Select(register => new DefinitionSnapshot(register.Code, RegisterSignature(register), string.IsNullOrWhiteSpace(register.Description) ? register.Code : register.Description, "register", register.StandardCode))
            .Concat(device.Commands.Select(command => new DefinitionSnapshot(command.Code, CommandSignature(command), string.IsNullOrWhiteSpace(command.Description) ? command.Code : command.Description, "command", command.StandardCode)))
            .ToDictionary(item => item.Code, StringComparer.OrdinalIgnoreCase);
        var available = driver.Registers.Select(register => new DefinitionSnapshot(register.Code, RegisterSignature(register), string.IsNullOrWhiteSpace(register.Description) ? register.Code : register.Description, "register", register.StandardCode))
            .Concat(driver.Commands.Select(command => new DefinitionSnapshot(command.Code, CommandSignature(command), string.IsNullOrWhiteSpace(command.Description) ? command.Code : command.Description, "command", command.StandardCode)))
            .ToDictionary(item => item.Code, StringComparer.OrdinalIgnoreCase);
        var changes = available.Values.Where(item => !current.ContainsKey(item.Code)).Select(item => ToChange(item, "added"))
            .Concat(current.Values.Where(item => !available.ContainsKey(item.Code)).Select(item => ToChange(item, "removed")))
            .Concat(available.Values.Where(item => current.TryGetValue(item.Code, out var installed) && !string.Equals(installed.Signature, item.Signature, StringComparison.Ordinal)).Select(item => ToChange(item, "changed")))
            .OrderBy(item => item.ChangeType == "removed" ? 0 : item.ChangeType == "changed" ? 1 : 2)
            .ThenBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return (changes.Count(item => item.ChangeType == "added"), changes.Count(item => item.ChangeType == "removed"), changes.Count(item => item.ChangeType == "changed"), changes);
    }

    private static DriverDefinitionChange ToChange(DefinitionSnapshot item, string changeType)
        => new(item.Code, item.Label, changeType, item.SourceType, item.StandardCode);

    /// <summary>
    /// The signature joins every compared field with '|', so any difference in one of them, even
    /// just the description, counts as a change.
    /// </summary>
    private static string RegisterSignature(RegisterDefinition register)
        => string.Join('|', register.Address, register.Length, register.DataType, register.Scale, register.Unit, register.Description, register.Category, register.StandardCode, register.ScaleFactorCode);

    private static string CommandSignature(DeviceCommandDefinition command)
        => string.Join('|', command.Command, command.Parameters, command.Unit, command.Description, command.StandardCode);

    /// <summary>
    /// Label falls back to the code when the description is blank.
    /// </summary>
    private sealed record DefinitionSnapshot(string Code, string Signature, string Label, string SourceType, string StandardCode);
}
