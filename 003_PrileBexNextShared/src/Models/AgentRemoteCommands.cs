namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Optional claim context sent by an updated runtime agent when no supported remote command
/// is queued. Legacy runtimes can keep using the empty claim body.
/// </summary>
public sealed record AgentRemoteCommandClaimRequest(
    string AgentVersion,
    IReadOnlyList<string> Capabilities);

/// <summary>
/// Final result reported back by the runtime agent after one bounded remote command.
/// </summary>
public sealed record AgentRemoteCommandCompleteRequest(
    bool Succeeded,
    string AgentVersion,
    IReadOnlyDictionary<string, string>? Result = null,
    string? Error = null,
    SerialDiscoveryResponse? DiscoveryResult = null);
