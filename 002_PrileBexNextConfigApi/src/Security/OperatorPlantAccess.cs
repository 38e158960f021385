using PrileBex.Next.ConfigApi.Repositories;
using PrileBex.Next.Shared.Security;

namespace PrileBex.Next.ConfigApi.Security;

/// <summary>
/// Plant scope of the calling operator. No identity means local administration, which sees
/// everything; an operator without global access sees only the agents of his plants, and an agent
/// without configuration belongs to no plant of his.
/// </summary>
public sealed class OperatorPlantAccess(IConfigurationRepository configurations)
{
    public IReadOnlyCollection<string> FilterAgents(OperatorIdentity? identity, IReadOnlyCollection<string> agentIds) =>
        identity is null || identity.HasGlobalPlantAccess
            ? agentIds
            : agentIds.Where(agentId => CanAccessAgent(identity, agentId)).ToArray();

    public IReadOnlyCollection<string> GetAccessibleAgents(OperatorIdentity identity) =>
        FilterAgents(identity, configurations.GetKnownAgents());

    public bool CanAccessPlant(HttpContext context, string plantId) =>
        context.GetOperatorIdentity() is not { } identity || identity.CanAccessPlant(plantId);

    public bool CanAccessAgent(HttpContext context, string agentId) =>
        context.GetOperatorIdentity() is not { } identity || identity.HasGlobalPlantAccess || CanAccessAgent(identity, agentId);

    private bool CanAccessAgent(OperatorIdentity identity, string agentId)
    {
        try
        {
            return identity.CanAccessPlant(configurations.GetConfiguration(agentId).PlantId);
        }
        catch (KeyNotFoundException)
        {
            return false;
        }
    }
}
