/*
 * Orders catalog version names and defines an exception that carries the expected and current
 * versions of a stale-version conflict. Compare treats null as empty and ignores surrounding
 * whitespace and case. It uses System.Version when both sides parse, and otherwise compares digit
 * runs by numeric value and other characters case-insensitively.
 */
namespace PrileBex.Next.ConfigApi.Services;

public sealed class DriverCatalogVersionConflictException(
    string expected,
    string current) : Exception($"Versione catalogo obsoleta: attesa '{expected}', corrente '{current}'.")
{
    public string ExpectedVersion => expected;
    public string CurrentVersion => current;
}

/// <summary>
/// Confronta nomi versione come System.Version quando possibile e con una scomposizione
/// naturale numerica/alfabetica negli altri casi, senza affidarsi al confronto
/// lessicografico insufficiente di nomi come v10 e v9.
/// </summary>
public static class DriverCatalogVersionComparer
{
    public static int Compare(string? left, string? right)
    {
        var l = left?.Trim() ?? string.Empty;
        var r = right?.Trim() ?? string.Empty;
        if (string.Equals(l, r, StringComparison.OrdinalIgnoreCase)) return 0;

        // Both sides must parse: "1.10" vs "1.9" compares 10 with 9 and returns a positive value.
        // A bare "10" does not parse as a Version, so it falls through to the natural comparison.
        if (Version.TryParse(l, out var lv) && Version.TryParse(r, out var rv))
            return lv.CompareTo(rv);

        return CompareNatural(l, r);
    }

    public static bool IsOlder(string? candidate, string? current) => Compare(candidate, current) < 0;

    private static int CompareNatural(string left, string right)
    {
        var i = 0;
        var j = 0;
        while (i < left.Length && j < right.Length)
        {
            var leftDigits = char.IsAsciiDigit(left[i]);
            var rightDigits = char.IsAsciiDigit(right[j]);
            if (leftDigits && rightDigits)
            {
                var numeric = CompareNumericRun(left, ref i, right, ref j);
                if (numeric != 0) return numeric;
                continue;
            }
            var alphabetic = char.ToUpperInvariant(left[i]).CompareTo(char.ToUpperInvariant(right[j]));
            if (alphabetic != 0) return alphabetic;
            i++;
            j++;
        }
        // When one string is a prefix of the other, the one with characters left over sorts later.
        // For "v1" vs "v1a", 0 is compared with 1, which gives a negative result.
        return (left.Length - i).CompareTo(right.Length - j);
    }

    /// <summary>
    /// Compares digit runs without parsing them, so no run length can overflow. Leading zeros are
    /// skipped, keeping one digit. A longer significant run is larger, and runs of equal length are
    /// compared digit by digit. For "v10" vs "v9" the lengths are 2 and 1, so the result is
    /// positive. "007" vs "7" compare equal, and both indexes move past their whole runs.
    /// </summary>
    private static int CompareNumericRun(string left, ref int leftIndex, string right, ref int rightIndex)
    {
        var leftEnd = leftIndex;
        while (leftEnd < left.Length && char.IsAsciiDigit(left[leftEnd])) leftEnd++;
        var rightEnd = rightIndex;
        while (rightEnd < right.Length && char.IsAsciiDigit(right[rightEnd])) rightEnd++;

        var leftStart = leftIndex;
        while (leftStart < leftEnd - 1 && left[leftStart] == '0') leftStart++;
        var rightStart = rightIndex;
        while (rightStart < rightEnd - 1 && right[rightStart] == '0') rightStart++;

        var leftLength = leftEnd - leftStart;
        var rightLength = rightEnd - rightStart;
        var result = leftLength.CompareTo(rightLength);
        if (result == 0)
            result = string.CompareOrdinal(left, leftStart, right, rightStart, leftLength);

        leftIndex = leftEnd;
        rightIndex = rightEnd;
        return result;
    }
}
