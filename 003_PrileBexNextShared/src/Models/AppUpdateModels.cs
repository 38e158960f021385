/*
 * Declares immutable record types for software updates: a package preview that holds its preflight
 * checks, errors and warnings, and a separate activation status.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Read-only software-update package validation result.
/// </summary>
public sealed record SoftwareUpdatePackagePreview(
    string Status,
    bool Ready,
    string CurrentReleaseId,
    string IncomingReleaseId,
    string VersionRelation,
    DateTimeOffset? CreatedAtUtc,
    string Integrity,
    string PublisherTrust,
    string PublisherName,
    string SignerKeyId,
    long CompressedBytes,
    long ExpandedBytes,
    int FileCount,
    long AvailableDiskBytes,
    string ReleaseTitle,
    string ReleaseSummary,
    IReadOnlyList<SoftwareUpdatePreflightCheck> Checks,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    string NextStep);

/// <summary>
/// One preflight check entry, collected in the preview's Checks list.
/// </summary>
public sealed record SoftwareUpdatePreflightCheck(string Code, string Title, string Status, string Detail);

/// <summary>
/// Activation progress for one update request, with both timestamps nullable.
/// </summary>
public sealed record SoftwareUpdateActivationStatus(
    string State,
    bool CanActivate,
    string RequestId,
    string ReleaseId,
    string PackageName,
    DateTimeOffset? RequestedAtUtc,
    DateTimeOffset? UpdatedAtUtc,
    string Detail);
