/*
 * Turns one cycle of raw device readings plus the agent configuration into the readings to upload
 * and a list of quality issues. Process runs fixed stages in order: check raw readings against
 * register limits, filter them for upload, map raw codes onto standard codes, derive PV inverter
 * performance metrics, then evaluate configured formulas. Two per-device views pass through the
 * stages: an upload dictionary of measurement lists and a standardized telemetry dictionary, and
 * later stages upsert into both. The only state kept between calls is a lock-guarded dictionary of
 * per-MPPT deviation streaks, so a deviation issue needs several consecutive cycles on the same
 * instance.
 */
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.Shared.Services;

/// <summary>
/// Streaks accumulate only while the same instance handles successive cycles; a new instance starts
/// every MPPT at zero.
/// </summary>
public sealed class TelemetryProcessor
{
    /// <summary>
    /// Serializes every read and write of _pvDeviationStreaks, the one piece of state that outlives
    /// a single Process call.
    /// </summary>
    private readonly object _pvPerformanceLock = new();
    /// <summary>
    /// Keys have the form "AgentId|PlantId|DeviceId|mpptPrefix" and values count consecutive cycles
    /// at or below the warning threshold. Keys compare case-insensitively and the code only ever
    /// sets values, including back to zero, and never removes an entry.
    /// </summary>
    private readonly Dictionary<string, int> _pvDeviationStreaks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An MPPT must deviate in this many consecutive evaluated cycles before its deviation is
    /// reported with a severity.
    /// </summary>
    private const int RequiredDeviationCycles = 3;
    /// <summary>
    /// When the median shading-adjusted specific power of an exposure group is below this many
    /// W/kWp, the group is not evaluated and its streaks are reset.
    /// </summary>
    private static readonly decimal MinimumComparisonSpecificPower = 100m;
    /// <summary>
    /// A deviation strictly above -15% resets the streak; -15% or lower counts as a deviating
    /// cycle.
    /// </summary>
    private static readonly decimal PerformanceWarningDeviationPercent = -15m;
    /// <summary>
    /// Once the streak reaches the required count, a deviation of -30% or lower gives "error" and
    /// anything between -30% and -15% gives "warning".
    /// </summary>
    private static readonly decimal PerformanceErrorDeviationPercent = -30m;

    /// <summary>
    /// Severity is null when no issue is due; DeviationCycles is the streak count after this cycle.
    /// </summary>
    private sealed record PerformanceEvaluation(string? Severity, int DeviationCycles);

    /// <summary>
    /// Duplicate device ids in rawDevices, or duplicate measurement or register codes inside one
    /// device, make the ToDictionary calls in the stages throw. Formulas run last and read the
    /// standardized view, so they can use standard codes and PV metrics but not other formula
    /// outputs.
    /// </summary>
    public TelemetryProcessingResult Process(
        AgentConfigurationResponse configuration,
        IReadOnlyList<DeviceTelemetry> rawDevices,
        DateTimeOffset processedAtUtc)
    {
        var issues = new List<TelemetryQualityIssue>();
        // Both tuple parts are upper-cased by the producer and the consumer, which makes this
        // default-comparer set behave case-insensitively.
        var outOfRangeMeasurements = new HashSet<(string DeviceId, string MeasurementCode)>();
        var rawByDevice = rawDevices.ToDictionary(
            device => device.DeviceId,
            StringComparer.OrdinalIgnoreCase);

        // Has to run before filtering, because FilterMeasurementsForUpload reads the out-of-range
        // set this fills.
        ValidateRawMeasurements(
            configuration,
            rawByDevice,
            issues,
            outOfRangeMeasurements);

        // This dictionary is the upload result under construction; the standard, PV and formula
        // stages all add to it in place.
        var uploadable = FilterMeasurementsForUpload(
            configuration,
            rawByDevice,
            outOfRangeMeasurements);

        // Adds mapped standard readings to the uploadable lists and returns the standardized
        // per-device view that the PV and formula stages read.
        var standardizedByDevice = AddStandardMeasurements(
            configuration,
            rawByDevice,
            uploadable,
            issues);

        // Writes the PV metrics back into standardizedByDevice, so formulas evaluated below can
        // select them.
        AddPvPerformanceMeasurements(
            configuration,
            standardizedByDevice,
            uploadable,
            processedAtUtc,
            issues);

        // A null list counts as empty. Each formula reads only standardizedByDevice, which is not
        // updated with calculated values, so no formula can read another formula's result.
        foreach (var calculation in configuration.CalculatedMeasurements ?? [])
        {
            if (!calculation.Enabled)
            {
                continue;
            }

            var calculated = CalculateFormula(
                calculation,
                configuration,
                standardizedByDevice,
                processedAtUtc,
                issues);

            // A formula with SendToServer off is still evaluated, so its missing-source and
            // out-of-range issues are reported, but its value is not uploaded.
            if (calculated is null || !calculation.SendToServer)
            {
                continue;
            }

            // The output device need not have produced any reading this cycle; a list is created
            // for it on demand.
            if (!uploadable.TryGetValue(calculation.OutputDeviceId, out var output))
            {
                output = [];
                uploadable[calculation.OutputDeviceId] = output;
            }

            output.Add(calculated);
        }

        // Device entries whose list is empty are left out of the result.
        var deviceTelemetry = uploadable
            .Where(pair => pair.Value.Count > 0)
            .Select(pair => new DeviceTelemetry(pair.Key, pair.Value))
            .ToArray();

        return new TelemetryProcessingResult(deviceTelemetry, issues);
    }

