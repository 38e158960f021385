/*
 * One pinboard's identity, ownership, metadata and widgets as an immutable record.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Record equality compares Widgets with the list's own Equals, not item by item.
/// </summary>
public sealed record PinboardDefinition(
    string PinboardId,
    string OwnerUsername,
    string AgentId,
    string PlantId,
    string Name,
    string? Description,
    int Version,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    bool IsHome,
    IReadOnlyList<PinboardWidget> Widgets);
