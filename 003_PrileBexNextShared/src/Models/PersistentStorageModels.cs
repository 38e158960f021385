/*
 * Two immutable records carry persistent storage results as plain data: one for a migration check
 * and one for a health check.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Value equality compares every positional field, including CheckedAtUtc.
/// </summary>
public sealed record PersistentStorageMigrationReport(
    string Service,
    string State,
    bool Migrated,
    int FileCount,
    long TotalBytes,
    DateTimeOffset CheckedAtUtc,
    string DataDirectory,
    string LegacyDirectory,
    bool LegacyDataPreserved);

/// <summary>
/// FreeSpaceBytes and Error may be null.
/// </summary>
public sealed record PersistentStorageHealthStatus(
    string State,
    bool Ready,
    bool Writable,
    long? FreeSpaceBytes,
    int RecoveryArtifactCount,
    int RejectedArtifactCount,
    int StaleTemporaryFileCount,
    int ScannedFileCount,
    bool ScanTruncated,
    DateTimeOffset CheckedAtUtc,
    string? Error);