    /// <summary>
    /// For each configured inverter with a reading this cycle, publishes AC utilization, specific
    /// power per kWp of the configured strings, and per-MPPT specific power, then compares MPPTs
    /// that share an exposure against their group median and tracks deviation streaks. Every metric
    /// is upserted into both the device's standardized list and its upload list.
    /// </summary>
    private void AddPvPerformanceMeasurements(
        AgentConfigurationResponse configuration,
        IDictionary<string, DeviceTelemetry> standardizedByDevice,
        IDictionary<string, List<MeasurementValue>> output,
        DateTimeOffset processedAtUtc,
        ICollection<TelemetryQualityIssue> issues)
    {
        // Shading rules are matched against the plant's local wall-clock time, not UTC.
        var plantLocalTime = ResolvePlantLocalTime(configuration.Metadata, processedAtUtc);

        foreach (var device in configuration.Devices
            .Where(device =>
                string.Equals(device.DeviceType, "inverter", StringComparison.OrdinalIgnoreCase)))
        {
            // An inverter with no reading this cycle is skipped without resetting its streaks, so
            // an existing streak resumes on the next cycle that has data.
            if (!standardizedByDevice.TryGetValue(device.DeviceId, out var telemetry))
            {
                continue;
            }

            // Working copy that receives every upsert below and is written back to
            // standardizedByDevice at the end of this device's iteration.
            var measurements = telemetry.Measurements.ToList();
            // The first code that is present and converts to watts wins, so pv_ac_power takes
            // precedence over grid_power, and grid_power over ac_power.
            var powerWatts = PowerWatts(
                measurements,
                "pv_ac_power",
                "grid_power",
                "ac_power");

            // The property pattern is false for null, so utilization is skipped when no nominal AC
            // power is configured.
            if (powerWatts.HasValue &&
                device.NominalAcPowerKw is > 0m)
            {
                // Example: 10 kW nominal with a correction factor of 0.95 gives 9500 W, so a 4750
                // W reading yields 50.000%. A correction factor of zero or less yields no
                // utilization metric.
                var correctedNominalWatts = device.NominalAcPowerKw.Value *
                    1000m * device.PacCorrectionFactor;
                if (correctedNominalWatts > 0m)
                {
                    UpsertPerformanceMeasurement(
                        device.DeviceId,
                        measurements,
                        output,
                        new MeasurementValue(
                            "pv_capacity_utilization_percent",
                            decimal.Round(
                                powerWatts.Value / correctedNominalWatts * 100m,
                                3),
                            "%",
                            processedAtUtc,
                            Description: "Potenza AC rispetto alla potenza " +
                                "nominale corretta",
                            Quality: "good"));
                }
            }

            // Only enabled strings with a positive peak power count; they feed both the inverter
            // total and the MPPT grouping below.
            var configured = (device.Strings ?? [])
                .Where(item => item.Enabled && item.NominalPowerKwp is > 0m)
                .ToArray();
            var totalKwp = configured.Sum(item => item.NominalPowerKwp!.Value);
            // Example: 6000 W over 8 kWp of configured strings gives 750.000 W/kWp.
            if (powerWatts.HasValue && totalKwp > 0m)
            {
                UpsertPerformanceMeasurement(
                    device.DeviceId,
                    measurements,
                    output,
                    new MeasurementValue(
                        "pv_specific_power",
                        decimal.Round(powerWatts.Value / totalKwp, 3),
                        "W/kWp",
                        processedAtUtc,
                        Description: "Potenza specifica AC rispetto al " +
                            "campo FV configurato",
                        Quality: "good"));
            }

            // Strings are grouped by trimmed MPPT name ignoring case, so "MPPT1" and "mppt1 " form
            // one group.
            var mpptGroups = configured
                .GroupBy(
                    item => item.Mppt.Trim(),
                    StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    var prefix = MpptMetricPrefix(group.Key);
                    var nominal = group.Sum(item => item.NominalPowerKwp!.Value);
                    // Comparison power is nominal power reduced by the shading loss that is active
                    // at the plant's local time.
                    var comparison = group.Sum(
                        item => ComparisonPowerKwp(item, plantLocalTime));
                    // Example: 5 kWp nominal reduced to 4 kWp comparison gives 20% loss.
                    var lossPercent = nominal > 0m
                        ? (nominal - comparison) / nominal * 100m
                        : 0m;
                    var watts = PowerWatts(measurements, $"{prefix}_power");
                    var exposure = ResolveMpptExposure(group, prefix);
                    // The group is dropped when it has no usable "<prefix>_power" reading.
                    // Example: 3000 W on 5 kWp nominal and 4 kWp comparison gives 600 W/kWp raw
                    // and 750 W/kWp shading-adjusted.
                    return watts.HasValue && nominal > 0m && comparison > 0m
                        ? new MpptPerformance(
                            group.Key,
                            prefix,
                            watts.Value,
                            nominal,
                            comparison,
                            watts.Value / nominal,
                            watts.Value / comparison,
                            lossPercent,
                            exposure)
                        : null;
                })
                .Where(item => item is not null)
                .Select(item => item!)
                .ToArray();

            // Raw specific power is published for each MPPT with a power reading, whether or not
            // it can be compared with others.
            foreach (var performance in mpptGroups)
            {
                UpsertPerformanceMeasurement(
                    device.DeviceId,
                    measurements,
                    output,
                    new MeasurementValue(
                        $"{performance.Prefix}_specific_power",
                        decimal.Round(performance.RawSpecificPower, 3),
                        "W/kWp",
                        processedAtUtc,
                        Description:
                            $"{performance.DisplayName}: {performance.PowerWatts:0.#} W su {performance.NominalPowerKwp:0.###} kWp, " +
                            $"esposizione {ExposureLabel(performance.Exposure)}",
                        Quality: "good"));

                // The shading-adjusted metrics are published only while a shading loss is active
                // for that MPPT.
                if (performance.ExpectedShadingLossPercent > 0m)
                {
                    UpsertPerformanceMeasurement(
                        device.DeviceId,
                        measurements,
                        output,
                        new MeasurementValue(
                            $"{performance.Prefix}_shading_adjusted_specific_power",
                            decimal.Round(performance.SpecificPower, 3),
                            "W/kWp",
                            processedAtUtc,
                            Description:
                                $"{performance.DisplayName}: resa normalizzata su {performance.ComparisonPowerKwp:0.###} kWp " +
                                $"considerando una perdita attesa da ombreggiamento del {performance.ExpectedShadingLossPercent:0.##}%",
                            Quality: "good"));

                    UpsertPerformanceMeasurement(
                        device.DeviceId,
                        measurements,
                        output,
                        new MeasurementValue(
                            $"{performance.Prefix}_expected_shading_loss_percent",
                            decimal.Round(performance.ExpectedShadingLossPercent, 3),
                            "%",
                            processedAtUtc,
                            Description: "Perdita progettuale attesa usata solo per normalizzare il confronto prestazionale",
                            Quality: "good"));
                }
            }

            // Mixed-exposure MPPTs get "MISTA:" plus their own prefix, so each sits in a group of
            // its own and is never compared.
            var exposureGroups = mpptGroups
                .GroupBy(
                    item => item.Exposure,
                    StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // A comparison needs at least two MPPTs with the same exposure.
            var comparableGroups = exposureGroups
                .Where(group => group.Count() >= 2)
                .ToArray();

            // With nothing comparable, every streak of this device is reset so a gap in
            // comparability does not let an old streak continue; the working list is still written
            // back.
            if (comparableGroups.Length == 0)
            {
                ResetDeviceStreaks(configuration, device.DeviceId);
                standardizedByDevice[device.DeviceId] = telemetry with
                {
                    Measurements = measurements
                };
                continue;
            }

            // A device-level reference is published only when exactly one exposure group is
            // comparable; with several there is no single reference.
            if (comparableGroups.Length == 1)
            {
                var group = comparableGroups[0];
                var median = Median(
                    [.. group.Select(item => item.SpecificPower)]);
                UpsertPerformanceMeasurement(
                    device.DeviceId,
                    measurements,
                    output,
                    new MeasurementValue(
                        "pv_mppt_reference_specific_power",
                        decimal.Round(median, 3),
                        "W/kWp",
                        processedAtUtc,
                        Description: "Mediana MPPT con esposizione " +
                            ExposureLabel(group.Key),
                        Quality: "good"));
            }

            // All groups are visited, including single-member ones, so their streaks can be reset.
            foreach (var group in exposureGroups)
            {
                var items = group.ToArray();
                // A lone MPPT in its exposure has no peer to compare with, so its streak is
                // cleared rather than frozen.
                if (items.Length < 2)
                {
                    foreach (var item in items)
                    {
                        ResetMpptStreak(configuration, device.DeviceId, item.Prefix);
                    }
                    continue;
                }

                // The median uses shading-adjusted specific power, so expected shading does not
                // count as underperformance.
                var medianSpecific = Median(
                    [.. items.Select(item => item.SpecificPower)]);
                foreach (var item in items)
                {
                    UpsertPerformanceMeasurement(
                        device.DeviceId,
                        measurements,
                        output,
                        new MeasurementValue(
                            $"{item.Prefix}_reference_specific_power",
                            decimal.Round(medianSpecific, 3),
                            "W/kWp",
                            processedAtUtc,
                            Description: "Mediana MPPT con esposizione " +
                                ExposureLabel(item.Exposure),
                            Quality: "good"));
                }
                // The per-MPPT reference values are still published above, but a low median is not
                // evaluated and streaks restart from zero.
                if (medianSpecific < MinimumComparisonSpecificPower)
                {
                    foreach (var item in items)
                    {
                        ResetMpptStreak(configuration, device.DeviceId, item.Prefix);
                    }
                    continue;
                }

                foreach (var item in items)
                {
                    // Example: 600 W/kWp against a median of 800 gives -25%, a warning after three
                    // cycles; 500 against 800 gives -37.5%, an error.
                    var deviation = (item.SpecificPower - medianSpecific) /
                        medianSpecific * 100m;
                    // Has to match the key built by ResetDeviceStreaks and ResetMpptStreak, or
                    // resets would miss this entry.
                    var streakKey =
                        $"{configuration.AgentId}|{configuration.PlantId}|{device.DeviceId}|{item.Prefix}";
                    // This call changes the shared streak, so it must run once per MPPT per cycle;
                    // a second call would count the same cycle twice.
                    var evaluation = EvaluatePerformance(streakKey, deviation);
                    var severity = evaluation.Severity;
                    var qualityMetricCode = item.Prefix + "_performance_deviation_percent";
                    // The measurement's quality carries the severity, and stays "good" while the
                    // streak is still below the required count.
                    var qualityMeasurement = new MeasurementValue(
                        qualityMetricCode,
                        decimal.Round(deviation, 3),
                        "%",
                        processedAtUtc,
                        Description: $"{item.DisplayName}: scostamento dalla mediana " +
                            $"con esposizione {ExposureLabel(item.Exposure)}" +
                            (item.ExpectedShadingLossPercent > 0m
                                ? $", normalizzato per {item.ExpectedShadingLossPercent:0.##}% di ombreggiamento atteso"
                                : ""),
                        Quality: severity ?? "good");

                    UpsertPerformanceMeasurement(
                        device.DeviceId,
                        measurements,
                        output,
                        qualityMeasurement);
                    // The cycle count is published every evaluated cycle, including zero after a
                    // reset.
                    UpsertPerformanceMeasurement(
                        device.DeviceId,
                        measurements,
                        output,
                        new MeasurementValue(
                            item.Prefix + "_performance_deviation_cycles",
                            evaluation.DeviationCycles,
                            "cicli",
                            processedAtUtc,
                            Description:
                                $"Cicli consecutivi oltre la soglia del " +
                                $"{Math.Abs(PerformanceWarningDeviationPercent):0}%",
                            Quality: severity ?? "good"));

                    // An issue is raised only once the streak has reached the required count, and
                    // again on every following cycle that still deviates.
                    if (severity is not null)
                    {
                        issues.Add(new TelemetryQualityIssue(
                            severity,
                            "mppt_performance_deviation",
                            $"{item.DisplayName} rende {Math.Abs(deviation):0.#}% meno della mediana " +
                            $"degli ingressi con esposizione {ExposureLabel(item.Exposure)} " +
                            $"({item.SpecificPower:0.#} W/kWp contro {medianSpecific:0.#} W/kWp) " +
                            (item.ExpectedShadingLossPercent > 0m
                                ? $"dopo la normalizzazione per {item.ExpectedShadingLossPercent:0.##}% di ombreggiamento atteso "
                                : "") +
                            $"da almeno {RequiredDeviationCycles} cicli consecutivi.",
                            device.DeviceId,
                            qualityMetricCode));
                    }
                }
            }

            // Publishes the updated measurements so formulas evaluated afterwards can select these
            // PV metrics.
            standardizedByDevice[device.DeviceId] = telemetry with
            {
                Measurements = measurements
            };
        }
    }

