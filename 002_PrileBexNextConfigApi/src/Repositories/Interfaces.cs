/*
 * Declares the storage contracts for agent configurations and the driver catalogue. Configurations
 * are kept per agent as numbered revisions, with the saved configuration read separately from the
 * active one. Activation takes an expected version, an actor and a reason. The catalogue interface
 * is read-only, and a derived interface adds catalogue installation and a catalogue version.
 */
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.ConfigApi.Repositories;

public interface IConfigurationRepository
{
    AgentConfigurationResponse GetConfiguration(string agentId);
    AgentConfigurationResponse GetActiveConfiguration(string agentId);
    ConfigurationActivationStatus GetActivationStatus(string agentId);
    ConfigurationActivationStatus ActivateConfiguration(string agentId, int expectedVersion, string actor, string reason);
    IReadOnlyCollection<string> GetKnownAgents();
    /// <summary>
    /// C# bakes default parameter values into each call site, so callers that omit actor or reason
    /// record these values.
    /// </summary>
    AgentConfigurationResponse SaveConfiguration(
        string agentId,
        AgentConfigurationResponse configuration,
        string actor = "local-console",
        string reason = "Aggiornamento configurazione");
    IReadOnlyCollection<ConfigurationRevisionSummary> GetRevisions(string agentId, int take);
    ConfigurationRevision GetRevision(string agentId, int version);
    AgentConfigurationResponse RestoreRevision(string agentId, int version, string actor, string reason);
}

public interface IDriverCatalogRepository
{
    IReadOnlyCollection<DeviceDriverDefinition> GetDrivers();
    DeviceDriverDefinition GetDriver(string driverId);
}

public interface IMutableDriverCatalogRepository : IDriverCatalogRepository
{
    string CatalogVersion { get; }

    void Install(IReadOnlyList<DeviceDriverDefinition> drivers);
}
