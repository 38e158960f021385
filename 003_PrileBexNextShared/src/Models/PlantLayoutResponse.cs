namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Represents a plant layout configuration.
/// </summary>
public sealed record PlantLayoutResponse(
    /// <summary>Agent ID</summary>
    string AgentId,
    
    /// <summary>Plant ID</summary>
    string PlantId,
    
    /// <summary>Layout version</summary>
    int Version,
    
    /// <summary>Last update timestamp</summary>
    DateTimeOffset UpdatedAtUtc,
    
    /// <summary>Layout elements</summary>
    IReadOnlyList<PlantLayoutElement> Elements,
    
    /// <summary>Element connections</summary>
    IReadOnlyList<PlantLayoutConnection> Connections);

/// <summary>
/// Represents a single element in the plant layout.
/// </summary>
public sealed record PlantLayoutElement(
    /// <summary>Element ID</summary>
    string ElementId,
    
    /// <summary>Element type</summary>
    string ElementType,
    
    /// <summary>Display label</summary>
    string Label,
    
    /// <summary>X position in diagram coordinates</summary>
    decimal X,
    
    /// <summary>Y position in diagram coordinates</summary>
    decimal Y,
    
    /// <summary>Element width</summary>
    decimal Width,
    
    /// <summary>Element height</summary>
    decimal Height,
    
    /// <summary>Rotation angle in degrees</summary>
    decimal Rotation,
    
    /// <summary>Associated device ID</summary>
    string? DeviceId,
    
    /// <summary>Element styling properties</summary>
    IReadOnlyDictionary<string, string>? Style);