    /// <summary>
    /// Example trace at -20% each cycle: the streak goes 1, 2, 3 and only the third call returns
    /// "warning". A single cycle at -10% sets it back to 0. Exactly -15% counts as deviating, and
    /// exactly -30% counts as error.
    /// </summary>
    private PerformanceEvaluation EvaluatePerformance(string streakKey, decimal deviation)
    {
        lock (_pvPerformanceLock)
        {
            if (deviation > PerformanceWarningDeviationPercent)
            {
                _pvDeviationStreaks[streakKey] = 0;
                return new PerformanceEvaluation(null, 0);
            }

            var streak = _pvDeviationStreaks.GetValueOrDefault(streakKey) + 1;
            _pvDeviationStreaks[streakKey] = streak;
            if (streak < RequiredDeviationCycles)
            {
                return new PerformanceEvaluation(null, streak);
            }

            return new PerformanceEvaluation(
                deviation <= PerformanceErrorDeviationPercent ? "error" : "warning",
                streak);
        }
    }

    /// <summary>
    /// The prefix ends in "|", so resetting device "inv1" does not touch keys of "inv10". Only keys
    /// that already exist are set to zero.
    /// </summary>
    private void ResetDeviceStreaks(AgentConfigurationResponse configuration, string deviceId)
    {
        var prefix = $"{configuration.AgentId}|{configuration.PlantId}|{deviceId}|";
        lock (_pvPerformanceLock)
        {
            // Keys are copied to an array first so the dictionary is not written while its key
            // collection is being enumerated.
            foreach (var key in _pvDeviationStreaks.Keys
                .Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToArray())
            {
                _pvDeviationStreaks[key] = 0;
            }
        }
    }

