/*
 * One timestamped action on an operational task, with optional actor and note.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record OperationalTaskEvent(
    DateTimeOffset TimestampUtc,
    string Action,
    string? Actor = null,
    string? Note = null);
