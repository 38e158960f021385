using PrileBex.Next.ConfigApi.Repositories;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.ConfigApi.Services;

/// <summary>
/// Commissioning check of a configuration: devices grouped by the interface they are reached
/// through, with their device test, standard values, meter role and driver field validation.
/// Errors block saving; issues marked BlocksActivation (and errors) block activation.
/// </summary>
public sealed class CommissioningService(DeviceVerificationService verifications, IDriverCatalogRepository driverCatalog)
{
    private static readonly HashSet<string> MeterTypes = new(["meter", "network-analyzer"], StringComparer.OrdinalIgnoreCase);

    public CommissioningReport Analyze(AgentConfigurationResponse configuration)
    {
        var drivers = driverCatalog.GetDrivers();
        var issues = new List<CommissioningIssue>();
        var interfaces = new List<InterfaceTopology>();
        foreach (var group in (configuration.Devices ?? []).GroupBy(InterfaceId, StringComparer.OrdinalIgnoreCase))
        {
            var interfaceIssues = new List<CommissioningIssue>();
            var groupDevices = group.Select(device => AnalyzeDevice(configuration.AgentId, device, group.Key, drivers, interfaceIssues)).ToArray();
            foreach (var conflict in group.GroupBy(device => device.Connection?.UnitId ?? 0).Where(item => item.Count() > 1))
            {
                interfaceIssues.Add(new CommissioningIssue("error", "unit-id-conflict",
                    $"Più dispositivi usano l'indirizzo {conflict.Key} sull'interfaccia {group.Key}.",
                    "Assegnare a ogni dispositivo un indirizzo (Unit ID) diverso.", group.Key,
                    conflict.Select(device => device.DeviceId).ToArray(), true));
            }

            var connection = group.First().Connection;
            var status = interfaceIssues.Any(issue => issue.Severity == "error") ? "error"
                : interfaceIssues.Any(issue => issue.Severity == "warning") ? "warning" : "ok";
            interfaces.Add(new InterfaceTopology(group.Key, group.Key, connection?.Transport ?? "", Address(connection), status, groupDevices, interfaceIssues));
            issues.AddRange(interfaceIssues);
        }

        var devices = interfaces.SelectMany(item => item.Devices).ToArray();
        var inverters = devices.Where(device => string.Equals(device.DeviceType, "inverter", StringComparison.OrdinalIgnoreCase)).ToArray();
        var errorCount = issues.Count(issue => issue.Severity == "error");
        var blockerCount = issues.Count(issue => issue.BlocksActivation || issue.Severity == "error");
        return new CommissioningReport(
            configuration.AgentId,
            configuration.PlantId,
            errorCount == 0,
            errorCount,
            issues.Count(issue => issue.Severity == "warning"),
            DateTimeOffset.UtcNow,
            interfaces,
            issues,
            ActivationReady: blockerCount == 0,
            VerifiedDeviceCount: devices.Count(device => device.VerificationStatus == "passed"),
            DeviceCount: devices.Length,
            StaleVerificationCount: devices.Count(device => device.VerificationStatus == "stale"),
            ActivationBlockerCount: blockerCount,
            StandardReadyDeviceCount: devices.Count(device => device.StandardMappingsReady),
            FieldReadyInverterCount: inverters.Count(device => device.PlantConfigurationReady && device.VerificationStatus == "passed"),
            InverterCount: inverters.Length,
            RoleReadyDeviceCount: devices.Count(device => device.RoleConfigurationReady),
            RecommendedCompleteDeviceCount: devices.Count(device => device.MappedRecommendedStandardCount == device.RecommendedStandardCount),
            ExpiredVerificationCount: devices.Count(device => device.VerificationStatus == "expired"));
    }

