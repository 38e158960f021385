namespace PrileBex.Next.Agent.Worker.Options;

/// <summary>
/// Settings of the "AgentRuntime" section. Base URLs end with "/" so relative paths resolve under them.
/// </summary>
public sealed class AgentRuntimeOptions
{
    public const string SectionName = "AgentRuntime";

    public string AgentId { get; set; } = "";
    public string ConfigApiBaseUrl { get; set; } = "";
    public string IngestionApiBaseUrl { get; set; } = "";
    /// <summary>
    /// Shared secret the agent signs its requests with; the Config API holds the same key.
    /// </summary>
    public string AgentApiKey { get; set; } = "";
    public string EffectiveAgentApiKey => AgentApiKey.Trim();
    public int LoopDelaySeconds { get; set; } = 60;
    public int OutboxCapacityBatches { get; set; } = 10_000;
    public bool ClientWebTunnelEnabled { get; set; }
    public string ClientWebTunnelServerBaseUrl { get; set; } = "";
    public string ClientWebTunnelLocalBaseUrl { get; set; } = "";
}
