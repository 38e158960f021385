/*
 * Shared data shapes for telemetry outbox state and automatic backups: backup settings with
 * defaults, a backup status snapshot, the result of one backup run, and a manifest listing each
 * archived file.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// StorageMode defaults to "atomic-files" when a caller omits it.
/// </summary>
public sealed record TelemetryOutboxStatus(
    int PendingBatches,
    int CapacityBatches,
    long StorageBytes,
    DateTimeOffset? OldestPendingUtc,
    int CorruptedFiles,
    string StorageMode = "atomic-files");

/// <summary>
/// Unless overridden, backups are enabled and run every 24 hours, keeping 14 archives and requiring
/// 512 MiB free.
/// </summary>
public sealed class AutomaticBackupOptions
{
    public const string SectionName = "AutomaticBackup";

    public bool Enabled { get; set; } = true;
    public int IntervalHours { get; set; } = 24;
    public int RetentionCount { get; set; } = 14;
    public int MinimumFreeSpaceMiB { get; set; } = 512;
    public string RootPath { get; set; } = "";
}

public sealed record AutomaticBackupStatus(
    string Service,
    bool Enabled,
    string State,
    int IntervalHours,
    int RetentionCount,
    int ArchiveCount,
    DateTimeOffset? LastAttemptUtc,
    DateTimeOffset? LastBackupUtc,
    DateTimeOffset? NextBackupUtc,
    long LastBackupBytes,
    string LastError,
    DateTimeOffset CheckedAtUtc);

/// <summary>
/// Created tells whether this run produced an archive.
/// </summary>
public sealed record AutomaticBackupRunResult(
    bool Created,
    AutomaticBackupStatus Status);

public sealed record BackupManifest(
    string Product,
    string Service,
    int SchemaVersion,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<BackupFileManifest> Files);

/// <summary>
/// Each entry records a file's relative path, byte length and SHA-256 digest.
/// </summary>
public sealed record BackupFileManifest(
    string RelativePath,
    long Length,
    string Sha256);