    /// <summary>
    /// Creates the entry with zero if the MPPT has never been evaluated.
    /// </summary>
    private void ResetMpptStreak(
        AgentConfigurationResponse configuration,
        string deviceId,
        string mpptPrefix)
    {
        var key = $"{configuration.AgentId}|{configuration.PlantId}|{deviceId}|{mpptPrefix}";
        lock (_pvPerformanceLock)
        {
            _pvDeviationStreaks[key] = 0;
        }
    }

    /// <summary>
    /// When all of an MPPT's strings normalize to one exposure, that exposure is returned;
    /// otherwise "MISTA:" plus the prefix gives a value unique to this MPPT. Strings with no
    /// exposure normalize to NON_SPECIFICATA, so MPPTs without exposures share a group and are
    /// compared.
    /// </summary>
    private static string ResolveMpptExposure(
        IEnumerable<PvStringConfiguration> strings,
        string mpptPrefix)
    {
        var exposures = strings
            .Select(item => NormalizeExposure(item.Exposure))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return exposures.Length == 1
            ? exposures[0]
            : "MISTA:" + mpptPrefix;
    }

    /// <summary>
    /// Example: 5 kWp with an active loss of 20% gives 4 kWp.
    /// </summary>
    private static decimal ComparisonPowerKwp(
        PvStringConfiguration pvString,
        DateTime plantLocalTime)
    {
        var lossPercent = ActiveShadingLossPercent(pvString, plantLocalTime);
        return pvString.NominalPowerKwp!.Value *
            (1m - lossPercent / 100m);
    }

    /// <summary>
    /// Without rules, the string's fixed expected loss applies at all times; with rules, the
    /// highest loss among rules matching now applies, or 0 when none match. Clamping below 100%
    /// keeps comparison power above zero for a positive nominal. With optimizers, the loss is
    /// reduced by the recovery: 40% loss with 50% recovery gives 20%.
    /// </summary>
    private static decimal ActiveShadingLossPercent(
        PvStringConfiguration pvString,
        DateTime plantLocalTime)
    {
        var rules = pvString.ShadingRules ?? [];
        var shadingLoss = rules.Count == 0
            ? pvString.ExpectedShadingLossPercent
            : rules.Where(rule => RuleMatches(rule, plantLocalTime))
                .Select(rule => rule.LossPercent)
                .DefaultIfEmpty(0m)
                .Max();
        shadingLoss = Math.Clamp(
            shadingLoss,
            0m,
            99.999m);
        if (!pvString.HasOptimizers)
        {
            return shadingLoss;
        }

        var recovery = Math.Clamp(
            pvString.OptimizerRecoveryPercent,
            0m,
            100m);
        return shadingLoss * (1m - recovery / 100m);
    }

    /// <summary>
    /// A rule with no month list, or a start or end time not in HH:mm form, never matches.
    /// </summary>
    private static bool RuleMatches(
        PvShadingRule rule,
        DateTime plantLocalTime)
    {
        if (rule.Months is null ||
            !rule.Months.Contains(plantLocalTime.Month) ||
            !TimeOnly.TryParseExact(rule.StartTime, "HH:mm", out var start) ||
            !TimeOnly.TryParseExact(rule.EndTime, "HH:mm", out var end))
        {
            return false;
        }

        var now = TimeOnly.FromDateTime(plantLocalTime);
        // Equal start and end times mean the rule covers the whole day in its months.
        if (start == end)
        {
            return true;
        }

        // The end time is exclusive. When start is after end the window wraps past midnight: 22:00
        // to 02:00 matches 23:00 and 01:30 but not 02:00.
        return start < end
            ? now >= start && now < end
            : now >= start || now < end;
    }

    /// <summary>
    /// Reads the "timezone" metadata entry and falls back to the default zone when it is missing or
    /// blank. An id the system cannot resolve falls back to the UTC clock time, so shading rules
    /// are then matched against UTC.
    /// </summary>
    private static DateTime ResolvePlantLocalTime(
        IReadOnlyDictionary<string, string> metadata,
        DateTimeOffset processedAtUtc)
    {
        var configuredTimeZone =
            metadata.TryGetValue("timezone", out var configured) &&
            !string.IsNullOrWhiteSpace(configured)
                ? configured.Trim()
                : "Europe/Rome";
        try
        {
            return TimeZoneInfo.ConvertTime(
                    processedAtUtc,
                    TimeZoneInfo.FindSystemTimeZoneById(configuredTimeZone))
                .DateTime;
        }
        catch (Exception exception) when (
            exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return processedAtUtc.UtcDateTime;
        }
    }

    /// <summary>
    /// Reduces English and Italian compass names to Italian abbreviations so equal exposures group
    /// together. Compound directions are checked before the single ones; "SOUTH_WEST" becomes
    /// "SUD-OVEST" and then "SO" instead of matching the StartsWith("SUD") branch. Values it does
    /// not recognize come back trimmed and upper-cased.
    /// </summary>
    private static string NormalizeExposure(string? value)
    {
        var normalized = (value ?? "")
            .Trim()
            .ToUpperInvariant()
            .Replace('_', '-')
            .Replace("WEST", "OVEST", StringComparison.Ordinal)
            .Replace("EAST", "EST", StringComparison.Ordinal)
            .Replace("NORTH", "NORD", StringComparison.Ordinal)
            .Replace("SOUTH", "SUD", StringComparison.Ordinal);
        if (normalized.Length == 0)
        {
            return "NON_SPECIFICATA";
        }
        if (normalized is "ORIZZONTALE" or "FLAT")
        {
            return "ORIZZONTALE";
        }
        if (normalized.Contains("NORD-EST", StringComparison.Ordinal) ||
            normalized == "NE")
        {
            return "NE";
        }
        if (normalized.Contains("SUD-EST", StringComparison.Ordinal) ||
            normalized == "SE")
        {
            return "SE";
        }
        if (normalized.Contains("SUD-OVEST", StringComparison.Ordinal) ||
            normalized is "SO" or "SW")
        {
            return "SO";
        }
        if (normalized.Contains("NORD-OVEST", StringComparison.Ordinal) ||
            normalized is "NO" or "NW")
        {
            return "NO";
        }
        if (normalized.StartsWith("NORD", StringComparison.Ordinal) ||
            normalized == "N")
        {
            return "N";
        }
        if (normalized.StartsWith("SUD", StringComparison.Ordinal) ||
            normalized == "S")
        {
            return "S";
        }
        if (normalized.StartsWith("EST", StringComparison.Ordinal) ||
            normalized == "E")
        {
            return "E";
        }
        if (normalized.StartsWith("OVEST", StringComparison.Ordinal) ||
            normalized is "O" or "W")
        {
            return "O";
        }
        return normalized;
    }

