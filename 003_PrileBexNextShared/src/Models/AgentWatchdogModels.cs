namespace PrileBex.Next.Shared.Models;

/// <summary>Local certificate/credential status of the agent.</summary>
public sealed record AgentCredentialStatus(
    string AgentId,
    string Source,
    string Fingerprint,
    DateTimeOffset? CreatedAtUtc,
    DateTimeOffset? RotatedAtUtc,
    DateTimeOffset? PreviousValidUntilUtc,
    bool RotationManagedLocally);

/// <summary>Outcome of an attempt to rotate the agent's local credential.</summary>
public sealed record AgentCredentialRotationResult(
    bool Rotated,
    AgentCredentialStatus Status,
    string Message);
