/*
 * Builds mapping suggestions for one device. It first rejects a request with no device type or
 * with a blank or duplicate measurement code. It then gathers the standard values that are
 * required for the device profile or compatible with its type and role, and ranks every
 * measurement against each of them with Rank. For each standard it decides whether the value is
 * already mapped, missing, safe to apply or in need of review. The response carries the registry's
 * catalog version and counts of required values covered, auto-applicable suggestions, reviews and
 * missing required values.
 */
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.ConfigApi.Services;

/// <summary>
/// Proposes, for each standard value that fits the device type and role, the measurement of the
/// device that should feed it: a current enabled mapping is kept, otherwise the measurement that
/// declares the standard code or matches one of its candidate codes. Only an unambiguous,
/// unit-compatible match of high confidence may be applied automatically.
/// </summary>
public static class StandardMappingAdvisor
{
    private const int AutoApplyConfidence = 90;

    public static StandardMappingSuggestionResponse Analyze(StandardMappingSuggestionRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.DeviceType))
            throw new ArgumentException("Tipo dispositivo obbligatorio.");
        if (request.Measurements is null || request.Measurements.Any(item => item is null || string.IsNullOrWhiteSpace(item.Code)))
            throw new ArgumentException("Ogni misura deve avere un codice.");
        // Codes are compared trimmed and case-insensitively, so "P1" and " p1 " count as a
        // duplicate; rejecting them here also keeps the ToDictionary below from throwing.
        var duplicate = request.Measurements.GroupBy(item => item.Code.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
            throw new ArgumentException($"Codice misura duplicato: '{duplicate.Key}'.");

        var deviceType = request.DeviceType.Trim().ToLowerInvariant();
        var required = StandardMeasurementRegistry.RequiredForDeviceProfile(deviceType, request.DeviceRole)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var standards = StandardMeasurementRegistry.Definitions
            .Where(item => required.Contains(item.Code)
                || (StandardMeasurementRegistry.IsDeviceTypeCompatible(deviceType, item.Code)
                    && StandardMeasurementRegistry.IsRoleCompatible(deviceType, request.DeviceRole, item.Code)))
            .ToArray();
        var measurements = request.Measurements.ToDictionary(item => item.Code.Trim(), StringComparer.OrdinalIgnoreCase);
        // Only enabled mappings whose measurement is in the request are kept; if one standard has
        // several, the first in request order wins.
        var current = (request.CurrentMappings ?? [])
            .Where(item => item.Enabled && measurements.ContainsKey(item.MeasurementCode ?? ""))
            .GroupBy(item => item.StandardCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().MeasurementCode, StringComparer.OrdinalIgnoreCase);

        // Ranking is done for every standard, including those already mapped, so their top
        // candidates also count when finding contested measurements.
        var ranked = standards.ToDictionary(item => item.Code, item => Rank(item, request.Measurements), StringComparer.OrdinalIgnoreCase);
        // A measurement that is the best match of more than one standard needs a human choice.
        var contested = ranked.Values.Where(list => list.Count > 0).Select(list => list[0].MeasurementCode)
            .GroupBy(code => code, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var suggestions = new List<StandardMappingSuggestion>();
        foreach (var standard in standards)
        {
            var isRequired = required.Contains(standard.Code);
            var candidates = ranked[standard.Code];
            if (current.TryGetValue(standard.Code, out var mapped))
            {
                // The lookup cannot miss, since current holds only measurement codes present in
                // measurements.
                var source = measurements[mapped];
                var unitCompatible = MeasurementUnitConverter.AreCompatible(source.Unit, standard.PreferredUnit);
                // An existing mapping is reported with confidence 100 but never as
                // auto-applicable; the other ranked measurements are offered as alternatives.
                suggestions.Add(new StandardMappingSuggestion(standard.Code, standard.Label, standard.PreferredUnit, isRequired,
                    "mapped", source.Code, 100, false, unitCompatible, "Mappatura già configurata.",
                    candidates.Where(item => !string.Equals(item.MeasurementCode, source.Code, StringComparison.OrdinalIgnoreCase)).ToArray()));
                continue;
            }

            if (candidates.Count == 0)
            {
                // Optional standards without any candidate are left out; missing required ones are listed.
                if (isRequired)
                    suggestions.Add(new StandardMappingSuggestion(standard.Code, standard.Label, standard.PreferredUnit, true,
                        "missing", null, 0, false, false, "Nessuna misura del dispositivo corrisponde al valore obbligatorio.", []));
                continue;
            }

            var best = candidates[0];
            // A code declared by the driver wins over a contest; equal confidence does not.
            var ambiguous = (contested.Contains(best.MeasurementCode) && best.Confidence < 100)
                || (candidates.Count > 1 && candidates[1].Confidence == best.Confidence);
            // An unconvertible unit costs 30 points, so even a declared code drops to 70 and
            // cannot reach 90; an incompatible best candidate therefore always fails two of these
            // checks.
            var safe = best.UnitCompatible && best.Confidence >= AutoApplyConfidence && !ambiguous;
            // The reason names the first failing check in this order: unit, then contest or tie,
            // then low confidence (for example 60 from a code that only contains a candidate).
            var reason = safe ? best.Reason
                : !best.UnitCompatible ? best.Reason + " Unità non convertibile in " + standard.PreferredUnit + "."
                : ambiguous ? best.Reason + " Più misure o valori standard in concorrenza: verificare."
                : best.Reason + " Corrispondenza incerta: verificare.";
            suggestions.Add(new StandardMappingSuggestion(standard.Code, standard.Label, standard.PreferredUnit, isRequired,
                safe ? "suggested" : "review", best.MeasurementCode, best.Confidence, safe, best.UnitCompatible, reason,
                candidates.Skip(1).ToArray()));
        }

        return new StandardMappingSuggestionResponse(
            StandardMeasurementRegistry.CatalogVersion,
            deviceType,
            standards.Length,
            required.Count,
            suggestions.Count(item => item.Required && item.Status is "mapped" or "suggested"),
            suggestions.Count(item => item.AutoApplicable),
            suggestions.Count(item => item.Status == "review"),
            suggestions.Count(item => item.Required && item.Status == "missing"),
            suggestions);
    }

    /// <summary>
    /// Confidence: 100 when the measurement declares the standard code, 90 for an exact candidate
    /// code, 60 when the code contains a candidate code; 30 less when the unit does not convert.
    /// </summary>
    private static List<StandardMappingAlternative> Rank(StandardMeasurementDefinition standard, IEnumerable<StandardMappingSource> measurements)
    {
        var result = new List<StandardMappingAlternative>();
        foreach (var source in measurements)
        {
            var code = source.Code.Trim();
            // The checks run in this order and the first match decides, so a measurement that
            // declares the standard code scores 100 even if its code is also a candidate.
            var (confidence, reason) =
                string.Equals(source.StandardCode, standard.Code, StringComparison.OrdinalIgnoreCase) ? (100, "Valore standard dichiarato dal driver.")
                : standard.CandidateCodes.Contains(code, StringComparer.OrdinalIgnoreCase) ? (90, $"Codice misura '{code}' previsto per il valore standard.")
                : standard.CandidateCodes.Any(candidate => code.Contains(candidate, StringComparison.OrdinalIgnoreCase)) ? (60, $"Codice misura '{code}' simile ai codici previsti.")
                : (0, "");
            if (confidence == 0)
                continue;
            var unitCompatible = MeasurementUnitConverter.AreCompatible(source.Unit, standard.PreferredUnit);
            // Example: an exact candidate code with unit "W" against a preferred "kW" keeps 90,
            // while with unit "V" it becomes 60 and is marked incompatible.
            result.Add(new StandardMappingAlternative(code, source.Description, source.Unit,
                unitCompatible ? confidence : confidence - 30, unitCompatible, reason));
        }

        // Highest confidence comes first and ties are ordered by code, so candidates[0] is
        // deterministic and a tie shows as equal confidence at index 1.
        return result.OrderByDescending(item => item.Confidence)
            .ThenBy(item => item.MeasurementCode, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