    /// <summary>
    /// Turns a normalized exposure into an Italian label for descriptions and issue text; any
    /// "MISTA:" value reads as "mista" and unknown values are shown unchanged.
    /// </summary>
    private static string ExposureLabel(string exposure)
    {
        if (exposure.StartsWith("MISTA:", StringComparison.OrdinalIgnoreCase))
        {
            return "mista";
        }

        return exposure switch
        {
            "N" => "Nord",
            "NE" => "Nord-est",
            "E" => "Est",
            "SE" => "Sud-est",
            "S" => "Sud",
            "SO" => "Sud-ovest",
            "O" => "Ovest",
            "NO" => "Nord-ovest",
            "ORIZZONTALE" => "orizzontale",
            "MISTA" => "mista",
            "NON_SPECIFICATA" => "non specificata",
            _ => exposure,
        };
    }

    /// <summary>
    /// Replaces any entry with the same code, ignoring case, in both the working list and the
    /// upload list, or appends one, so each code appears once per device even if a raw reading
    /// already used that code.
    /// </summary>
    private static void UpsertPerformanceMeasurement(
        string deviceId,
        IList<MeasurementValue> measurements,
        IDictionary<string, List<MeasurementValue>> output,
        MeasurementValue value)
    {
        // IList has no FindIndex, so a temporary copy is searched and the index is applied to the
        // original list.
        var index = measurements.ToList().FindIndex(item =>
            string.Equals(item.Code, value.Code, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            measurements[index] = value;
        }
        else
        {
            measurements.Add(value);
        }

        if (!output.TryGetValue(deviceId, out var uploadable))
        {
            uploadable = [];
            output[deviceId] = uploadable;
        }

        var uploadableIndex = uploadable.FindIndex(item =>
            string.Equals(item.Code, value.Code, StringComparison.OrdinalIgnoreCase));
        if (uploadableIndex >= 0)
        {
            uploadable[uploadableIndex] = value;
        }
        else
        {
            uploadable.Add(value);
        }
    }

    /// <summary>
    /// Tries the codes in order and returns the first reading that has a value and converts to
    /// watts; a code whose unit cannot be converted falls through to the next. Example: pv_ac_power
    /// of 5 kW returns 5000.
    /// </summary>
    private static decimal? PowerWatts(
        IEnumerable<MeasurementValue> measurements,
        params string[] codes)
    {
        foreach (var code in codes)
        {
            var measurement = measurements.FirstOrDefault(item =>
                string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase));
            if (measurement?.Value is { } value &&
                MeasurementUnitConverter.TryConvert(
                    value,
                    measurement.Unit,
                    "W",
                    out var watts))
            {
                return watts;
            }
        }

        return null;
    }

    /// <summary>
    /// The first run of digits, if it parses as a positive int, gives a two-digit prefix: "MPPT 2"
    /// becomes "mppt_02" and "String12" becomes "mppt_12", while three digits stay as they are.
    /// Otherwise the lower-cased name is slugged, so "Est A" becomes "mppt_est_a" and "MPPT 0"
    /// becomes "mppt_mppt_0".
    /// </summary>
    private static string MpptMetricPrefix(string value)
    {
        if (int.TryParse(System.Text.RegularExpressions.Regex.Match(value ?? "", @"\d+").Value, out var number) && number > 0)
        {
            return $"mppt_{number:00}";
        }

        var normalized = System.Text.RegularExpressions.Regex
            .Replace((value ?? "mppt").Trim().ToLowerInvariant(), "[^a-z0-9]+", "_")
            .Trim('_');
        return string.IsNullOrWhiteSpace(normalized) ? "mppt" : "mppt_" + normalized;
    }

    /// <summary>
    /// Sorts the array it is given, so callers pass a fresh array. Example: 3, 1, 2, 4 sorts to 1,
    /// 2, 3, 4 and gives (2 + 3) / 2 = 2.5; callers pass at least two values.
    /// </summary>
    private static decimal Median(decimal[] values)
    {
        Array.Sort(values);
        var middle = values.Length / 2;
        return values.Length % 2 == 0
            ? (values[middle - 1] + values[middle]) / 2m
            : values[middle];
    }

