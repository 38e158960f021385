/*
 * Checks an agent configuration and collects a readable message for each rule violation it finds,
 * rather than stopping at the first one. Validate runs in a fixed order: it checks the plant time
 * zone, then each device with its registers, commands, standard mappings and PV strings, then the
 * calculated measurements. Every check appends to one shared error list, which Validate returns;
 * an empty list means no check failed. Two lookups built before the device loop, devices by ID and
 * the codes each device exposes, let a PV string be checked against a different measurement
 * device. ValidatePlantTimeZone and AddDuplicates are helpers that append to the same list.
 */
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.ConfigApi.Services;

public static class ConfigurationValidator
{
    /// <summary>
    /// Operation names accepted for calculated measurements. Lookups ignore case, so "SUM" matches
    /// "sum", and callers trim the value before looking it up.
    /// </summary>
    private static readonly HashSet<string> SupportedOperations = new(
        ["linear", "sum", "average", "min", "max", "relative-spread-percent", "availability-percent"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Aggregations allowed on a formula term. They are matched ignoring case, after the caller
    /// trims the value.
    /// </summary>
    private static readonly HashSet<string> SupportedAggregations = new(
        ["sum", "average", "min", "max", "first"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Alarm levels a calculation may declare. A null severity is checked as "warning", so it
    /// passes.
    /// </summary>
    private static readonly HashSet<string> SupportedAlarmSeverities = new(
        ["warning", "error"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns messages in the order the checks run. Bad content adds messages instead of stopping
    /// validation, so one call reports problems across all devices and formulas.
    /// </summary>
    public static IReadOnlyList<string> Validate(AgentConfigurationResponse configuration)
    {
        var errors = new List<string>();
        // The time zone is checked first, so its message, if any, leads the list.
        ValidatePlantTimeZone(configuration.Metadata, errors);
        var devices = configuration.Devices ?? [];
        // OfType drops null entries, and devices without an ID are dropped too. The count
        // comparison below reports them once instead of failing on them later.
        var typedDevices = devices.OfType<DeviceConfiguration>().Where(device => device.DeviceId is not null).ToArray();

        // One generic message covers all dropped entries. For example, 5 entries with one null and
        // one missing an ID give 3 typed devices and a single message.
        if (typedDevices.Length != devices.Count) errors.Add("La configurazione contiene uno o piu dispositivi non validi.");
        // IDs are compared ignoring case, so "INV1" and "inv1" count as duplicates.
        AddDuplicates(typedDevices.Select(device => device.DeviceId), "Device ID duplicato", errors);

        // Keeps the first device for each ID, ignoring case. Duplicates are already reported, and
        // without the grouping they would make ToDictionary throw.
        var devicesById = typedDevices
            .GroupBy(device => device.DeviceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Maps each device to the set of register and command codes it exposes. Later, a PV string
        // that reads its values from another device is checked against this set.
        var deviceCodes = devicesById.ToDictionary(
            pair => pair.Key,
            pair => (pair.Value.Registers ?? []).OfType<RegisterDefinition>().Select(register => register.Code)
                .Concat((pair.Value.Commands ?? []).OfType<DeviceCommandDefinition>().Select(command => command.Code))
                .ToHashSet(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);

        foreach (var device in typedDevices)
        {
            var registerInput = device.Registers ?? [];
            // Registers and commands without a code are counted as invalid elements below.
            var registers = registerInput.OfType<RegisterDefinition>().Where(register => register.Code is not null).ToArray();
            var commandInput = device.Commands ?? [];
            var commands = commandInput.OfType<DeviceCommandDefinition>().Where(command => command.Code is not null).ToArray();
            var mappingInput = device.StandardMeasurements ?? [];
            var mappings = mappingInput.OfType<StandardMeasurementMapping>().ToArray();
            var stringInput = device.Strings ?? [];
            var strings = stringInput.OfType<PvStringConfiguration>().ToArray();
            // A null entry in any of the four lists, or a register or command without a code,
            // produces one combined message for the device.
            if (registers.Length != registerInput.Count || commands.Length != commandInput.Count
                || mappings.Length != mappingInput.Count || strings.Length != stringInput.Count)
                errors.Add($"Il dispositivo '{device.DeviceId}' contiene elementi di configurazione non validi.");
            // A missing connection is reported, and the remaining checks for the device still run.
            if (device.Connection is null)
                errors.Add($"Il dispositivo '{device.DeviceId}' non contiene la configurazione di connessione.");

            AddDuplicates(registers.Select(register => register.Code), $"Misura duplicata sul dispositivo '{device.DeviceId}'", errors);
            AddDuplicates(mappings.Select(mapping => mapping.StandardCode), $"Valore standard duplicato sul dispositivo '{device.DeviceId}'", errors);
            AddDuplicates(strings.Select(pvString => pvString.StringId), $"ID stringa duplicato sul dispositivo '{device.DeviceId}'", errors);

            // Codes that an enabled standard mapping on this same device may point at.
            var deviceMeasurements = registers.Select(register => register.Code)
                .Concat(commands.Select(command => command.Code))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Unit for each code. When a register and a command share a code, the register's unit
            // is kept, because registers come first and the first item of each group is taken.
            var unitsByMeasurement = registers.Select(register => (register.Code, register.Unit))
                .Concat(commands.Select(command => (command.Code, command.Unit)))
                .GroupBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().Unit, StringComparer.OrdinalIgnoreCase);

            // PV strings are allowed only on devices whose type is "inverter" or
            // "string-combiner", ignoring case.
            if (strings.Length > 0
                && !string.Equals(device.DeviceType, "inverter", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(device.DeviceType, "string-combiner", StringComparison.OrdinalIgnoreCase))
                errors.Add($"Le stringhe del dispositivo '{device.DeviceId}' devono appartenere a un inverter o a un quadro di campo.");
            // A null nominal power passes the pattern. Only a supplied value of zero or less is
            // rejected.
            if (device.NominalAcPowerKw is <= 0)
                errors.Add($"La potenza AC nominale del dispositivo '{device.DeviceId}' deve essere maggiore di zero.");
            // The valid range is (0, 2]. For example, 1.05 passes, while 0 and 2.01 fail.
            if (device.PacCorrectionFactor <= 0 || device.PacCorrectionFactor > 2m)
                errors.Add($"Il fattore di correzione Pac del dispositivo '{device.DeviceId}' deve essere maggiore di zero e non superiore a 2.");
            // Filling in any one of these five fields turns on the full set of field-validation
            // checks below, so partly filled data is checked as a whole.
            var hasDriverFieldValidation = !string.IsNullOrWhiteSpace(device.DriverFieldValidationReference)
                || device.DriverFieldValidatedAtUtc.HasValue
                || !string.IsNullOrWhiteSpace(device.DriverFieldValidatedDefinitionVersion)
                || !string.IsNullOrWhiteSpace(device.DriverFieldValidatedDeviceModel)
                || !string.IsNullOrWhiteSpace(device.DriverFieldValidatedFirmwareVersion);
            if (hasDriverFieldValidation)
            {
                if (string.IsNullOrWhiteSpace(device.DeviceModel) || string.IsNullOrWhiteSpace(device.FirmwareVersion))
                    errors.Add($"La verifica sul campo del dispositivo '{device.DeviceId}' richiede modello e firmware esatti.");
                // The trimmed reference must have at least 8 characters, and the untrimmed
                // reference at most 500.
                if (string.IsNullOrWhiteSpace(device.DriverFieldValidationReference)
                    || device.DriverFieldValidationReference.Trim().Length < 8
                    || device.DriverFieldValidationReference.Length > 500)
                    errors.Add($"La verifica sul campo del dispositivo '{device.DeviceId}' deve indicare manuale, revisione e pagina (8-500 caratteri).");
                // A missing timestamp fails. Timestamps up to five minutes in the future pass: at
                // 12:00 UTC, a value of 12:04 passes and 12:06 fails.
                if (!device.DriverFieldValidatedAtUtc.HasValue
                    || device.DriverFieldValidatedAtUtc.Value > DateTimeOffset.UtcNow.AddMinutes(5))
                    errors.Add($"La data della verifica sul campo del dispositivo '{device.DeviceId}' non e valida.");
                // The validated definition version must equal the current one, ignoring case. A
                // blank current version fails even when both values are empty.
                if (string.IsNullOrWhiteSpace(device.DriverDefinitionVersion)
                    || !string.Equals(device.DriverFieldValidatedDefinitionVersion, device.DriverDefinitionVersion, StringComparison.OrdinalIgnoreCase))
                    errors.Add($"La verifica sul campo del dispositivo '{device.DeviceId}' non corrisponde alla versione corrente del driver.");
                // Model and firmware are trimmed and compared ignoring case, so " X1 " matches
                // "x1". Two nulls compare equal here, but the first check above already reports a
                // missing model or firmware.
                if (!string.Equals(device.DriverFieldValidatedDeviceModel?.Trim(), device.DeviceModel?.Trim(), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(device.DriverFieldValidatedFirmwareVersion?.Trim(), device.FirmwareVersion?.Trim(), StringComparison.OrdinalIgnoreCase))
                    errors.Add($"La verifica sul campo del dispositivo '{device.DeviceId}' non corrisponde a modello e firmware correnti.");
            }

            // A disabled mapping skips every check in this loop, because each check requires
            // Enabled.
            foreach (var mapping in mappings)
            {
                // The else-if means a mapping missing its code or measurement gets only this
                // message, not the availability check as well.
                if (mapping.Enabled && (string.IsNullOrWhiteSpace(mapping.StandardCode) || string.IsNullOrWhiteSpace(mapping.MeasurementCode)))
                {
                    errors.Add($"Ogni valore standard attivo del dispositivo '{device.DeviceId}' deve indicare codice e misura.");
                }
                else if (mapping.Enabled && !deviceMeasurements.Contains(mapping.MeasurementCode))
                    errors.Add($"Il valore standard '{mapping.StandardCode}' del dispositivo '{device.DeviceId}' usa una misura non disponibile.");
                // The registry lookup runs only for a non-blank standard code.
                if (mapping.Enabled && !string.IsNullOrWhiteSpace(mapping.StandardCode)
                    && !StandardMeasurementRegistry.Contains(mapping.StandardCode))
                    errors.Add($"Il valore standard '{mapping.StandardCode}' del dispositivo '{device.DeviceId}' non e riconosciuto dal catalogo semantico.");
                // Device-type compatibility is tested only for codes the registry knows, so an
                // unknown code gets just the previous message.
                if (mapping.Enabled && !string.IsNullOrWhiteSpace(mapping.StandardCode)
                    && StandardMeasurementRegistry.Contains(mapping.StandardCode)
                    && !StandardMeasurementRegistry.IsDeviceTypeCompatible(device.DeviceType, mapping.StandardCode))
                    errors.Add($"Il valore standard '{mapping.StandardCode}' del dispositivo '{device.DeviceId}' non e compatibile con il tipo dispositivo '{device.DeviceType}'.");
                // The device's "role" parameter, which may be null when absent, is passed to the
                // role check. The same lookup fills the message.
                if (mapping.Enabled && !string.IsNullOrWhiteSpace(mapping.StandardCode)
                    && !StandardMeasurementRegistry.IsRoleCompatible(device.DeviceType, device.Parameters?.GetValueOrDefault("role"), mapping.StandardCode))
                    errors.Add($"Il valore standard '{mapping.StandardCode}' del dispositivo '{device.DeviceId}' non e compatibile con la funzione '{device.Parameters?.GetValueOrDefault("role")}'.");
                var standardMeasurement = StandardMeasurementRegistry.Find(mapping.StandardCode);
                // The unit check runs only when the measurement code exists among this device's
                // registers or commands. A code that is not available was already reported above.
                if (mapping.Enabled && standardMeasurement is not null && !string.IsNullOrWhiteSpace(mapping.MeasurementCode)
                    && unitsByMeasurement.TryGetValue(mapping.MeasurementCode, out var sourceUnit)
                    && !MeasurementUnitConverter.AreCompatible(sourceUnit, standardMeasurement.PreferredUnit))
                    errors.Add($"Il valore standard '{mapping.StandardCode}' del dispositivo '{device.DeviceId}' usa l'unita '{sourceUnit}' non convertibile in '{standardMeasurement.PreferredUnit}'.");
            }

            foreach (var pvString in strings)
            {
                if (string.IsNullOrWhiteSpace(pvString.StringId) || string.IsNullOrWhiteSpace(pvString.DisplayName))
                    errors.Add($"Ogni stringa del dispositivo '{device.DeviceId}' deve avere ID e nome.");
                if (string.IsNullOrWhiteSpace(pvString.Mppt))
                    errors.Add($"La stringa '{pvString.StringId}' del dispositivo '{device.DeviceId}' deve indicare l'MPPT o ingresso fisico.");
                // A null module count, string power or module power passes. Only supplied values
                // of zero or less fail.
                if (pvString.ModuleCount is <= 0)
                    errors.Add($"La stringa '{pvString.StringId}' deve avere un numero moduli maggiore di zero.");
                if (pvString.NominalPowerKwp is <= 0)
                    errors.Add($"La stringa '{pvString.StringId}' deve avere una potenza nominale maggiore di zero.");
                if (pvString.ModulePowerWp is <= 0)
                    errors.Add($"La stringa '{pvString.StringId}' deve avere una potenza modulo maggiore di zero.");
                // The valid range is [0, 100). Zero means no expected loss, and exactly 100 is
                // rejected.
                if (pvString.ExpectedShadingLossPercent < 0 || pvString.ExpectedShadingLossPercent >= 100)
                    errors.Add($"La perdita attesa per ombreggiamento della stringa '{pvString.StringId}' deve essere compresa tra 0 e meno di 100 percento.");
                if (pvString.ExpectedShadingLossPercent > 0 && string.IsNullOrWhiteSpace(pvString.ShadingNotes))
                    errors.Add($"La stringa '{pvString.StringId}' deve documentare la causa dell'ombreggiamento atteso.");
                var shadingRules = (pvString.ShadingRules ?? [])
                    .OfType<PvShadingRule>()
                    .ToArray();
                // Compares with the raw count, where a null list counts as zero, so only null
                // rules make the counts differ.
                if (shadingRules.Length != (pvString.ShadingRules?.Count ?? 0))
                    errors.Add($"La stringa '{pvString.StringId}' contiene fasce di ombreggiamento non valide.");
                // Rule IDs must be unique within one string. The same ID on two different strings
                // is allowed.
                AddDuplicates(
                    shadingRules.Select(rule => rule.RuleId),
                    $"ID fascia ombreggiamento duplicato sulla stringa '{pvString.StringId}'",
                    errors);
                foreach (var rule in shadingRules)
                {
                    if (string.IsNullOrWhiteSpace(rule.RuleId))
                        errors.Add($"Ogni fascia di ombreggiamento della stringa '{pvString.StringId}' deve avere un ID.");
                    // Each month must be between 1 and 12. A null or empty month list also fails.
                    if (rule.Months is null || rule.Months.Count == 0
                        || rule.Months.Any(month => month is < 1 or > 12))
                        errors.Add($"La fascia '{rule.RuleId}' della stringa '{pvString.StringId}' deve indicare mesi validi.");
                    // Start and end times must both parse with the exact 24-hour pattern HH:mm.
                    // Their order is not compared here.
                    if (!TimeOnly.TryParseExact(rule.StartTime, "HH:mm", out _)
                        || !TimeOnly.TryParseExact(rule.EndTime, "HH:mm", out _))
                        errors.Add($"La fascia '{rule.RuleId}' della stringa '{pvString.StringId}' deve usare orari HH:mm validi.");
                    // The loss must lie strictly between 0 and 100. For example, both 0 and 100
                    // fail.
                    if (rule.LossPercent is <= 0 or >= 100)
                        errors.Add($"La perdita della fascia '{rule.RuleId}' della stringa '{pvString.StringId}' deve essere maggiore di 0 e minore di 100 percento.");
                }

                // Scheduled shading rules require notes, just as a positive expected loss does
                // above. A string can get both messages.
                if (shadingRules.Length > 0 && string.IsNullOrWhiteSpace(pvString.ShadingNotes))
                    errors.Add($"La stringa '{pvString.StringId}' deve documentare la causa dell'ombreggiamento programmato.");

                // With optimizers, recovery must be in (0, 100]: 100 passes and 0 fails. Without
                // optimizers, recovery must be exactly zero.
                if (pvString.HasOptimizers && pvString.OptimizerRecoveryPercent is <= 0 or > 100)
                    errors.Add($"La mitigazione degli ottimizzatori della stringa '{pvString.StringId}' deve essere maggiore di 0 e non superiore a 100 percento.");
                if (!pvString.HasOptimizers && pvString.OptimizerRecoveryPercent != 0)
                    errors.Add($"La stringa '{pvString.StringId}' non puo dichiarare mitigazione senza ottimizzatori.");

                // A string with no measurement device of its own reads from its parent device. A
                // given ID is trimmed before the lookup.
                var measurementDeviceId = string.IsNullOrWhiteSpace(pvString.MeasurementDeviceId)
                    ? device.DeviceId
                    : pvString.MeasurementDeviceId.Trim();
                // The lookup ignores case. An unknown device skips the remaining source checks for
                // this string, because they need that device.
                if (!devicesById.TryGetValue(measurementDeviceId, out var measurementDevice))
                {
                    errors.Add($"La stringa '{pvString.StringId}' usa il dispositivo di misura non disponibile '{measurementDeviceId}'.");
                    continue;
                }
                if (!string.Equals(measurementDevice.DeviceType, "inverter", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(measurementDevice.DeviceType, "string-combiner", StringComparison.OrdinalIgnoreCase))
                    errors.Add($"La stringa '{pvString.StringId}' deve usare come sorgente un inverter o un quadro di stringa.");

                // deviceCodes was built from devicesById with the same keys, so the found device's
                // ID is present here.
                var measurementCodes = deviceCodes[measurementDevice.DeviceId];
                // Blank codes are skipped. Each given current, voltage or power code must exist on
                // the measurement device, ignoring case.
                foreach (var code in new[] { pvString.CurrentMeasurementCode, pvString.VoltageMeasurementCode, pvString.PowerMeasurementCode }.Where(code => !string.IsNullOrWhiteSpace(code)))
                {
                    if (!measurementCodes.Contains(code))
                        errors.Add($"La stringa '{pvString.StringId}' usa la misura non disponibile '{code}' sul dispositivo '{measurementDevice.DisplayName}'.");
                }
            }

            foreach (var register in registers)
            {
                // The check runs only when both bounds are set. Equal bounds pass; only a minimum
                // above the maximum fails.
                if (register.MinimumValue.HasValue && register.MaximumValue.HasValue && register.MinimumValue.Value > register.MaximumValue.Value)
                    errors.Add($"La misura '{device.DeviceId}/{register.Code}' ha un minimo maggiore del massimo.");
            }
        }

        var calculationInput = configuration.CalculatedMeasurements ?? [];
        var calculations = calculationInput.OfType<CalculatedMeasurementDefinition>().ToArray();
        // Null formula entries are dropped and reported once.
        if (calculations.Length != calculationInput.Count) errors.Add("La configurazione contiene una o piu formule non valide.");
        AddDuplicates(calculations.Select(calculation => calculation.Code), "Codice formula duplicato", errors);
        foreach (var calculation in calculations)
        {
            if (string.IsNullOrWhiteSpace(calculation.Code)) errors.Add("Ogni formula deve avere un codice.");
            if (string.IsNullOrWhiteSpace(calculation.OutputDeviceId)) errors.Add($"La formula '{calculation.Code}' deve indicare il dispositivo di uscita.");
            // The operation is trimmed before the lookup, but the message shows the raw value.
            if (string.IsNullOrWhiteSpace(calculation.Operation) || !SupportedOperations.Contains(calculation.Operation.Trim()))
                errors.Add($"La formula '{calculation.Code}' usa l'operazione non supportata '{calculation.Operation}'.");
            // A null severity is treated as "warning", so only a non-null value outside the set
            // fails.
            if (!SupportedAlarmSeverities.Contains(calculation.AlarmSeverity ?? "warning"))
                errors.Add($"L'allarme '{calculation.Code}' usa il livello non supportato '{calculation.AlarmSeverity}'.");
            var termInput = calculation.Terms ?? [];
            var terms = termInput.OfType<MeasurementFormulaTerm>().ToArray();
            // Null terms produce one message. A formula whose terms are all null also gets the
            // empty-sources message below.
            if (terms.Length != termInput.Count) errors.Add($"La formula '{calculation.Code}' contiene sorgenti non valide.");
            if (terms.Length == 0) errors.Add($"La formula '{calculation.Code}' non contiene sorgenti.");
            // For "availability-percent", the pattern "is not > 0" rejects both a null and a zero
            // expected source count.
            if (string.Equals(calculation.Operation?.Trim(), "availability-percent", StringComparison.OrdinalIgnoreCase)
                && calculation.ExpectedSourceCount is not > 0)
                errors.Add($"La formula '{calculation.Code}' deve indicare un numero atteso di sorgenti maggiore di zero.");
            // As with registers, equal bounds pass, and the check is skipped unless both bounds
            // are set.
            if (calculation.MinimumValue.HasValue && calculation.MaximumValue.HasValue && calculation.MinimumValue.Value > calculation.MaximumValue.Value)
                errors.Add($"La formula '{calculation.Code}' ha un minimo maggiore del massimo.");
            foreach (var term in terms)
            {
                var codes = term.MeasurementCodes ?? [];
                // A term fails when its code list is null, empty or only blanks. For example, ["",
                // " "] fails while ["", "p1"] passes.
                if (codes.Count == 0 || codes.All(string.IsNullOrWhiteSpace))
                    errors.Add($"La formula '{calculation.Code}' contiene una sorgente senza codici misura.");
                // A null or blank aggregation fails, as does any value outside
                // SupportedAggregations after trimming.
                if (string.IsNullOrWhiteSpace(term.Aggregation) || !SupportedAggregations.Contains(term.Aggregation.Trim()))
                    errors.Add($"La formula '{calculation.Code}' usa l'aggregazione non supportata '{term.Aggregation}'.");
            }
        }

        return errors;
    }

    /// <summary>
    /// A missing or blank "timezone" entry is accepted. Otherwise the trimmed ID must be found in
    /// the host's time zone data, which depends on the platform.
    /// </summary>
    private static void ValidatePlantTimeZone(IReadOnlyDictionary<string, string>? metadata, ICollection<string> errors)
    {
        var timeZone = metadata?.GetValueOrDefault("timezone");
        if (string.IsNullOrWhiteSpace(timeZone)) return;
        try
        {
            // Only the exception matters, so the returned zone is discarded.
            TimeZoneInfo.FindSystemTimeZoneById(timeZone.Trim());
        }
        catch (TimeZoneNotFoundException)
        {
            errors.Add($"Il fuso orario dell'impianto '{timeZone}' non e riconosciuto.");
        }
        catch (InvalidTimeZoneException)
        {
            errors.Add($"Il fuso orario dell'impianto '{timeZone}' non e valido.");
        }
    }

    /// <summary>
    /// Reports each value that appears more than once, ignoring case and blanks, with one message
    /// per value however many copies exist. The printed key is the first spelling seen: ["a", "A",
    /// "b"] gives "label: 'a'.".
    /// </summary>
    private static void AddDuplicates(IEnumerable<string> values, string label, ICollection<string> errors)
    {
        foreach (var duplicate in values.Where(value => !string.IsNullOrWhiteSpace(value))
            .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key))
            errors.Add($"{label}: '{duplicate}'.");
    }
}
