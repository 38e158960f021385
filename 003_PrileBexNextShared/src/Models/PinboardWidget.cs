namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Represents a widget instance on a Pinboard with position and settings.
/// </summary>
public sealed record PinboardWidget(
    /// <summary>Unique widget instance ID</summary>
    string WidgetId,
    
    /// <summary>Widget type identifier</summary>
    string WidgetType,
    
    /// <summary>Display title</summary>
    string Title,
    
    /// <summary>Display order</summary>
    int Order,
    
    /// <summary>Grid column width</summary>
    int Width = 1,
    
    /// <summary>Widget-specific settings</summary>
    IReadOnlyDictionary<string, string>? Settings = null);

/// <summary>
/// Request to create a new Pinboard.
/// </summary>
public sealed record PinboardCreateRequest(
    /// <summary>Agent ID</summary>
    string AgentId,
    
    /// <summary>Plant ID</summary>
    string PlantId,
    
    /// <summary>Pinboard name</summary>
    string Name,
    
    /// <summary>Optional description</summary>
    string? Description = null,
    
    /// <summary>Initial widget collection</summary>
    IReadOnlyList<PinboardWidget>? Widgets = null);

/// <summary>
/// Request to update an existing Pinboard.
/// </summary>
public sealed record PinboardUpdateRequest(
    /// <summary>Pinboard name</summary>
    string? Name,
    
    /// <summary>Pinboard description</summary>
    string? Description,
    
    /// <summary>Expected version for optimistic concurrency</summary>
    int ExpectedVersion,
    
    /// <summary>Updated widget collection</summary>
    IReadOnlyList<PinboardWidget>? Widgets);
