namespace PrileBex.Next.ConfigApi.Services;

/// <summary>
/// The command cannot be queued or changed in its current state.
/// </summary>
public sealed class AgentRemoteCommandConflictException(string message) : Exception(message);
