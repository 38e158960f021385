// Command-line helpers shared by the stand-ins: "--name value" options and "key=value" entries.
namespace PrileBex.Next.Stubs;

public static class StandInOptions
{
    public static string? Get(string[] options, string name)
    {
        var index = Array.IndexOf(options, name);
        return index >= 0 && index + 1 < options.Length ? options[index + 1] : null;
    }

    public static int GetInt(string[] options, string name, int fallback)
        => Get(options, name) is { } value ? int.Parse(value, System.Globalization.CultureInfo.InvariantCulture) : fallback;

    /// <summary>The "key=value" entries that are not option values.</summary>
    public static IEnumerable<(string Key, string Value)> Entries(string[] options)
        => options.Where((option, index) => option.Contains('=') && (index == 0 || !options[index - 1].StartsWith("--", StringComparison.Ordinal)))
            .Select(option => (option[..option.IndexOf('=')].Trim(), option[(option.IndexOf('=') + 1)..].Trim()));
}
