/*
 * Declares per-owner storage of pinboards. Every operation takes the owner's username, one board
 * can be marked as home, and deleting a board requires an expected version.
 */
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.ConfigApi.Repositories;

public interface IPinboardRepository
{
    IReadOnlyList<PinboardDefinition> GetBoards(string ownerUsername, string? agentId = null, string? plantId = null);
    PinboardDefinition GetHome(string ownerUsername);
    PinboardDefinition GetBoard(string ownerUsername, string pinboardId);
    PinboardDefinition CreateBoard(string ownerUsername, PinboardCreateRequest request);
    PinboardDefinition UpdateBoard(string ownerUsername, string pinboardId, PinboardUpdateRequest request);
    PinboardDefinition SetHome(string ownerUsername, string pinboardId);
    void DeleteBoard(string ownerUsername, string pinboardId, int expectedVersion);
}
