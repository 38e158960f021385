/*
 * Immutable records describe a software update feed's state and map to camelCase JSON names
 * through System.Text.Json attributes. The status record optionally nests an available release and
 * a downloaded package, and the download result pairs that status with a preflight preview.
 */
using System.Text.Json.Serialization;

namespace PrileBex.Next.Shared.Models;

/// <summary>
/// One titled group of release-note lines, with a short code alongside the title and the lines as
/// plain strings.
/// </summary>
public sealed record SoftwareReleaseNotesSection(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("items")] IReadOnlyList<string> Items);

/// <summary>
/// The three timestamps and both nested records are nullable, so with default serializer options a
/// missing value is written as JSON null, not omitted.
/// </summary>
public sealed record SoftwareUpdateFeedStatus(
    [property: JsonPropertyName("enabled")]
    bool Enabled,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("channel")]
    string Channel,
    [property: JsonPropertyName("currentReleaseId")]
    string CurrentReleaseId,
    [property: JsonPropertyName("lastCheckedAtUtc")]
    DateTimeOffset? LastCheckedAtUtc,
    [property: JsonPropertyName("nextCheckAtUtc")]
    DateTimeOffset? NextCheckAtUtc,
    [property: JsonPropertyName("feedPublishedAtUtc")]
    DateTimeOffset? FeedPublishedAtUtc,
    [property: JsonPropertyName("publisherTrust")]
    string PublisherTrust,
    [property: JsonPropertyName("publisherName")]
    string PublisherName,
    [property: JsonPropertyName("signerKeyId")]
    string SignerKeyId,
    [property: JsonPropertyName("availableRelease")]
    SoftwareUpdateFeedRelease? AvailableRelease,
    [property: JsonPropertyName("downloadedPackage")]
    SoftwareUpdateFeedPackage? DownloadedPackage,
    [property: JsonPropertyName("detail")] string Detail);

/// <summary>
/// PackageBytes is a long, so sizes above 2 GB still fit; MinimumRuntime stays an unparsed string.
/// </summary>
public sealed record SoftwareUpdateFeedRelease(
    [property: JsonPropertyName("releaseId")]
    string ReleaseId,
    [property: JsonPropertyName("createdAtUtc")]
    DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("summary")]
    string Summary,
    [property: JsonPropertyName("minimumRuntime")]
    string MinimumRuntime,
    [property: JsonPropertyName("packageBytes")]
    long PackageBytes);

/// <summary>
/// Ready is stored apart from the hash and size, so a package record can exist while not yet ready.
/// </summary>
public sealed record SoftwareUpdateFeedPackage(
    [property: JsonPropertyName("releaseId")]
    string ReleaseId,
    [property: JsonPropertyName("downloadedAtUtc")]
    DateTimeOffset DownloadedAtUtc,
    [property: JsonPropertyName("packageBytes")]
    long PackageBytes,
    [property: JsonPropertyName("packageSha256")]
    string PackageSha256,
    [property: JsonPropertyName("ready")] bool Ready);

/// <summary>
/// The updated feed status is returned together with the package preview in one JSON object.
/// </summary>
public sealed record SoftwareUpdateFeedDownloadResult(
    [property: JsonPropertyName("feed")] SoftwareUpdateFeedStatus Feed,
    [property: JsonPropertyName("preflight")]
    SoftwareUpdatePackagePreview Preflight);
