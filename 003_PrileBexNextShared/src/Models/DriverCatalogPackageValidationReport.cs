/*
 * Immutable record reporting whether a catalog package is valid, with current and incoming catalog
 * versions, added, removed and changed counts, missing installed drivers, and error and warning
 * lists.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record DriverCatalogPackageValidationReport(
    bool Valid,
    string CurrentCatalogVersion,
    string IncomingCatalogVersion,
    int DriverCount,
    int Added,
    int Removed,
    int Changed,
    DateTimeOffset CheckedAtUtc,
    IReadOnlyList<string> InstalledDriversMissing,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    DriverCatalogPackageManifest? Manifest = null,
    bool Downgrade = false,
    string SignatureStatus = "unsigned",
    string? SignerKeyId = null);
