/*
 * Judges whether a device driver definition fits a declared device model, firmware version and
 * transport, and returns a three-level verdict with readable reasons. Missing catalog, capability
 * or validation data is filled in first, from defaults, from the driver's registers and commands,
 * or by running the definition validator. Each later check appends a reason and raises either the
 * incompatible or the warning flag.
 */
using System.Text.RegularExpressions;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.ConfigApi.Services;

public static class DriverCompatibilityEvaluator
{
    public static DriverCompatibilityResult Evaluate(
        DeviceDriverDefinition driver,
        string deviceModel,
        string firmwareVersion,
        string transport)
    {
        // A driver without catalog metadata is treated as a legacy alpha entry that needs field
        // validation, so the release-stage and verification checks below always add warnings for
        // it.
        var catalog = driver.Catalog ?? new DriverCatalogMetadata(
            "legacy",
            "alpha",
            "field-validation-required",
            driver.Parameters.GetValueOrDefault("sourceType", "unknown"));
        var capabilities = driver.Capabilities ?? BuildFallbackCapabilities(driver);
        // A stored validation result is reused when present; otherwise the definition is validated
        // now, so the result always carries a validation report.
        var validation = driver.Validation ?? DriverDefinitionValidator.Validate(driver);
        var reasons = new List<string>();
        var incompatible = false;
        var warning = false;

        if (string.Equals(validation.Status, "blocked", StringComparison.OrdinalIgnoreCase))
        {
            incompatible = true;
            reasons.Add($"Definizione driver bloccata dalla validazione automatica: {validation.ErrorCount} errori.");
            // Only the first three error-severity issues are copied, which keeps the reason list
            // short while the summary line still gives the full error count.
            reasons.AddRange(validation.Issues
                .Where(issue => string.Equals(issue.Severity, "error", StringComparison.OrdinalIgnoreCase))
                .Take(3)
                .Select(issue => issue.Message));
        }
        else if (string.Equals(validation.Status, "warning", StringComparison.OrdinalIgnoreCase))
        {
            warning = true;
            reasons.Add($"Validazione automatica completata con {validation.WarningCount} avvisi non bloccanti.");
        }

        // An empty transport skips this check; otherwise a case-insensitive mismatch makes the
        // result incompatible, so tcp against TCP passes but rtu against tcp fails.
        if (!string.IsNullOrWhiteSpace(transport)
            && !string.Equals(transport, driver.Transport, StringComparison.OrdinalIgnoreCase))
        {
            incompatible = true;
            reasons.Add($"Trasporto non compatibile: il driver richiede {driver.Transport}, non {transport}.");
        }

        if (string.IsNullOrWhiteSpace(deviceModel))
        {
            warning = true;
            reasons.Add("Indicare il modello reale del dispositivo per rendere tracciabile la compatibilita.");
        }

        // Firmware is checked only when the catalog declares a pattern; a missing version is only
        // a warning, while a version outside the pattern is incompatible.
        if (!string.IsNullOrWhiteSpace(catalog.FirmwarePattern))
        {
            if (string.IsNullOrWhiteSpace(firmwareVersion))
            {
                warning = true;
                reasons.Add("Firmware non indicato: questo driver e verificato per la famiglia " + catalog.FirmwarePattern + ".");
            }
            else if (!MatchesFirmware(firmwareVersion, catalog.FirmwarePattern))
            {
                incompatible = true;
                reasons.Add($"Firmware {firmwareVersion} fuori dalla famiglia supportata {catalog.FirmwarePattern}.");
            }
        }

        if (!string.Equals(catalog.ValidationStatus, "verified", StringComparison.OrdinalIgnoreCase))
        {
            warning = true;
            reasons.Add("Mappa registri non ancora verificata per uso produttivo: eseguire un test lettura completo.");
        }

        if (!string.Equals(catalog.ReleaseStage, "stable", StringComparison.OrdinalIgnoreCase))
        {
            warning = true;
            reasons.Add("Driver in stato " + catalog.ReleaseStage + ": richiede validazione sul dispositivo reale.");
        }

        // Every measurement code required for the device type must appear among the capabilities,
        // compared case-insensitively; absent codes produce a warning, not incompatibility.
        var missingStandardValues = StandardMeasurementRegistry.RequiredForDeviceType(driver.DeviceType)
            .Where(required => !capabilities.StandardMeasurements.Contains(required, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        if (missingStandardValues.Length > 0)
        {
            warning = true;
            reasons.Add("Valori standard non esposti dal driver: " + string.Join(", ", missingStandardValues) + ".");
        }

        if (reasons.Count == 0)
        {
            reasons.Add("Driver stabile e compatibile con i dati dichiarati.");
        }

        // Incompatible outranks warning, so one blocking reason yields incompatible even when
        // warnings are also listed.
        return new DriverCompatibilityResult(
            driver.DriverId,
            incompatible ? "incompatible"
                : warning ? "warning" : "compatible",
            reasons,
            catalog,
            capabilities,
            validation);
    }

    /// <summary>
    /// The "xx" placeholder stands for a single firmware-version component, whereas "*" and "?"
    /// remain general wildcards for any amount or any character. Keeping these rules distinct
    /// prevents a firmware family from accepting an unrelated version number.
    /// </summary>
    internal static bool MatchesFirmware(string firmwareVersion, string firmwarePattern)
    {
        // Escaping first turns * and ? into \* and \? before they are swapped for regex wildcards;
        // for example, pattern 2.xx becomes 2\.[^.]+, so 2.15 matches but 2.1.5 does not.
        var normalizedPattern = Regex.Escape(firmwarePattern.Trim())
            .Replace("xx", "[^.]+", StringComparison.OrdinalIgnoreCase)
            .Replace(@"\*", ".*", StringComparison.Ordinal)
            .Replace(@"\?", ".", StringComparison.Ordinal);
        // The anchors force a whole-string match, and the 100 ms timeout makes a pathological
        // pattern throw a match-timeout exception instead of hanging.
        return Regex.IsMatch(
            firmwareVersion.Trim(),
            "^" + normalizedPattern + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));
    }

    /// <summary>
    /// Builds capabilities from the definition itself: distinct non-blank standard codes from
    /// registers and commands, distinct register categories, and the register and command counts,
    /// with the last two fields left at zero.
    /// </summary>
    private static DriverCapabilitySummary BuildFallbackCapabilities(DeviceDriverDefinition driver)
    {
        var standardCodes = driver.Registers.Select(register => register.StandardCode)
            .Concat(driver.Commands.Select(command => command.StandardCode))
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var categories = driver.Registers
            .Select(register => register.Category)
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new(
            standardCodes,
            categories,
            driver.Registers.Count,
            driver.Commands.Count,
            0,
            0);
    }
}
