/*
 * Immutable records for a versioned list of publishers whose signing public keys are trusted.
 */
namespace PrileBex.Next.Shared.Security;

public sealed record SoftwarePublisherTrustStore(
    int SchemaVersion,
    IReadOnlyList<TrustedSoftwarePublisher> Publishers);

/// <summary>
/// Enabled defaults to true when omitted.
/// </summary>
public sealed record TrustedSoftwarePublisher(
    string KeyId,
    string Name,
    string Algorithm,
    SoftwareReleasePublicKey PublicKey,
    bool Enabled = true);
