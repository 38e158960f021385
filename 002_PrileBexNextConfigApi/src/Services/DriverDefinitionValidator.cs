/*
 * Checks a device driver definition and turns every problem found into a report of error, warning
 * and info issues. Validate passes one shared issue list through five checks in a fixed order, and
 * each check adds to it only through the Error, Warning and Info helpers. The report status
 * follows from the counts: any error gives "blocked", otherwise any warning gives "warning",
 * otherwise "passed". Register and command codes are checked together for duplicates, scale-factor
 * links are resolved against the registers, and the declared capabilities summary is compared with
 * counts and sets rebuilt from the actual registers and commands.
 */
using System.Text.RegularExpressions;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.ConfigApi.Services;

public static partial class DriverDefinitionValidator
{
    /// <summary>
    /// Register data types accepted by ValidateOutputs; OrdinalIgnoreCase means "INT16" and "int16"
    /// are both accepted, and "sunssf" is also the only type allowed for a scale-factor register.
    /// </summary>
    private static readonly HashSet<string> SupportedDataTypes = new(
    [
        "int16",
        "uint16",
        "int32",
        "uint32",
        "int64",
        "uint64",
        "float32",
        "string",
        "sunssf",
        "enum16",
        "count",
        "acc32",
        "acc64",
        "bitfield16",
        "bitfield32",
        "obis32",
        "obis64"
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Transports accepted by ValidateIdentity; "rs485" also raises the upper limit of DefaultPort
    /// from 65535 to 115200.
    /// </summary>
    private static readonly HashSet<string> SupportedTransports = new(
    [
        "modbus-tcp",
        "rs485",
        "tcp-ip",
        "sma-speedwire-udp"
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Release stages accepted in catalog metadata; "stable" additionally requires the "verified"
    /// validation status.
    /// </summary>
    private static readonly HashSet<string> SupportedReleaseStages = new(
    [
        "stable",
        "beta",
        "alpha",
        "legacy"
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Validation statuses accepted in catalog metadata, compared without regard to case.
    /// </summary>
    private static readonly HashSet<string> SupportedValidationStatuses = new(
    [
        "verified",
        "field-validation-required"
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Pass validatedAtUtc to fix the report timestamp; when it is null the current UTC time is
    /// used.
    /// </summary>
    public static DriverValidationReport Validate(
        DeviceDriverDefinition driver,
        DateTimeOffset? validatedAtUtc = null)
    {
        // All checks append to this one list, so issues appear in the report in check order:
        // identity, outputs, catalog, capabilities, required standards.
        var issues = new List<DriverValidationIssue>();
        ValidateIdentity(driver, issues);
        ValidateOutputs(driver, issues);
        ValidateCatalog(driver, issues);
        ValidateCapabilities(driver, issues);
        ValidateRequiredStandards(driver, issues);

        // Severities are the exact lowercase strings set by the helpers below; "info" issues count
        // toward neither total and never change the status.
        var errorCount = issues.Count(issue => issue.Severity == "error");
        var warningCount = issues.Count(issue => issue.Severity == "warning");
        // Example: 0 errors, 2 warnings and 3 infos give "warning"; 1 error with any number of
        // warnings gives "blocked".
        var status = errorCount > 0
            ? "blocked"
            : warningCount > 0
                ? "warning"
                : "passed";

        return new DriverValidationReport(
            driver.DriverId,
            status,
            errorCount,
            warningCount,
            validatedAtUtc ?? DateTimeOffset.UtcNow,
            issues);
    }

    /// <summary>
    /// Checks the identifying fields and connection defaults; each failed rule adds its own error,
    /// so one driver can collect several at once.
    /// </summary>
    private static void ValidateIdentity(
        DeviceDriverDefinition driver,
        ICollection<DriverValidationIssue> issues)
    {
        Required(driver.DriverId, "driver_id_missing", "Driver ID obbligatorio.", issues);
        Required(driver.Brand, "brand_missing", "Marca obbligatoria.", issues);
        Required(driver.Model, "model_missing", "Modello obbligatorio.", issues);
        Required(driver.DeviceType, "device_type_missing", "Tipo dispositivo obbligatorio.", issues);
        Required(driver.ProtocolProfileCode, "protocol_profile_missing", "Profilo protocollo obbligatorio.", issues);

        // The pattern is tested only when an ID is present, so a blank ID yields just
        // driver_id_missing, not a second format error.
        if (!string.IsNullOrWhiteSpace(driver.DriverId) && !DriverIdPattern().IsMatch(driver.DriverId))
        {
            Error(issues, "driver_id_invalid", "Il Driver ID può contenere solo lettere minuscole, numeri, trattini e underscore.");
        }

        if (!SupportedTransports.Contains(driver.Transport))
        {
            Error(issues, "transport_unsupported", $"Trasporto non supportato: '{driver.Transport}'.");
        }

        // The same field holds a TCP port (0–65535) or, for rs485, a serial baud rate up to 115200.
        if (driver.DefaultPort < 0
            || driver.DefaultPort > (string.Equals(driver.Transport, "rs485", StringComparison.OrdinalIgnoreCase) ? 115200 : 65535))
        {
            Error(issues, "default_port_invalid", $"Porta o baud predefinito fuori intervallo: {driver.DefaultPort}.");
        }

        // Modbus unit IDs run from 0 to 247; for example 248 or -1 add an error.
        if (driver.DefaultUnitId is < 0 or > 247)
        {
            Error(issues, "default_unit_id_invalid", $"Unit ID predefinito fuori intervallo Modbus: {driver.DefaultUnitId}.");
        }
    }

    /// <summary>
    /// Checks registers and commands: unique codes, at least one enabled output, per-item fields,
    /// scale-factor links and shared standard codes.
    /// </summary>
    private static void ValidateOutputs(
        DeviceDriverDefinition driver,
        ICollection<DriverValidationIssue> issues)
    {
        var registerCodes = driver.Registers.Select(register => register.Code).ToArray();
        var commandCodes = driver.Commands.Select(command => command.Code).ToArray();
        // Register and command codes share one namespace. Blank codes are left out, the rest are
        // trimmed and grouped without case, so a register "power" and a command " Power " give one
        // duplicate error, and each duplicated code is reported once however often it occurs, in
        // sorted order.
        var duplicateCodes = registerCodes
            .Concat(commandCodes)
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code.Trim())
            .GroupBy(code => code, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .OrderBy(code => code, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        foreach (var duplicateCode in duplicateCodes)
        {
            Error(issues, "measurement_code_duplicate", $"Codice misura duplicato: '{duplicateCode}'.", duplicateCode);
        }

        // The error appears only when neither list has an enabled item, which includes both lists
        // being empty.
        if (!driver.Registers.Any(register => register.Enabled)
            && !driver.Commands.Any(command => command.Enabled))
        {
            Error(issues, "no_enabled_outputs", "Il driver non contiene registri o comandi abilitati.");
        }

        // The checks for a register do not stop at the first failure; one register can add several
        // errors.
        foreach (var register in driver.Registers)
        {
            ValidateMeasurementCode(register.Code, issues);
            if (register.Address < 0)
            {
                Error(issues, "register_address_invalid", $"Indirizzo negativo per '{register.Code}'.", register.Code);
            }
            if (register.Length <= 0)
            {
                Error(issues, "register_length_invalid", $"Lunghezza non valida per '{register.Code}'.", register.Code);
            }
            if (!SupportedDataTypes.Contains(register.DataType))
            {
                Error(issues, "data_type_unsupported", $"Tipo dato '{register.DataType}' non supportato per '{register.Code}'.", register.Code);
            }
            // The range is compared only when both bounds are set; a single bound is never an
            // error.
            if (register.MinimumValue.HasValue
                && register.MaximumValue.HasValue
                && register.MinimumValue > register.MaximumValue)
            {
                Error(issues, "measurement_range_invalid", $"Soglia minima maggiore della massima per '{register.Code}'.", register.Code);
            }
            ValidateStandardCode(register.StandardCode, register.Code, issues);
        }

        // Case-insensitive lookup of registers by code as written, not trimmed; when codes repeat,
        // the first register wins, and the repetition is already reported above.
        var registersByCode = driver.Registers
            .Where(register => !string.IsNullOrWhiteSpace(register.Code))
            .GroupBy(register => register.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Only registers that name a scale factor are checked here.
        foreach (var register in driver.Registers.Where(item => !string.IsNullOrWhiteSpace(item.ScaleFactorCode)))
        {
            if (string.Equals(register.Code, register.ScaleFactorCode, StringComparison.OrdinalIgnoreCase))
            {
                Error(issues, "scale_factor_self_reference", $"La misura '{register.Code}' non può usare se stessa come fattore di scala.", register.Code);
                // A self-reference has no separate target, so the remaining checks for this
                // register are skipped.
                continue;
            }
            if (!registersByCode.TryGetValue(register.ScaleFactorCode, out var scaleRegister))
            {
                Error(issues, "scale_factor_missing", $"La misura '{register.Code}' usa il fattore inesistente '{register.ScaleFactorCode}'.", register.Code);
                // Without a resolved target the type and enabled checks cannot run, so the loop
                // moves to the next register.
                continue;
            }
            if (!string.Equals(scaleRegister.DataType, "sunssf", StringComparison.OrdinalIgnoreCase))
            {
                Error(issues, "scale_factor_type_invalid", $"Il fattore '{scaleRegister.Code}' della misura '{register.Code}' deve avere tipo sunssf.", register.Code);
            }
            // A disabled factor is an error only when the register that depends on it is enabled.
            if (register.Enabled && !scaleRegister.Enabled)
            {
                Error(issues, "scale_factor_disabled", $"Il fattore '{scaleRegister.Code}' deve essere attivo perché è richiesto da '{register.Code}'.", register.Code);
            }
            // Text values and scale factors themselves cannot be scaled, so a register of type
            // string or sunssf may not name a factor.
            if (register.DataType.Equals("string", StringComparison.OrdinalIgnoreCase)
                || register.DataType.Equals("sunssf", StringComparison.OrdinalIgnoreCase))
            {
                Error(issues, "scale_factor_target_invalid", $"Il fattore dinamico non è applicabile al tipo '{register.DataType}' di '{register.Code}'.", register.Code);
            }
        }

        // Commands get the same code and standard checks as registers, and each must also carry a
        // non-blank command text.
        foreach (var command in driver.Commands)
        {
            ValidateMeasurementCode(command.Code, issues);
            if (string.IsNullOrWhiteSpace(command.Command))
            {
                Error(issues, "command_missing", $"Comando mancante per '{command.Code}'.", command.Code);
            }
            ValidateStandardCode(command.StandardCode, command.Code, issues);
        }

        // Standard codes shared by several registers or commands only produce an info issue, which
        // lists every source code; grouping ignores case and blank standard codes.
        var duplicatedStandardCodes = driver.Registers
            .Select(register => (Standard: register.StandardCode, Code: register.Code))
            .Concat(driver.Commands.Select(command => (Standard: command.StandardCode, Code: command.Code)))
            .Where(item => !string.IsNullOrWhiteSpace(item.Standard))
            .GroupBy(item => item.Standard, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .ToArray();
        foreach (var group in duplicatedStandardCodes)
        {
            Info(issues, "standard_code_ambiguous", $"Il valore standard '{group.Key}' ha più sorgenti: {string.Join(", ", group.Select(item => item.Code))}.");
        }
    }

    /// <summary>
    /// A missing catalog adds only a warning and skips every catalog rule below.
    /// </summary>
    private static void ValidateCatalog(
        DeviceDriverDefinition driver,
        ICollection<DriverValidationIssue> issues)
    {
        if (driver.Catalog is null)
        {
            Warning(issues, "catalog_metadata_missing", "Metadati di catalogo non presenti.");
            return;
        }

        if (!SupportedReleaseStages.Contains(driver.Catalog.ReleaseStage))
        {
            Error(issues, "release_stage_invalid", $"Stadio di rilascio non valido: '{driver.Catalog.ReleaseStage}'.");
        }

        if (!SupportedValidationStatuses.Contains(driver.Catalog.ValidationStatus))
        {
            Error(issues, "validation_status_invalid", $"Stato di validazione non valido: '{driver.Catalog.ValidationStatus}'.");
        }

        // An unknown stage or status fails the checks above; this rule adds a further error when
        // the stage is stable and the status is anything other than "verified", including an
        // unknown status.
        if (string.Equals(driver.Catalog.ReleaseStage, "stable", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(driver.Catalog.ValidationStatus, "verified", StringComparison.OrdinalIgnoreCase))
        {
            Error(issues, "stable_driver_not_verified", "Un driver stabile deve avere una mappa verificata.");
        }

        // When the parameter key is missing, GetValueOrDefault returns null, which does not equal
        // "true", so no error is added.
        if (string.Equals(driver.Catalog.ValidationStatus, "verified", StringComparison.OrdinalIgnoreCase)
            && string.Equals(driver.Parameters.GetValueOrDefault("needsRegisterVerification"), "true", StringComparison.OrdinalIgnoreCase))
        {
            Error(issues, "verified_driver_requires_register_check", "Il driver è dichiarato verificato ma richiede ancora la verifica dei registri.");
        }

        if (string.IsNullOrWhiteSpace(driver.Catalog.DefinitionVersion))
        {
            Error(issues, "definition_version_missing", "Impronta della definizione driver non presente.");
        }
    }

    /// <summary>
    /// Rebuilds counts and sets from the definition and compares them with the declared summary; a
    /// missing summary is only a warning, and any number of mismatches gives a single error.
    /// </summary>
    private static void ValidateCapabilities(
        DeviceDriverDefinition driver,
        ICollection<DriverValidationIssue> issues)
    {
        if (driver.Capabilities is null)
        {
            Warning(issues, "capabilities_missing", "Riepilogo capacità non presente.");
            return;
        }

        var availableStandardCodes = driver.Registers.Select(register => register.StandardCode)
            .Concat(driver.Commands.Select(command => command.StandardCode))
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var declaredStandardCodes = driver.Capabilities.StandardMeasurements
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var availableCategories = driver.Registers.Select(register => register.Category)
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var declaredCategories = driver.Capabilities.MeasurementCategories
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // String currents are registers whose code starts with "string_" and ends with "_current",
        // for example "string_3_current".
        var actualStringCurrentCount = driver.Registers.Count(register =>
            register.Code?.StartsWith("string_", StringComparison.OrdinalIgnoreCase) == true
            && register.Code.EndsWith("_current", StringComparison.OrdinalIgnoreCase));
        // MPPT inputs are counted by distinct prefix once "_current" is removed, so
        // "mppt_1_current" and "MPPT_1_current" count as one input, while "mppt_2_current" adds a
        // second.
        var actualMpptInputCount = driver.Registers
            .Where(register =>
                register.Code?.StartsWith("mppt_", StringComparison.OrdinalIgnoreCase) == true
                && register.Code.EndsWith("_current", StringComparison.OrdinalIgnoreCase))
            .Select(register => register.Code[..^"_current".Length])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        // Set comparisons ignore order, repeats and case, but register and command totals must
        // match exactly.
        if (driver.Capabilities.RegisterCount != driver.Registers.Count
            || driver.Capabilities.CommandCount != driver.Commands.Count
            || driver.Capabilities.StringCurrentCount != actualStringCurrentCount
            || driver.Capabilities.MpptInputCount != actualMpptInputCount
            || !availableStandardCodes.SetEquals(declaredStandardCodes)
            || !availableCategories.SetEquals(declaredCategories))
        {
            Error(issues, "capabilities_inconsistent", "Il riepilogo capacità non corrisponde alla definizione effettiva del driver.");
        }
    }

    /// <summary>
    /// Standards expected for the device type that no register or command exposes give a single
    /// warning listing all of them, never an error.
    /// </summary>
    private static void ValidateRequiredStandards(
        DeviceDriverDefinition driver,
        ICollection<DriverValidationIssue> issues)
    {
        var availableCodes = driver.Registers.Select(register => register.StandardCode)
            .Concat(driver.Commands.Select(command => command.StandardCode))
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var required = StandardMeasurementRegistry.RequiredForDeviceType(driver.DeviceType);
        var missing = required
            .Where(code => !availableCodes.Contains(code))
            .ToArray();
        if (missing.Length > 0)
        {
            Warning(issues, "required_standard_missing", "Valori standard consigliati non esposti: " + string.Join(", ", missing) + ".");
        }
    }

    /// <summary>
    /// A blank code gives one error and skips the pattern test, so it never counts as both missing
    /// and invalid.
    /// </summary>
    private static void ValidateMeasurementCode(string? code, ICollection<DriverValidationIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            Error(issues, "measurement_code_missing", "Codice misura obbligatorio.");
            return;
        }
        if (!MeasurementCodePattern().IsMatch(code))
        {
            Error(issues, "measurement_code_invalid", $"Codice misura non valido: '{code}'.", code);
        }
    }

    /// <summary>
    /// A blank standard code is allowed; a non-blank one must be known to
    /// StandardMeasurementRegistry, and the error is tagged with the measurement code that uses it.
    /// </summary>
    private static void ValidateStandardCode(
        string? standardCode,
        string? measurementCode,
        ICollection<DriverValidationIssue> issues)
    {
        if (!string.IsNullOrWhiteSpace(standardCode)
            && !StandardMeasurementRegistry.Contains(standardCode))
        {
            Error(issues, "standard_code_unsupported", $"Valore standard non riconosciuto: '{standardCode}'.", measurementCode);
        }
    }

    /// <summary>
    /// Adds the given error when the value is null, empty or only whitespace.
    /// </summary>
    private static void Required(
        string? value,
        string code,
        string message,
        ICollection<DriverValidationIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            Error(issues, code, message);
        }
    }

    /// <summary>
    /// Only errors carry a measurement code; Warning and Info always pass null.
    /// </summary>
    private static void Error(
        ICollection<DriverValidationIssue> issues,
        string code,
        string message,
        string? measurementCode = null)
        => issues.Add(new DriverValidationIssue("error", code, message, measurementCode));

    private static void Warning(
        ICollection<DriverValidationIssue> issues,
        string code,
        string message)
        => issues.Add(new DriverValidationIssue("warning", code, message, null));

    private static void Info(
        ICollection<DriverValidationIssue> issues,
        string code,
        string message)
        => issues.Add(new DriverValidationIssue("info", code, message, null));

    /// <summary>
    /// Lowercase letters, digits, hyphens and underscores, not starting with a hyphen or
    /// underscore; "sma-tripower_10" matches, while "-abc" and "SMA" do not.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9_-]*$", RegexOptions.CultureInvariant)]
    private static partial Regex DriverIdPattern();

    /// <summary>
    /// Must start with a lowercase letter and contain only lowercase letters, digits and
    /// underscores; "ac_power" matches, while "1st_value" and "ac-power" do not.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9_]*$", RegexOptions.CultureInvariant)]
    private static partial Regex MeasurementCodePattern();
}
