namespace PrileBex.Next.Shared.Models;

/// <summary>Lokaler Zertifikats-/Credential-Status des Agenten.</summary>
public sealed record AgentCredentialStatus(
    string AgentId,
    string Source,
    string Fingerprint,
    DateTimeOffset? CreatedAtUtc,
    DateTimeOffset? RotatedAtUtc,
    DateTimeOffset? PreviousValidUntilUtc,
    bool RotationManagedLocally);

/// <summary>Ergebnis eines Rotationsversuchs des lokalen Agenten-Credentials.</summary>
public sealed record AgentCredentialRotationResult(
    bool Rotated,
    AgentCredentialStatus Status,
    string Message);
