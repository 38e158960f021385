/*
 * Immutable records that describe a remote command addressed to an agent, the timestamped events
 * attached to it, and the request for creating one; the command carries its timing window, attempt
 * counters and optional outcome data.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// The trailing claim, lease, completion, result, error, event and discovery members default to
/// null, so a command can be built from the required members alone.
/// </summary>
public sealed record AgentRemoteCommand(
    string CommandId,
    string AgentId,
    string CommandType,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset UpdatedAtUtc,
    string RequestedBy,
    string Reason,
    IReadOnlyDictionary<string, string> Parameters,
    int Attempts,
    int MaxAttempts,
    DateTimeOffset? ClaimedAtUtc = null,
    DateTimeOffset? LeaseExpiresAtUtc = null,
    DateTimeOffset? CompletedAtUtc = null,
    IReadOnlyDictionary<string, string>? Result = null,
    string? Error = null,
    IReadOnlyList<AgentRemoteCommandEvent>? Events = null,
    SerialDiscoveryResponse? DiscoveryResult = null);

/// <summary>
/// Actor is nullable, so an event may have no recorded actor.
/// </summary>
public sealed record AgentRemoteCommandEvent(
    DateTimeOffset TimestampUtc,
    string Type,
    string Message,
    string? Actor);

/// <summary>
/// When omitted, the requester is "local-console", expiration is 60 minutes, at most 3 attempts are
/// allowed, and Parameters and NotBeforeUtc stay null.
/// </summary>
public sealed record AgentRemoteCommandCreateRequest(
    string AgentId,
    string CommandType,
    string Reason,
    string RequestedBy = "local-console",
    IReadOnlyDictionary<string, string>? Parameters = null,
    int ExpirationMinutes = 60,
    int MaxAttempts = 3,
    DateTimeOffset? NotBeforeUtc = null);
