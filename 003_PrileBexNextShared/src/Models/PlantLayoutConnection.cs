/*
 * Immutable record that links two layout elements by their ids, with a connection type and string
 * style values.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record PlantLayoutConnection(
    string ConnectionId,
    string FromElementId,
    string ToElementId,
    string ConnectionType,
    IReadOnlyDictionary<string, string> Style);
