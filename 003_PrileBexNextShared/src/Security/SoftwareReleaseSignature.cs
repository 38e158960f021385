/*
 * Immutable records for a release signature: schema version, algorithm, key id, publisher, signing
 * time, embedded public key and signature text.
 */
namespace PrileBex.Next.Shared.Security;

public sealed record SoftwareReleaseSignature(
    int SchemaVersion,
    string Algorithm,
    string KeyId,
    string Publisher,
    DateTimeOffset SignedAtUtc,
    SoftwareReleasePublicKey PublicKey,
    string Signature);

/// <summary>
/// Key given as separate modulus and exponent strings.
/// </summary>
public sealed record SoftwareReleasePublicKey(
    string Modulus,
    string Exponent);
