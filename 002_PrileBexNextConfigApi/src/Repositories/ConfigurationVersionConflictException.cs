namespace PrileBex.Next.ConfigApi.Repositories;

/// <summary>
/// A save or activation named a version other than the stored one. ExpectedVersion is the stored
/// version the caller should have sent.
/// </summary>
public sealed class ConfigurationVersionConflictException(string agentId, int storedVersion, int submittedVersion)
    : Exception($"La configurazione '{agentId}' è alla versione {storedVersion}, ma la richiesta si basa sulla versione {submittedVersion}.")
{
    public string AgentId { get; } = agentId;
    public int ExpectedVersion { get; } = storedVersion;
    public int SubmittedVersion { get; } = submittedVersion;
}
