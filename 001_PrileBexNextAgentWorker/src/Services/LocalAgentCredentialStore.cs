using System.Text.Json;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.Agent.Worker.Services;

/// <summary>
/// The agent credential kept in the data folder ("agent-credential.json", {"agentId": ..., "credential": ...});
/// without a stored credential for the agent, the configured key is used.
/// </summary>
public sealed class LocalAgentCredentialStore(PersistentStorageLayout storage)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _path = Path.Combine(storage.DataDirectory, "agent-credential.json");

    public string? Resolve(string agentId, string fallbackKey)
    {
        try
        {
            var stored = File.Exists(_path)
                ? JsonSerializer.Deserialize<StoredCredential>(File.ReadAllText(_path), JsonOptions)
                : null;
            if (stored is not null && string.Equals(stored.AgentId, agentId, StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(stored.Credential))
            {
                return stored.Credential;
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable file leaves the configured key in use.
        }

        return string.IsNullOrWhiteSpace(fallbackKey) ? null : fallbackKey;
    }

    private sealed record StoredCredential(string AgentId, string Credential);
}
