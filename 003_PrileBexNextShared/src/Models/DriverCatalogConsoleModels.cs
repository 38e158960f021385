/*
 * Immutable records that report a catalog package install and describe one catalog backup.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Pairs the catalog version before and after an install with the backup file name, actor and
/// reason.
/// </summary>
public sealed record DriverCatalogPackageInstallResult(
    string PreviousCatalogVersion,
    string InstalledCatalogVersion,
    int DriverCount,
    DateTimeOffset InstalledAtUtc,
    string BackupFileName,
    string Actor,
    string Reason);

/// <summary>
/// SizeBytes is a long, so it can hold sizes beyond the int range.
/// </summary>
public sealed record DriverCatalogBackupInfo(
    string FileName,
    string CatalogVersion,
    DateTimeOffset CreatedAtUtc,
    int DriverCount,
    long SizeBytes);
