/*
 * Immutable record of a package signature: algorithm, key identity, public key and signing time.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record DriverCatalogPackageSignature(
    string Algorithm,
    string KeyId,
    string PublicKey,
    string Signature,
    DateTimeOffset SignedAtUtc);
