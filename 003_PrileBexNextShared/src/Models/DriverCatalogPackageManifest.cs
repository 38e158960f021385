/*
 * Immutable record describing a driver catalog package, including its payload file's length and
 * SHA-256 hash.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record DriverCatalogPackageManifest(
    string SchemaVersion,
    string CatalogVersion,
    DateTimeOffset CreatedAtUtc,
    int DriverCount,
    string PayloadFile,
    long PayloadLength,
    string PayloadSha256,
    string Publisher,
    string Notes = "");
