namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Compact owner-facing remote command queue summary for one authorized agent.
/// No command payload, owner identity, host detail, filesystem path, or raw internal error is
/// included because these summaries appear in diagnostics/report style contexts.
/// </summary>
public sealed record AgentRemoteCommandSummary(
    int Queued,
    int Running,
    int Succeeded,
    int Failed,
    int Expired,
    int Cancelled,
    DateTimeOffset CheckedAtUtc,
    DateTimeOffset? LatestActivityUtc);
