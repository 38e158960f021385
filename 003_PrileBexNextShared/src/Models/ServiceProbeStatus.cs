/*
 * Immutable service status snapshot with a readiness flag and version string, without any details
 * dictionary.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record ServiceProbeStatus(
    string Service,
    string Status,
    bool Ready,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CheckedAtUtc,
    string Version);