    /// <summary>
    /// Starts from a copy of every raw device. For each configured device, every enabled mapping is
    /// checked for type and role compatibility, its source reading is looked up, the value is
    /// converted to the standard's preferred unit, and the result is upserted under the standard
    /// code. Mapped readings are uploaded even when the source register's SendToServer is off.
    /// </summary>
    private static Dictionary<string, DeviceTelemetry> AddStandardMeasurements(
        AgentConfigurationResponse configuration,
        IReadOnlyDictionary<string, DeviceTelemetry> rawByDevice,
        IDictionary<string, List<MeasurementValue>> output,
        ICollection<TelemetryQualityIssue> issues)
    {
        var standardizedByDevice = rawByDevice.ToDictionary(
            pair => pair.Key,
            pair => pair.Value,
            StringComparer.OrdinalIgnoreCase);
        foreach (var device in configuration.Devices)
        {
            if (!rawByDevice.TryGetValue(device.DeviceId, out var rawDevice))
            {
                continue;
            }

            var measurements = rawDevice.Measurements.ToList();
            // Lookup keyed by raw code, ignoring case; duplicate raw codes make this throw.
            var measurementByCode = rawDevice.Measurements.ToDictionary(
                measurement => measurement.Code,
                StringComparer.OrdinalIgnoreCase);
            var requiredCodes = StandardMeasurementRegistry
                .RequiredForDevice(device)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var recommendedCodes = StandardMeasurementRegistry
                .RecommendedForDevice(device)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var mapping in device.StandardMeasurements ?? [])
            {
                if (!mapping.Enabled ||
                    string.IsNullOrWhiteSpace(mapping.StandardCode) ||
                    string.IsNullOrWhiteSpace(mapping.MeasurementCode))
                {
                    continue;
                }

                var standard = StandardMeasurementRegistry.Find(mapping.StandardCode);
                // The role is read from the device parameters and checked together with the device
                // type.
                var role = device.Parameters?.GetValueOrDefault("role");
                if (standard is null ||
                    !StandardMeasurementRegistry.IsDeviceTypeCompatible(
                        device.DeviceType,
                        mapping.StandardCode) ||
                    !StandardMeasurementRegistry.IsRoleCompatible(
                        device.DeviceType,
                        role,
                        mapping.StandardCode))
                {
                    issues.Add(new TelemetryQualityIssue(
                        "error",
                        "standard_mapping_incompatible",
                        $"Il valore standard '{standard?.Label ?? mapping.StandardCode}' " +
                        "non e compatibile con il tipo o la funzione del dispositivo " +
                        "e non viene pubblicato.",
                        device.DeviceId,
                        mapping.StandardCode));
                    continue;
                }

                // A missing source is reported only for required (error) or recommended (warning)
                // standard codes; other mappings are skipped without an issue.
                if (!measurementByCode.TryGetValue(mapping.MeasurementCode, out var source))
                {
                    var required = requiredCodes.Contains(mapping.StandardCode);
                    var recommended = recommendedCodes.Contains(mapping.StandardCode);
                    if (required || recommended)
                    {
                        issues.Add(new TelemetryQualityIssue(
                            required ? "error" : "warning",
                            "standard_source_unavailable",
                            $"Il valore standard '{standard?.Label ?? mapping.StandardCode}' non è disponibile: " +
                            $"la lettura sorgente '{mapping.MeasurementCode}' manca nell'ultimo ciclo.",
                            device.DeviceId,
                            mapping.StandardCode));
                    }
                    continue;
                }

                // The copy keeps the source's timestamp and other fields and renames it to the
                // standard code; a blank decoded value is replaced by a note naming the source
                // code.
                var mapped = source with
                {
                    Code = mapping.StandardCode,
                    DecodedValue = string.IsNullOrWhiteSpace(source.DecodedValue)
                        ? "Valore standard da " + mapping.MeasurementCode
                        : source.DecodedValue
                };
                // Readings without a numeric value, or standards without a preferred unit, keep
                // their source value and unit.
                if (source.Value is { } numericValue && standard is not null)
                {
                    if (!string.IsNullOrEmpty(standard.PreferredUnit))
                    {
                        if (!MeasurementUnitConverter.TryConvert(
                                numericValue,
                                source.Unit,
                                standard.PreferredUnit,
                                out var converted))
                        {
                            issues.Add(new TelemetryQualityIssue(
                                "error",
                                "standard_unit_mismatch",
                                $"Il valore standard '{mapping.StandardCode}' non puo convertire " +
                                $"{source.Unit} in {standard.PreferredUnit}.",
                                device.DeviceId,
                                mapping.StandardCode));
                            // A reading that cannot be converted is dropped for this mapping
                            // instead of being published in the wrong unit.
                            continue;
                        }
                        mapped = mapped with
                        {
                            Value = decimal.Round(converted, 8),
                            Unit = standard.PreferredUnit
                        };
                    }
                }

                // Replacing an existing entry keeps the standard code unique in the device's list
                // when several mappings or a raw reading share it.
                var rawIndex = measurements.FindIndex(measurement =>
                    string.Equals(
                        measurement.Code,
                        mapping.StandardCode,
                        StringComparison.OrdinalIgnoreCase));
                if (rawIndex >= 0)
                {
                    measurements[rawIndex] = mapped;
                }
                else
                {
                    measurements.Add(mapped);
                }

                if (!output.TryGetValue(device.DeviceId, out var uploadable))
                {
                    uploadable = [];
                    output[device.DeviceId] = uploadable;
                }

                var uploadableIndex = uploadable.FindIndex(measurement =>
                    string.Equals(
                        measurement.Code,
                        mapping.StandardCode,
                        StringComparison.OrdinalIgnoreCase));
                if (uploadableIndex >= 0)
                {
                    uploadable[uploadableIndex] = mapped;
                }
                else
                {
                    uploadable.Add(mapped);
                }
            }

            standardizedByDevice[device.DeviceId] = rawDevice with
            {
                Measurements = measurements
            };
        }

