/*
 * Declares a contract for reading and saving a plant layout for a given agent.
 */
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.ConfigApi.Repositories;

public interface IPlantLayoutRepository
{
  PlantLayoutResponse GetLayout(string agentId, string plantId);
  PlantLayoutResponse SaveLayout(string agentId, PlantLayoutResponse layout);
}
