namespace PrileBex.Next.Shared.Services;

/// <summary>
/// Checks the agent and plant ids of an installation (see InstallationIdentityOptions): they are
/// used in file names and URLs, so only letters, digits, '.', '_' and '-' are accepted.
/// </summary>
public static class InstallationIdentity
{
    public const int MaximumLength = 64;

    public static string RequireAgentId(string? agentId) => Require(agentId, "agente");

    public static string RequirePlantId(string? plantId) => Require(plantId, "impianto");

    private static string Require(string? value, string kind)
    {
        var id = value?.Trim() ?? "";
        if (id.Length == 0 || id.Length > MaximumLength || !char.IsAsciiLetterOrDigit(id[0]) ||
            !id.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or '_' or '-'))
        {
            throw new ArgumentException($"L'identificativo {kind} '{value}' non è valido: usare da 1 a {MaximumLength} lettere, cifre, '.', '_' o '-'.");
        }

        return id;
    }
}