        return standardizedByDevice;
    }

    /// <summary>
    /// Every configured device is checked, including devices that sent nothing this cycle, so each
    /// enabled required register is reported missing. Limits are inclusive: a value equal to the
    /// minimum or maximum passes, and readings without a numeric value are not range-checked.
    /// </summary>
    private static void ValidateRawMeasurements(
        AgentConfigurationResponse configuration,
        IReadOnlyDictionary<string, DeviceTelemetry> rawByDevice,
        ICollection<TelemetryQualityIssue> issues,
        ISet<(string DeviceId, string MeasurementCode)> outOfRangeMeasurements)
    {
        foreach (var device in configuration.Devices)
        {
            rawByDevice.TryGetValue(device.DeviceId, out var rawDevice);
            var measurementsByCode = rawDevice?.Measurements.ToDictionary(
                    measurement => measurement.Code,
                    StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, MeasurementValue>(
                    StringComparer.OrdinalIgnoreCase);

            foreach (var register in device.Registers.Where(register => register.Enabled))
            {
                if (!measurementsByCode.TryGetValue(register.Code, out var measurement))
                {
                    if (register.Required)
                    {
                        issues.Add(new TelemetryQualityIssue(
                            "error",
                            "required_measurement_missing",
                            $"La misura obbligatoria '{register.Code}' non è disponibile.",
                            device.DeviceId,
                            register.Code));
                    }

                    continue;
                }

                if (measurement.Value is { } value &&
                    ((register.MinimumValue.HasValue && value < register.MinimumValue.Value) ||
                     (register.MaximumValue.HasValue && value > register.MaximumValue.Value)))
                {
                    // Keys are upper-cased to match the lookup in FilterMeasurementsForUpload.
                    outOfRangeMeasurements.Add((device.DeviceId.ToUpperInvariant(), register.Code.ToUpperInvariant()));
                    issues.Add(new TelemetryQualityIssue(
                        "warning",
                        "measurement_out_of_range",
                        $"La misura '{register.Code}' vale {value} {register.Unit} ed è fuori dai limiti configurati.",
                        device.DeviceId,
                        register.Code));
                }
            }
        }
    }

    /// <summary>
    /// Keeps a reading when its register is enabled and marked for upload, or, when no register has
    /// that code, when an enabled command has it; anything else is not uploaded. Out-of-range
    /// readings are kept with quality "warning". Devices absent from the configuration are not
    /// uploaded, and devices left with no readings get no entry.
    /// </summary>
    private static Dictionary<string, List<MeasurementValue>> FilterMeasurementsForUpload(
        AgentConfigurationResponse configuration,
        IReadOnlyDictionary<string, DeviceTelemetry> rawByDevice,
        ISet<(string DeviceId, string MeasurementCode)> outOfRangeMeasurements)
    {
        var output = new Dictionary<string, List<MeasurementValue>>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var device in configuration.Devices)
        {
            if (!rawByDevice.TryGetValue(device.DeviceId, out var rawDevice))
            {
                continue;
            }

            // Duplicate register codes, ignoring case, make this throw.
            var registerByCode = device.Registers.ToDictionary(
                register => register.Code,
                StringComparer.OrdinalIgnoreCase);
            var enabledCommandCodes = device.Commands
                .Where(command => command.Enabled)
                .Select(command => command.Code)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var measurements = rawDevice.Measurements
                .Where(measurement =>
                    registerByCode.TryGetValue(measurement.Code, out var register)
                        ? register.Enabled && register.SendToServer
                        : enabledCommandCodes.Contains(measurement.Code))
                .Select(measurement =>
                    outOfRangeMeasurements.Contains(
                        (device.DeviceId.ToUpperInvariant(), measurement.Code.ToUpperInvariant()))
                            ? measurement with { Quality = "warning" }
                            : measurement)
                .ToList();

            if (measurements.Count > 0)
            {
                output[device.DeviceId] = measurements;
            }
        }

        return output;
    }

    /// <summary>
    /// Selects the readings for each term and reports every required term that found nothing before
    /// giving up, then dispatches on the operation. The value is checked against the formula's
    /// limits and rounded to 8 decimals, and an out-of-range value sets both an issue and the
    /// measurement quality to the configured severity.
    /// </summary>
    private static MeasurementValue? CalculateFormula(
        CalculatedMeasurementDefinition formula,
        AgentConfigurationResponse configuration,
        IReadOnlyDictionary<string, DeviceTelemetry> standardizedByDevice,
        DateTimeOffset processedAtUtc,
        ICollection<TelemetryQualityIssue> issues)
    {
        var selectedTerms = new List<SelectedTerm>();
        var hasMissingRequired = false;

        foreach (var term in formula.Terms)
        {
            var selected = SelectMeasurements(term, configuration, standardizedByDevice).ToArray();
            if (selected.Length == 0 && term.Required)
            {
                hasMissingRequired = true;
                issues.Add(new TelemetryQualityIssue(
                    "error",
                    "formula_source_missing",
                    $"La formula '{formula.Code}' non trova una sorgente obbligatoria ({string.Join(", ", term.MeasurementCodes)}).",
                    formula.OutputDeviceId,
                    formula.Code));
            }

            selectedTerms.Add(new SelectedTerm(term, selected));
        }

        if (hasMissingRequired)
        {
            return null;
        }

        // Operation names are matched after trimming and lower-casing, so " Sum " is accepted.
        var operation = formula.Operation.Trim().ToLowerInvariant();
        var value = operation switch
        {
            "linear" => CalculateLinear(formula, selectedTerms, issues),
            "sum" => CalculateAggregate(formula, selectedTerms, "sum", issues),
            "average" => CalculateAggregate(formula, selectedTerms, "average", issues),
            "min" => CalculateAggregate(formula, selectedTerms, "min", issues),
            "max" => CalculateAggregate(formula, selectedTerms, "max", issues),
            "relative-spread-percent" => CalculateRelativeSpread(formula, selectedTerms, issues),
            "availability-percent" => CalculateAvailability(formula, selectedTerms, issues),
            _ => null
        };
        if (value is null)
        {
            // Separates an unsupported operation from a supported one that produced no value, such
            // as having no convertible inputs; only the former is reported here.
            if (!SupportedOperations.Contains(operation))
            {
                issues.Add(new TelemetryQualityIssue(
                    "error",
                    "formula_operation_invalid",
                    $"L'operazione '{formula.Operation}' della formula '{formula.Code}' non è supportata.",
                    formula.OutputDeviceId,
                    formula.Code));
            }
            return null;
        }

        var outOfRange = false;
        if ((formula.MinimumValue.HasValue && value.Value < formula.MinimumValue.Value) ||
            (formula.MaximumValue.HasValue && value.Value > formula.MaximumValue.Value))
        {
            outOfRange = true;
            // Any alarm severity other than "error", including a missing one, is reported as
            // "warning".
            var severity = string.Equals(
                formula.AlarmSeverity,
                "error",
                StringComparison.OrdinalIgnoreCase)
                    ? "error"
                    : "warning";
            issues.Add(new TelemetryQualityIssue(
                severity,
                "calculated_measurement_out_of_range",
                $"L'allarme '{formula.Description}' ha rilevato {value.Value} {formula.Unit}, fuori dai limiti configurati.",
                formula.OutputDeviceId,
                formula.Code));
        }

        return new MeasurementValue(
            formula.Code,
            decimal.Round(value.Value, 8),
            formula.Unit,
            processedAtUtc,
            Description: formula.Description,
            Quality: outOfRange
                ? string.Equals(
                    formula.AlarmSeverity,
                    "error",
                    StringComparison.OrdinalIgnoreCase) ? "error" : "warning"
                : "good");
    }

    /// <summary>
    /// Keeps the source device id with each reading, for unit-mismatch issues and for counting
    /// distinct sources.
    /// </summary>
    private sealed record SelectedMeasurement(
        string DeviceId,
        MeasurementValue Measurement);

    private sealed record SelectedTerm(
        MeasurementFormulaTerm Term,
        IReadOnlyList<SelectedMeasurement> Measurements);

    private sealed record MpptPerformance(
        string DisplayName,
        string Prefix,
        decimal PowerWatts,
        decimal NominalPowerKwp,
        decimal ComparisonPowerKwp,
        decimal RawSpecificPower,
        decimal SpecificPower,
        decimal ExpectedShadingLossPercent,
        string Exposure);

    /// <summary>
    /// Has to match the operation names in CalculateFormula's switch; a supported name without a
    /// switch case would return null without any issue.
    /// </summary>
    private static readonly HashSet<string> SupportedOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "linear", "sum", "average", "min", "max", "relative-spread-percent", "availability-percent"
    };

    /// <summary>
    /// Each term is reduced by its own aggregation, multiplied by its factor and added. Terms with
    /// no values or an unknown aggregation are skipped, and null is returned only when no term
    /// contributes. Example: term A sums 3 kW and 2 kW with factor 1, term B sums 1 kW with factor
    /// -1, giving 4 kW.
    /// </summary>
    private static decimal? CalculateLinear(
        CalculatedMeasurementDefinition formula,
        IReadOnlyList<SelectedTerm> selectedTerms,
        ICollection<TelemetryQualityIssue> issues)
    {
        decimal result = 0m;
        var hasValue = false;
        foreach (var term in selectedTerms)
        {
            var values = ConvertValues(formula, term.Measurements, formula.Unit, issues);
            var value = Aggregate(values, term.Term.Aggregation);
            if (value is null)
            {
                continue;
            }

            result += value.Value * term.Term.Factor;
            hasValue = true;
        }

        return hasValue ? result : null;
    }

    /// <summary>
    /// Multiplies every converted value by its term's factor and applies the operation across all
    /// terms together; each term's own aggregation is ignored here.
    /// </summary>
    private static decimal? CalculateAggregate(
        CalculatedMeasurementDefinition formula,
        IReadOnlyList<SelectedTerm> selectedTerms,
        string operation,
        ICollection<TelemetryQualityIssue> issues)
    {
        var values = selectedTerms
            .SelectMany(term => ConvertValues(formula, term.Measurements, formula.Unit, issues)
                .Select(value => value * term.Term.Factor))
            .ToArray();
        return Aggregate(values, operation);
    }

    /// <summary>
    /// Values are converted to the unit of the first selected reading and factors are ignored.
    /// Example: 90, 100 and 110 give (110 - 90) / 100 * 100 = 20%. An average of zero returns 0
    /// instead of dividing.
    /// </summary>
    private static decimal? CalculateRelativeSpread(
        CalculatedMeasurementDefinition formula,
        IReadOnlyList<SelectedTerm> selectedTerms,
        ICollection<TelemetryQualityIssue> issues)
    {
        var measurements = selectedTerms.SelectMany(term => term.Measurements).ToArray();
        if (measurements.Length == 0)
        {
            return null;
        }

        var targetUnit = measurements[0].Measurement.Unit;
        var values = ConvertValues(formula, measurements, targetUnit, issues);
        if (values.Count == 0)
        {
            return null;
        }

        var average = values.Average();
        return average == 0 ? 0m : (values.Max() - values.Min()) / Math.Abs(average) * 100m;
    }

    /// <summary>
    /// Counts distinct device and code pairs that have a value. Example: 7 sources out of 8
    /// expected gives 87.5, and more sources than expected is capped at 100.
    /// </summary>
    private static decimal? CalculateAvailability(
        CalculatedMeasurementDefinition formula,
        IReadOnlyList<SelectedTerm> selectedTerms,
        ICollection<TelemetryQualityIssue> issues)
    {
        // This issue is the only one for that case; CalculateFormula recognizes the operation as
        // supported and adds no second issue.
        if (!formula.ExpectedSourceCount.HasValue || formula.ExpectedSourceCount.Value <= 0)
        {
            issues.Add(new TelemetryQualityIssue(
                "error",
                "formula_expected_count_missing",
                $"La formula '{formula.Code}' richiede un numero atteso di sorgenti maggiore di zero.",
                formula.OutputDeviceId,
                formula.Code));
            return null;
        }

        var distinctSources = selectedTerms
            .SelectMany(term => term.Measurements)
            .Select(item => item.DeviceId + "|" + item.Measurement.Code)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

        return Math.Min(100m, distinctSources * 100m / formula.ExpectedSourceCount.Value);
    }

    /// <summary>
    /// Readings without a value are skipped silently; readings whose unit cannot be converted are
    /// reported one by one and left out, so the result may hold only part of the inputs.
    /// </summary>
    private static IReadOnlyList<decimal> ConvertValues(
        CalculatedMeasurementDefinition formula,
        IEnumerable<SelectedMeasurement> measurements,
        string targetUnit,
        ICollection<TelemetryQualityIssue> issues)
    {
        var values = new List<decimal>();
        foreach (var item in measurements)
        {
            if (item.Measurement.Value is null)
            {
                continue;
            }

            if (MeasurementUnitConverter.TryConvert(
                item.Measurement.Value.Value,
                item.Measurement.Unit,
                targetUnit,
                out var converted))
            {
                values.Add(converted);
            }
            else
            {
                issues.Add(new TelemetryQualityIssue(
                    "error",
                    "formula_unit_mismatch",
                    $"La formula '{formula.Code}' non può convertire {item.Measurement.Unit} in {targetUnit}.",
                    item.DeviceId,
                    item.Measurement.Code));
            }
        }

        return values;
    }

    /// <summary>
    /// Device id, type and role filters all have to pass, and an empty list or blank role disables
    /// that filter. Only configured devices are searched, in configuration order, and readings
    /// without a value are skipped. The iterator is lazy and runs when the caller calls ToArray.
    /// </summary>
    private static IEnumerable<SelectedMeasurement> SelectMeasurements(
        MeasurementFormulaTerm term,
        AgentConfigurationResponse configuration,
        IReadOnlyDictionary<string, DeviceTelemetry> standardizedByDevice)
    {
        foreach (var device in configuration.Devices)
        {
            if (term.DeviceIds is { Count: > 0 } &&
                !term.DeviceIds.Contains(device.DeviceId, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            if (term.DeviceTypes is { Count: > 0 } &&
                !term.DeviceTypes.Contains(device.DeviceType, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(term.DeviceRole) &&
                (!device.Parameters.TryGetValue("role", out var role) ||
                 !string.Equals(role, term.DeviceRole, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (!standardizedByDevice.TryGetValue(device.DeviceId, out var standardizedDevice))
            {
                continue;
            }

            foreach (var measurement in standardizedDevice.Measurements)
            {
                if (measurement.Value is null ||
                    !term.MeasurementCodes.Any(pattern =>
                        WildcardMatches(pattern, measurement.Code)))
                {
                    continue;
                }

                yield return new SelectedMeasurement(device.DeviceId, measurement);
            }
        }
    }

    /// <summary>
    /// An unknown aggregation yields null. "first" depends on selection order: configured device
    /// order, then the order of the device's readings.
    /// </summary>
    private static decimal? Aggregate(IReadOnlyList<decimal> values, string aggregation)
    {
        if (values.Count == 0)
        {
            return null;
        }

        return aggregation.Trim().ToLowerInvariant() switch
        {
            "sum" => values.Sum(),
            "average" => values.Average(),
            "min" => values.Min(),
            "max" => values.Max(),
            "first" => values[0],
            _ => null
        };
    }

    /// <summary>
    /// "*" matches any run of characters and "?" one character, against the whole code, ignoring
    /// case. Example: "mppt_*_power" matches "MPPT_01_power" and also "mppt_01_specific_power".
    /// Blank patterns match nothing.
    /// </summary>
    private static bool WildcardMatches(string pattern, string value)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return false;
        }

        // Regex.Escape turns "*" and "?" into "\*" and "\?", which are then turned back into their
        // wildcard meanings; all other characters match literally.
        var expression = "^" +
            System.Text.RegularExpressions.Regex.Escape(pattern.Trim())
                .Replace("\\*", ".*")
                .Replace("\\?", ".") +
            "$";
        return System.Text.RegularExpressions.Regex.IsMatch(
            value,
            expression,
            System.Text.RegularExpressions.RegexOptions.CultureInvariant |
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
