/*
 * Immutable result records for three backup steps on a named service: validation, staging and
 * applying.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// CreatedAtUtc is nullable, so a report may carry no creation time.
/// </summary>
public sealed record BackupValidationReport(bool Valid, string Service, int FileCount, long TotalBytes, DateTimeOffset? CreatedAtUtc, IReadOnlyList<string> Errors);
public sealed record BackupStageResult(bool Staged, string Service, int FileCount, long TotalBytes, DateTimeOffset StagedAtUtc, bool RestartRequired, string Message);
public sealed record BackupApplyResult(bool Applied, string Service, int FileCount, DateTimeOffset AppliedAtUtc, string SafetyCopyPath);