    private CommissioningDevice AnalyzeDevice(
        string agentId,
        DeviceConfiguration device,
        string interfaceId,
        IReadOnlyCollection<DeviceDriverDefinition> drivers,
        List<CommissioningIssue> issues)
    {
        void Add(string severity, string code, string message, string action, bool blocks) =>
            issues.Add(new CommissioningIssue(severity, code, message, action, interfaceId, [device.DeviceId], blocks));

        var name = string.IsNullOrWhiteSpace(device.DisplayName) ? device.DeviceId : device.DisplayName;
        var driver = drivers.FirstOrDefault(item =>
            (!string.IsNullOrWhiteSpace(device.DriverId) && string.Equals(item.DriverId, device.DriverId, StringComparison.OrdinalIgnoreCase))
            || string.Equals(item.ProtocolProfileCode, device.ProtocolProfileCode, StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.DriverId, device.ProtocolProfileCode, StringComparison.OrdinalIgnoreCase));

        // "passed" is only reported for a test of the current device definition that has not expired.
        var verification = verifications.Evaluate(agentId, device);
        if (verification.Status != "passed")
        {
            Add("warning", "verification-" + verification.Status, $"Dispositivo '{name}': {verification.Message}",
                "Eseguire il test di lettura del dispositivo e verificarne i valori.", true);
        }

        // A mapping counts when it is enabled and points at a register or command of the device.
        var codes = (device.Registers ?? []).Select(item => item.Code).Concat((device.Commands ?? []).Select(item => item.Code))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var mapped = (device.StandardMeasurements ?? []).Where(item => item.Enabled && codes.Contains(item.MeasurementCode))
            .Select(item => item.StandardCode).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var required = StandardMeasurementRegistry.RequiredForDevice(device);
        var recommended = StandardMeasurementRegistry.RecommendedForDevice(device);
        var missingRequired = required.Where(code => !mapped.Contains(code)).ToArray();
        var missingRecommended = recommended.Where(code => !mapped.Contains(code)).ToArray();
        if (missingRequired.Length > 0) Add("warning", "standard-mapping-missing", $"Dispositivo '{name}': valori standard obbligatori non associati ({string.Join(", ", missingRequired)}).",
            "Associare i valori standard a una misura del dispositivo.", true);
        if (missingRecommended.Length > 0) Add("info", "standard-mapping-recommended", $"Dispositivo '{name}': valori standard consigliati non associati ({string.Join(", ", missingRecommended)}).",
            "Associare i valori consigliati se il dispositivo li fornisce.", false);

        var role = device.Parameters?.GetValueOrDefault("role")?.Trim() ?? "";
        var roleReady = !MeterTypes.Contains(device.DeviceType ?? "") || role.Length > 0;
        if (!roleReady) Add("warning", "meter-role-missing", $"Dispositivo '{name}': funzione del contatore non indicata.",
            "Indicare se il contatore misura produzione, scambio con la rete, consumi, sotto-utenze o batteria.", true);

        var isInverter = string.Equals(device.DeviceType, "inverter", StringComparison.OrdinalIgnoreCase);
        var plantReady = !isInverter || device.NominalAcPowerKw is > 0;
        if (!plantReady) Add("warning", "inverter-nominal-power-missing", $"Inverter '{name}': potenza AC nominale non indicata.",
            "Indicare la potenza nominale per il calcolo delle prestazioni.", false);

        if (driver is not null && DriverFieldValidation.Evaluate(device, driver) is { Required: true, Current: false } fieldValidation)
        {
            Add("warning", "driver-field-validation-required", $"Dispositivo '{name}': driver da verificare sul campo. {fieldValidation.Reason}",
                "Confermare modello, firmware e fonte della mappa registri.", true);
        }

        return new CommissioningDevice(
            device.DeviceId,
            name,
            device.DeviceType ?? "",
            driver is null ? device.DriverId ?? device.ProtocolProfileCode : driver.Brand + " " + driver.Model,
            driver?.Brand ?? "",
            device.ProtocolProfileCode,
            Address(device.Connection),
            device.Connection?.UnitId ?? 0,
            verification.Status,
            verification.TestedAtUtc,
            verification.SuccessCount,
            verification.FailureCount,
            verification.Message,
            missingRequired.Length == 0,
            required.Count,
            required.Count - missingRequired.Length,
            plantReady,
            role,
            roleReady,
            recommended.Count,
            recommended.Count - missingRecommended.Length);
    }

    /// <summary>
    /// Devices share an interface when transport, host (or serial port) and port are the same.
    /// </summary>
    private static string InterfaceId(DeviceConfiguration device) =>
        $"{device.Connection?.Transport}:{Address(device.Connection)}".ToLowerInvariant();

    private static string Address(DeviceConnectionSettings? connection) =>
        connection is null ? "" : connection.Port > 0 ? $"{connection.Host}:{connection.Port}" : connection.Host ?? "";
}
