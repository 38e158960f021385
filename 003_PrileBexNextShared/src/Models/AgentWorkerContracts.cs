namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Payload for scheduling an agent to generate and deliver a report.
/// </summary>
public sealed record ReportScheduleCreateRequest(
    string AgentId,
    string? PlantId,
    string Title,
    string Frequency,
    int DeliveryDay,
    int Hour,
    int Minute,
    string TimeZoneId,
    IReadOnlyList<string> Recipients,
    IReadOnlyList<string>? Sections = null,
    bool Enabled = true);

/// <summary>
/// Payload for updating an existing report schedule with optimistic concurrency.
/// </summary>
public sealed record ReportScheduleUpdateRequest(
    string Title,
    string Frequency,
    int DeliveryDay,
    int Hour,
    int Minute,
    string TimeZoneId,
    IReadOnlyList<string> Recipients,
    IReadOnlyList<string>? Sections,
    bool Enabled,
    int ExpectedVersion);
