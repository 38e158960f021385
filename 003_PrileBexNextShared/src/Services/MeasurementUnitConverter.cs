/*
 * Converts a value by multiplying by the source unit's factor and dividing by the target unit's
 * factor. Both factors are relative to the base unit of one quantity. Two units are compatible
 * when their trimmed symbols are identical, or when both are in the table under the same quantity.
 */
namespace PrileBex.Next.Shared.Services;

/// <summary>
/// Converts values between units of the same quantity (W/kW/MW, Wh/kWh/MWh, var/kvar, ...).
/// Unit symbols are case-sensitive, since "mW" and "MW" differ; a unit outside the table converts
/// only to itself.
/// </summary>
public static class MeasurementUnitConverter
{
    /// <summary>
    /// Factors are in base units: kW is 1,000 W, so converting W to kW divides by 1,000, and
    /// aliases such as var and VAr share a factor.
    /// </summary>
    private static readonly Dictionary<string, (string Quantity, decimal Factor)> Units = new(StringComparer.Ordinal)
    {
        ["mW"] = ("power", 0.001m), ["W"] = ("power", 1m), ["kW"] = ("power", 1_000m), ["MW"] = ("power", 1_000_000m),
        ["Wh"] = ("energy", 1m), ["kWh"] = ("energy", 1_000m), ["MWh"] = ("energy", 1_000_000m), ["GWh"] = ("energy", 1_000_000_000m),
        ["var"] = ("reactive-power", 1m), ["VAr"] = ("reactive-power", 1m), ["kvar"] = ("reactive-power", 1_000m), ["kVAr"] = ("reactive-power", 1_000m), ["Mvar"] = ("reactive-power", 1_000_000m),
        ["VA"] = ("apparent-power", 1m), ["kVA"] = ("apparent-power", 1_000m), ["MVA"] = ("apparent-power", 1_000_000m),
        ["varh"] = ("reactive-energy", 1m), ["kvarh"] = ("reactive-energy", 1_000m), ["kVArh"] = ("reactive-energy", 1_000m), ["Mvarh"] = ("reactive-energy", 1_000_000m),
        ["VAh"] = ("apparent-energy", 1m), ["kVAh"] = ("apparent-energy", 1_000m), ["MVAh"] = ("apparent-energy", 1_000_000m),
        ["mV"] = ("voltage", 0.001m), ["V"] = ("voltage", 1m), ["kV"] = ("voltage", 1_000m),
        ["mA"] = ("current", 0.001m), ["A"] = ("current", 1m), ["kA"] = ("current", 1_000m),
        ["Hz"] = ("frequency", 1m), ["kHz"] = ("frequency", 1_000m),
        // Driver registers write degrees Celsius as "C", the standard values as "°C".
        ["°C"] = ("temperature", 1m), ["C"] = ("temperature", 1m),
    };

    public static bool AreCompatible(string? fromUnit, string? toUnit) => TryGetFactors(fromUnit, toUnit, out _, out _);

    public static bool TryConvert(decimal value, string? fromUnit, string? toUnit, out decimal converted)
    {
        converted = 0;
        if (!TryGetFactors(fromUnit, toUnit, out var fromFactor, out var toFactor))
        {
            return false;
        }

        try
        {
            // Example: 2.5 kW to W gives 2.5 × 1000 / 1 = 2500. Equal factors, as with kvar to
            // kVAr, return the value unchanged, and an overflowing product returns false with
            // converted left at 0.
            converted = fromFactor == toFactor ? value : value * fromFactor / toFactor;
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    private static bool TryGetFactors(string? fromUnit, string? toUnit, out decimal fromFactor, out decimal toFactor)
    {
        var from = fromUnit?.Trim() ?? "";
        var to = toUnit?.Trim() ?? "";
        fromFactor = toFactor = 1m;
        // Identical symbols match before the table lookup, so an unknown unit converts to itself
        // with factor 1, and null and empty match too because both become "".
        if (string.Equals(from, to, StringComparison.Ordinal))
        {
            return true;
        }

        // Both symbols must be in the table and share a quantity, so W to Wh fails here because
        // power and energy differ.
        if (!Units.TryGetValue(from, out var source) || !Units.TryGetValue(to, out var target) || source.Quantity != target.Quantity)
        {
            return false;
        }

        fromFactor = source.Factor;
        toFactor = target.Factor;
        return true;
    }
}
