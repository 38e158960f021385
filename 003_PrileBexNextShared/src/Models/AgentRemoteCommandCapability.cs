namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Runtime-computed capability advertisement for one command supported by the installed on-site
/// agent. This is drafting/reporting vocabulary only: the backend does not store it as a durable
/// inventory fact and must still use the issuer-authorization capability set when issuing work.
/// Human-readable strings stay backend/API-owned for concrete languages.
/// </summary>
public sealed record AgentRemoteCommandCapability(
    string CommandType,
    string Label,
    string Description,
    bool ReadOnly,
    int DefaultExpirationMinutes);
