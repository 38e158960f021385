/*
 * Immutable service status snapshot; record equality compares the Details dictionary by reference,
 * not by its contents.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record ServiceHealthStatus(
    string Service,
    string Status,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CheckedAtUtc,
    IReadOnlyDictionary<string, string> Details);
